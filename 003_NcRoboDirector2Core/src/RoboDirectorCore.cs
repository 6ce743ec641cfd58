using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

using NcRoboDirector2.Core.RoutePlanning.Definition;

namespace NcRoboDirector2.Core
{
    /// <summary>
    /// The robot director: stores the robots with their positions, groups and routes, and the
    /// regions, and runs the robots' operations through the robot modules it is given.
    /// Every stored-data member holds one lock while it reads or changes the store; getters
    /// return copies, so callers cannot change the store through them.
    /// </summary>
    public class RoboDirectorCore : IRoboDirectorCore
    {
        #region Fields

        /// <summary>
        /// Shared by saving and loading: indented output, and enums written and read by name, so a
        /// file from SaveConfiguration loads back with the same enum handling.
        /// </summary>
        private static readonly JsonSerializerOptions s_jsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

        /// <summary>
        /// Guards both dictionaries and every RobotEntry, including the runtime fields the robot
        /// operations set; the members release it before raising any event.
        /// </summary>
        private readonly object m_lock = new object();

        /// <summary>
        /// An array snapshot of the modules, taken once in the constructor and searched by
        /// GetRobotApi.
        /// </summary>
        private readonly IRobotApi[] m_robotApis;

        /// <summary>
        /// Robots by ID. Sorted, so GetRobotIDs, saving and NextFreeID see the IDs in ascending
        /// order. Not readonly because a replacing LoadConfiguration swaps in a new dictionary.
        /// </summary>
        private SortedDictionary<int, RobotEntry> m_robots = new SortedDictionary<int, RobotEntry>();

        /// <summary>
        /// Regions by their global ID; a region's RobotID names the robot that holds it. A
        /// replacing load swaps this dictionary as a whole.
        /// </summary>
        private SortedDictionary<int, Region> m_regions = new SortedDictionary<int, Region>();

        #endregion

        #region Constructor

        /// <summary>
        /// Creates the core with the robot modules it can use.
        /// </summary>
        /// <param name="robotApis">The robot modules; a robot type's number is the TypeID of the module that serves it.</param>
        public RoboDirectorCore(IEnumerable<IRobotApi> robotApis)
        {
            // The sequence is required; an empty one is accepted, and then no robot type has a
            // module and RobotConnect fails for every robot.
            if (robotApis == null)
            {
                throw new ArgumentNullException(nameof(robotApis));
            }

            // ToArray enumerates the sequence once, here, so later changes to the caller's
            // collection do not reach the core.
            m_robotApis = robotApis.ToArray();
        }

        #endregion

        #region Events

        // The intercom events and UILockChanged never fire here (no intercom server is written);
        // the robot events are raised by the robot operations.
#pragma warning disable CS0067
        /// <inheritdoc/>
        public event EventHandler<RobotEventArgs<bool>> IntercomConnectionStatusChanged;

        /// <inheritdoc/>
        public event EventHandler<RobotEventArgs<Location>> RobotLocationChanged;

        /// <inheritdoc/>
        public event EventHandler<RobotEventArgs<UserTaskStatus>> UserTaskStatusChanged;

        /// <inheritdoc/>
        public event EventHandler<RobotEventArgs<ConnectionStatus>> RobotConnectionStatusChanged;

        /// <inheritdoc/>
        public event EventHandler<RobotEventArgs<int, bool>> ReachabilityRequestResult;

        /// <inheritdoc/>
        public event EventHandler<RobotEventArgs<RobotStatus>> RobotStatusChanged;

        /// <inheritdoc/>
        public event EventHandler<RobotEventArgs<RobotControlState>> RobotControlStateChanged;

        /// <inheritdoc/>
        public event EventHandler<RobotEventArgs<int>> ClientCountChanged;

        /// <inheritdoc/>
        public event EventHandler<bool> UILockChanged;
#pragma warning restore CS0067

        /// <inheritdoc/>
        public event EventHandler<RobotEventArgs<int, bool>> RobotRegionLockStateChanged;

        #endregion

        #region Configuration and licence

        /// <inheritdoc/>
        public bool IsLicenseValid => License.IsValid();

        /// <inheritdoc/>
        public Task<string> SaveConfiguration()
        {
            // Completed runs the work at once on the caller's thread; a failure comes back as a
            // faulted task instead of being thrown.
            return Completed(() =>
            {
                ConfigurationFile file;
                lock (m_lock)
                {
                    // Only the snapshot is taken under the lock; serialising and writing happen
                    // after it is released, so disk access does not hold up the other store
                    // members.
                    file = ToConfigurationFile();
                }

                // Each call writes a new file in the temporary folder, named with a GUID in
                // 32-digit form; the path is the task's result and the caller decides what to do
                // with the file.
                string path = Path.Combine(Path.GetTempPath(),
                    "NcRoboDirector2Configuration_" + Guid.NewGuid().ToString("N") + ".json");
                File.WriteAllText(path, JsonSerializer.Serialize(file, s_jsonOptions));
                return path;
            });
        }

        /// <inheritdoc/>
        public async Task LoadConfiguration(string path, bool append)
        {
            // As this is an async method, this exception and every one below reach the caller
            // through the returned task, not as a direct throw.
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            ConfigurationFile file;
            try
            {
                // Errors from File.ReadAllText (a missing file, no access) pass through unchanged;
                // only malformed JSON or JSON of the wrong shape becomes an ArgumentException.
                file = JsonSerializer.Deserialize<ConfigurationFile>(File.ReadAllText(path), s_jsonOptions);
            }
            catch (JsonException ex)
            {
                throw new ArgumentException("The configuration file is not valid: " + ex.Message, nameof(path), ex);
            }

            // Deserialize yields null when the file holds the JSON literal null.
            if (file == null)
            {
                throw new ArgumentException("The configuration file is empty.", nameof(path));
            }

            // Everything is read and checked before the store changes.
            SortedDictionary<int, Region> regions;
            List<RobotEntry> robots;
            try
            {
                // Regions are read first because ReadRobots checks every route node's region IDs
                // against them.
                regions = ReadRegions(file);
                robots = ReadRobots(file, regions);
            }
            catch (RobotException ex)
            {
                // Exceptions of type RobotException raised while reading are wrapped as
                // ArgumentException on the path parameter; other exception types pass through
                // unchanged.
                throw new ArgumentException("The configuration file is not consistent: " + ex.Message, nameof(path), ex);
            }

            // Replacing: every current robot with a connection object is disconnected, awaiting
            // each in turn, before the dictionaries are swapped.
            if (append == false)
            {
                // GetRobotIDs returns a snapshot, so the loop does not enumerate the dictionary
                // while it is being changed.
                foreach (int id in GetRobotIDs())
                {
                    await DisconnectIfConnected(id);
                }

                lock (m_lock)
                {
                    // The robots keep the IDs from the file; ReadRobots already rejected repeated
                    // robot IDs, so ToDictionary meets no duplicate key.
                    m_robots = new SortedDictionary<int, RobotEntry>(robots.ToDictionary(robot => robot.ID));
                    // ReadRegions creates every region free, so after a replacing load no robot
                    // holds a region.
                    m_regions = regions;
                }

                return;
            }

            lock (m_lock)
            {
                // All host checks run before the first change, so a clash with a stored robot
                // leaves the store as it was; hosts within the file were already compared with
                // each other by ReadRobots.
                foreach (RobotEntry robot in robots)
                {
                    CheckHostFree(robot.Parameter.HostName, Configuration.ID_NOT_SET);
                }

                // The file's regions and robots become new items; the route nodes follow their regions' new IDs.
                Dictionary<int, int> newRegionIDs = new Dictionary<int, int>();
                foreach (Region region in regions.Values)
                {
                    // Each file region takes the next free ID of the growing store. Example: the
                    // store has regions 1 and 2, the file has 1 and 4; file region 1 becomes 3
                    // (map 1→3), then file region 4 gets 4 (highest is now 3), mapping 4→4.
                    int newID = NextFreeID(m_regions);
                    newRegionIDs.Add(region.ID, newID);
                    region.ID = newID;
                    m_regions.Add(newID, region);
                }

                foreach (RobotEntry robot in robots)
                {
                    foreach (RouteNode node in robot.Routes.Values.SelectMany(route => route.Nodes))
                    {
                        // Every region ID in a node is in the map, because ReadRobots accepted
                        // only regions listed in the file.
                        node.Regions = node.Regions.Select(regionID => newRegionIDs[regionID]).ToList();
                    }

                    // Robots get new IDs above the current highest; their positions, groups and
                    // routes keep the file's IDs, which need no remapping as those IDs are scoped
                    // to the robot.
                    robot.ID = NextFreeID(m_robots);
                    m_robots.Add(robot.ID, robot);
                }
            }
        }

        #endregion

        #region Robots

        /// <inheritdoc/>
        public Task<int> RobotCreate(RobotType type, TCPConnectionParameter parameter, string description)
        {
            return Completed(() =>
            {
                // Checked before the lock; a null parameter or empty host name comes back as a
                // faulted task.
                CheckConnectionParameter(parameter);
                lock (m_lock)
                {
                    // ID_NOT_SET is passed as the robot to skip, so the host is compared with the
                    // stored robots.
                    CheckHostFree(parameter.HostName, Configuration.ID_NOT_SET);
                    int id = NextFreeID(m_robots);
                    // The parameter is cloned, so later changes to the caller's object do not
                    // reach the store.
                    m_robots.Add(id, new RobotEntry(id, type, (TCPConnectionParameter)parameter.Clone(), description));
                    return id;
                }
            });
        }

        /// <inheritdoc/>
        public async Task RobotDelete(int id)
        {
            // The disconnect runs before the lock and also serves as the existence check: an
            // unknown ID fails there with RobotDoesNotExistException.
            await DisconnectIfConnected(id);

            List<int> freedRegionIDs;
            lock (m_lock)
            {
                // Checked again under the lock, since another call may have removed the robot
                // while the disconnect was awaited.
                GetRobotEntry(id);
                m_robots.Remove(id);

                // A deleted robot holds no region.
                freedRegionIDs = m_regions.Values.Where(region => region.RobotID == id).Select(region => region.ID).ToList();
                foreach (int regionID in freedRegionIDs)
                {
                    m_regions[regionID].RobotID = Configuration.ID_NOT_SET;
                }
            }

            // The events are raised after the lock is released, one per freed region, with the
            // state false.
            foreach (int regionID in freedRegionIDs)
            {
                RobotRegionLockStateChanged?.Invoke(this, new RobotEventArgs<int, bool>(id, regionID, false));
            }
        }

        /// <inheritdoc/>
        public int[] GetRobotIDs()
        {
            lock (m_lock)
            {
                // A copy of the keys in ascending order, so the caller may change the store while
                // holding it.
                return m_robots.Keys.ToArray();
            }
        }

        /// <inheritdoc/>
        public RobotType GetRobotType(int id)
        {
            lock (m_lock)
            {
                return GetRobotEntry(id).Type;
            }
        }

        /// <inheritdoc/>
        public IRobotTypeDescription GetRobotTypeDescription(RobotType type)
        {
            // Null when no module serves the type.
            return GetRobotApi(type)?.GetRobotTypeDescription();
        }

        /// <summary>
        /// The module that serves the robot type: the one whose TypeID is the type's number.
        /// </summary>
        private IRobotApi GetRobotApi(RobotType type)
        {
            // Every module is asked for its description on each call; modules whose description is
            // null are skipped, and when several match, the first in constructor order wins.
            return m_robotApis.FirstOrDefault(api => api.GetRobotTypeDescription()?.TypeID == (int)type);
        }

        /// <inheritdoc/>
        public string GetRobotDescription(int id)
        {
            lock (m_lock)
            {
                return GetRobotEntry(id).Description;
            }
        }

        /// <inheritdoc/>
        public void SetDescription(int id, string description)
        {
            lock (m_lock)
            {
                // Stored as given; null is accepted.
                GetRobotEntry(id).Description = description;
            }
        }

        /// <inheritdoc/>
        public string GetConnectionParameter(int id)
        {
            lock (m_lock)
            {
                // Returns the host name only, not the parameter object.
                return GetRobotEntry(id).Parameter.HostName;
            }
        }

        /// <inheritdoc/>
        public Task SetConnectionParameter(int id, TCPConnectionParameter parameter)
        {
            return Completed(() =>
            {
                CheckConnectionParameter(parameter);
                lock (m_lock)
                {
                    RobotEntry robot = GetRobotEntry(id);
                    // The robot's own ID is skipped, so it may keep its host; other robots with
                    // the same host, compared without case, make it fail.
                    CheckHostFree(parameter.HostName, id);
                    // A connected robot keeps its current connection; RobotConnect builds a
                    // connection from this parameter the next time it connects.
                    robot.Parameter = (TCPConnectionParameter)parameter.Clone();
                }
            });
        }

        /// <inheritdoc/>
        public RobotMovementSettings GetMovementSettings(int robotID)
        {
            lock (m_lock)
            {
                // A clone, so the caller cannot change the stored settings through the result.
                return (RobotMovementSettings)GetRobotEntry(robotID).MovementSettings.Clone();
            }
        }

        /// <inheritdoc/>
        public void SetMovementSettings(int robotID, RobotMovementSettings settings)
        {
            // This member is synchronous, so an invalid argument is thrown directly rather than as
            // a faulted task.
            CheckMovementSettings(settings);
            lock (m_lock)
            {
                // A clone is stored; Move and FindLocation read the stored settings on each call,
                // so later moves and location checks use them.
                GetRobotEntry(robotID).MovementSettings = (RobotMovementSettings)settings.Clone();
            }
        }

        #endregion

        #region Intercom

        /// <inheritdoc/>
        public IntercomSettings GetIntercomSettings(int robotID)
        {
            lock (m_lock)
            {
                IntercomSettings settings = GetRobotEntry(robotID).IntercomSettings;
                // A new object is returned, so the stored settings stay unshared.
                return new IntercomSettings(settings.Name, settings.Port);
            }
        }

        /// <inheritdoc/>
        public Task SetIntercomSettings(int robotID, IntercomSettings settings)
        {
            return Completed(() =>
            {
                CheckNotNull(settings, nameof(settings));
                lock (m_lock)
                {
                    // The name and port are copied into a new object; null name is accepted.
                    GetRobotEntry(robotID).IntercomSettings = new IntercomSettings(settings.Name, settings.Port);
                }
            });
        }

        /// <inheritdoc/>
        public Task StartIntercomServer(int robotID)
        {
            return Completed(() =>
            {
                lock (m_lock)
                {
                    // Only confirms that the robot exists.
                    GetRobotEntry(robotID);
                }

                // The licence is checked after the robot, so an unknown robot fails with
                // RobotDoesNotExistException even without a licence.
                if (License.IsValid() == false)
                {
                    throw new InvalidLicenseException("The intercom server needs a valid licence.");
                }

                // No intercom protocol is written: with a licence there is nothing more to start.
            });
        }

        /// <inheritdoc/>
        public Task StopIntercomServer(int robotID)
        {
            return Completed(() =>
            {
                // The server never runs, so there is nothing to stop.
                lock (m_lock)
                {
                    // Only confirms that the robot exists, so an unknown ID still fails.
                    GetRobotEntry(robotID);
                }
            });
        }

        /// <inheritdoc/>
        public bool IsIntercomServerConnectionOpen(int robotID)
        {
            lock (m_lock)
            {
                GetRobotEntry(robotID);
                // Reports false for every existing robot; an unknown ID throws.
                return false;
            }
        }

        /// <inheritdoc/>
        public int GetClientCount(int robotID)
        {
            lock (m_lock)
            {
                GetRobotEntry(robotID);
                // Zero for every existing robot; an unknown ID throws.
                return 0;
            }
        }

        /// <inheritdoc/>
        public IEnumerable<string> GetIntercomClientNames(int robotID)
        {
            lock (m_lock)
            {
                GetRobotEntry(robotID);
                // An empty array for every existing robot; an unknown ID throws.
                return new string[0];
            }
        }

        #endregion

        #region Positions

        /// <inheritdoc/>
        public Task<int> CreatePosition(int robotID, Position position)
        {
            return Completed(() =>
            {
                CheckNotNull(position, nameof(position));
                lock (m_lock)
                {
                    RobotEntry robot = GetRobotEntry(robotID);
                    // With ID_NOT_SET the position takes the next free ID (keys 1 and 4 give 5);
                    // otherwise the given ID must be non-negative and unused in this robot.
                    int id = TakeID(robot.Positions, position.ID, "Position");
                    // Checked with the final ID, so a new position cannot name itself as its
                    // safety position, and its group and safety position must already exist.
                    CheckPosition(robot, position, id);
                    // A copy is stored, so later changes to the caller's object do not reach the
                    // store; the caller's object keeps its own ID value.
                    robot.Positions.Add(id, CopyPosition(position, id));
                    return id;
                }
            });
        }

        /// <inheritdoc/>
        public Position GetPosition(int robotID, int positionID)
        {
            lock (m_lock)
            {
                RobotEntry robot = GetRobotEntry(robotID);
                // ReadPosition fills the computed reference arrays of the returned copy.
                return ReadPosition(robot, GetPositionEntry(robot, positionID));
            }
        }

        /// <inheritdoc/>
        public ICollection<Position> GetPositions(int robotID)
        {
            lock (m_lock)
            {
                RobotEntry robot = GetRobotEntry(robotID);
                // In ascending ID order, since Positions is a sorted dictionary.
                return robot.Positions.Values.Select(position => ReadPosition(robot, position)).ToList();
            }
        }

        /// <inheritdoc/>
        public Task UpdatePosition(int robotID, Position position)
        {
            return Completed(() =>
            {
                CheckNotNull(position, nameof(position));
                lock (m_lock)
                {
                    RobotEntry robot = GetRobotEntry(robotID);
                    // The position must exist: this member cannot create a position or change its
                    // ID; UpdatePositionID does the latter.
                    GetPositionEntry(robot, position.ID);
                    CheckPosition(robot, position, position.ID);
                    // The whole entry is replaced; route nodes and other positions refer to it by
                    // ID, so they follow the new data.
                    robot.Positions[position.ID] = CopyPosition(position, position.ID);
                }
            });
        }

        /// <inheritdoc/>
        public Task UpdatePositionID(int robotID, int oldID, int newID)
        {
            return Completed(() =>
            {
                lock (m_lock)
                {
                    RobotEntry robot = GetRobotEntry(robotID);
                    // Looked up before the no-op test, so an unknown old ID still fails when old
                    // and new IDs are equal.
                    Position position = GetPositionEntry(robot, oldID);
                    if (newID == oldID)
                    {
                        return;
                    }

                    // The new ID must be non-negative and unused in this robot.
                    CheckNewID(robot.Positions, newID, "Position");
                    robot.Positions.Remove(oldID);
                    position.ID = newID;
                    // The same object moves to the new key, so only its ID and key change.
                    robot.Positions.Add(newID, position);

                    // References follow the new ID. Example: renaming 3 to 8 sets SafetyID 8 on
                    // every position whose safety position was 3 and PositionID 8 on every route
                    // node that held 3.
                    foreach (Position other in robot.Positions.Values.Where(other => other.SafetyID == oldID))
                    {
                        other.SafetyID = newID;
                    }

                    foreach (RouteNode node in robot.Routes.Values.SelectMany(route => route.Nodes).Where(node => node.PositionID == oldID))
                    {
                        node.PositionID = newID;
                    }
                }
            });
        }

        /// <inheritdoc/>
        public Task DeletePosition(int robotID, int positionID)
        {
            return Completed(() =>
            {
                lock (m_lock)
                {
                    RobotEntry robot = GetRobotEntry(robotID);
                    // ReadPosition is used here only to compute the route and safety references of
                    // the stored position.
                    Position position = ReadPosition(robot, GetPositionEntry(robot, positionID));

                    // A position that is still referenced is kept; the caller removes the references first.
                    if (position.UsedInRouteIDs.Length > 0)
                    {
                        throw new ArgumentException($"Position {positionID} is used in the routes {string.Join(", ", position.UsedInRouteIDs)}.");
                    }

                    if (position.UsedAsSafetyPositionIDs.Length > 0)
                    {
                        throw new ArgumentException($"Position {positionID} is the safety position of the positions {string.Join(", ", position.UsedAsSafetyPositionIDs)}.");
                    }

                    // Reached only when no route node and no position refers to the position.
                    robot.Positions.Remove(positionID);
                }
            });
        }

        #endregion

        #region Groups

        /// <inheritdoc/>
        public Task<int> CreateGroup(int robotID, Group group)
        {
            return Completed(() =>
            {
                CheckNotNull(group, nameof(group));
                lock (m_lock)
                {
                    RobotEntry robot = GetRobotEntry(robotID);
                    // ID_NOT_SET takes the next free group ID; any other ID must be non-negative
                    // and unused.
                    int id = TakeID(robot.Groups, group.ID, "Group");
                    // Only name and description are taken from the caller's object.
                    robot.Groups.Add(id, new Group { ID = id, Name = group.Name, Description = group.Description });
                    return id;
                }
            });
        }

        /// <inheritdoc/>
        public Group GetGroup(int robotID, int id)
        {
            lock (m_lock)
            {
                // A copy, so the caller cannot change the stored group through it.
                return CopyGroup(GetGroupEntry(GetRobotEntry(robotID), id));
            }
        }

        /// <inheritdoc/>
        public ICollection<Group> GetGroups(int robotID)
        {
            lock (m_lock)
            {
                return GetRobotEntry(robotID).Groups.Values.Select(CopyGroup).ToList();
            }
        }

        /// <inheritdoc/>
        public void UpdateGroup(int robotID, Group group)
        {
            // This member is synchronous, so errors are thrown directly.
            CheckNotNull(group, nameof(group));
            lock (m_lock)
            {
                // The group is found by the ID in the given object; only its name and description
                // change.
                Group stored = GetGroupEntry(GetRobotEntry(robotID), group.ID);
                stored.Name = group.Name;
                stored.Description = group.Description;
            }
        }

        /// <inheritdoc/>
        public Task DeleteGroup(int robotID, int id)
        {
            return Completed(() =>
            {
                lock (m_lock)
                {
                    RobotEntry robot = GetRobotEntry(robotID);
                    GetGroupEntry(robot, id);
                    // The group's positions are kept and lose only their group reference.
                    foreach (Position position in robot.Positions.Values.Where(position => position.GroupID == id))
                    {
                        position.GroupID = Configuration.ID_NOT_SET;
                    }

                    robot.Groups.Remove(id);
                }
            });
        }

        #endregion

        #region Regions

        /// <inheritdoc/>
        public Task<int> CreateRegion(string name)
        {
            return Completed(() =>
            {
                CheckNotNull(name, nameof(name));
                lock (m_lock)
                {
                    // Regions always take the next free global ID; a caller cannot choose it.
                    int id = NextFreeID(m_regions);
                    // A new region is free: its RobotID keeps its default ID_NOT_SET.
                    m_regions.Add(id, new Region { ID = id, Name = name });
                    return id;
                }
            });
        }

        /// <inheritdoc/>
        public Region GetRegion(int id)
        {
            lock (m_lock)
            {
                // A copy including the current holder.
                return CopyRegion(GetRegionEntry(id));
            }
        }

        /// <inheritdoc/>
        public ICollection<Region> GetRegions()
        {
            lock (m_lock)
            {
                // In ascending ID order, as copies.
                return m_regions.Values.Select(CopyRegion).ToList();
            }
        }

        /// <inheritdoc/>
        public Task UpdateRegionName(int id, string name)
        {
            return Completed(() =>
            {
                CheckNotNull(name, nameof(name));
                lock (m_lock)
                {
                    GetRegionEntry(id).Name = name;
                }
            });
        }

        /// <inheritdoc/>
        public Task DeleteRegion(int id)
        {
            return Completed(() =>
            {
                lock (m_lock)
                {
                    // An unknown ID fails with RegionDoesNotExistException before anything
                    // changes.
                    GetRegionEntry(id);
                    m_regions.Remove(id);

                    // The route nodes of every robot drop the deleted region ID.
                    foreach (RouteNode node in m_robots.Values.SelectMany(robot => robot.Routes.Values).SelectMany(route => route.Nodes))
                    {
                        node.Regions.Remove(id);
                    }
                }
            });
        }

        #endregion

        #region Routes

        /// <inheritdoc/>
        public Task<int> CreateRoute(int robotID, Route route)
        {
            return Completed(() =>
            {
                CheckNotNull(route, nameof(route));
                lock (m_lock)
                {
                    RobotEntry robot = GetRobotEntry(robotID);
                    // ID_NOT_SET takes the next free route ID; any other must be non-negative and
                    // unused.
                    int id = TakeID(robot.Routes, route.ID, "Route");
                    // Only ID, name and description are used: the new route starts with no nodes,
                    // which AddPositionToRoute adds.
                    robot.Routes.Add(id, new Route(id, route.Name, route.Description));
                    return id;
                }
            });
        }

        /// <inheritdoc/>
        public Route GetRoute(int robotID, int id)
        {
            lock (m_lock)
            {
                Route route = GetRouteEntry(GetRobotEntry(robotID), id);
                // A deep copy: node path parameters and region lists are cloned.
                return CopyRoute(route, route.ID);
            }
        }

        /// <inheritdoc/>
        public ICollection<Route> GetRoutes(int robotID)
        {
            lock (m_lock)
            {
                return GetRobotEntry(robotID).Routes.Values.Select(route => CopyRoute(route, route.ID)).ToList();
            }
        }

        /// <inheritdoc/>
        public Task UpdateRouteDescription(int robotID, int routeID, string name, string description)
        {
            return Completed(() =>
            {
                lock (m_lock)
                {
                    Route route = GetRouteEntry(GetRobotEntry(robotID), routeID);
                    // Null leaves the field unchanged; an empty string sets it empty.
                    if (name != null)
                    {
                        route.Name = name;
                    }

                    if (description != null)
                    {
                        route.Description = description;
                    }
                }
            });
        }

        /// <inheritdoc/>
        public Task UpdateRouteID(int robotID, int oldID, int newID)
        {
            return Completed(() =>
            {
                lock (m_lock)
                {
                    RobotEntry robot = GetRobotEntry(robotID);
                    // Looked up before the no-op test, so an unknown old ID still fails.
                    Route route = GetRouteEntry(robot, oldID);
                    if (newID == oldID)
                    {
                        return;
                    }

                    // The new ID must be non-negative and unused in this robot.
                    CheckNewID(robot.Routes, newID, "Route");
                    robot.Routes.Remove(oldID);
                    route.ID = newID;
                    robot.Routes.Add(newID, route);
                    // The robot's remembered route follows the new ID, so its location on that
                    // route is kept.
                    if (robot.RouteID == oldID)
                    {
                        robot.RouteID = newID;
                    }
                }
            });
        }

        /// <inheritdoc/>
        public Task<int> DuplicateRoute(int robotID, int routeID)
        {
            return Completed(() =>
            {
                lock (m_lock)
                {
                    RobotEntry robot = GetRobotEntry(robotID);
                    Route route = GetRouteEntry(robot, routeID);
                    // The duplicate always takes the next free ID.
                    int id = NextFreeID(robot.Routes);
                    // The copy keeps the node order, keys, positions and regions with cloned path
                    // parameters; the robot's remembered route stays with the original.
                    robot.Routes.Add(id, CopyRoute(route, id));
                    return id;
                }
            });
        }

        /// <inheritdoc/>
        public Task DeleteRoute(int robotID, int routeID)
        {
            return Completed(() =>
            {
                lock (m_lock)
                {
                    RobotEntry robot = GetRobotEntry(robotID);
                    GetRouteEntry(robot, routeID);
                    // The robot's remembered RouteID is left as is; FindLocation reports a route
                    // only while TryGetValue still finds it.
                    robot.Routes.Remove(routeID);
                }
            });
        }

        /// <inheritdoc/>
        public Task<int> AddPositionToRoute(int robotID, int routeID, int positionID, int nodeKey, bool generateIntermediates)
        {
            return Completed(() =>
            {
                lock (m_lock)
                {
                    RobotEntry robot = GetRobotEntry(robotID);
                    Route route = GetRouteEntry(robot, routeID);
                    Position position = GetPositionEntry(robot, positionID);
                    // Node keys are list indices; a key equal to the node count appends at the
                    // end.
                    if (nodeKey < 0 || nodeKey > route.Nodes.Count)
                    {
                        throw new ArgumentException($"Node key {nodeKey} is out of range 0..{route.Nodes.Count} of route {routeID}.", nameof(nodeKey));
                    }

                    // Each new node starts with a default PathParameter and no regions.
                    List<RouteNode> nodes = new List<RouteNode> { NewRouteNode(positionID) };
                    int key = nodeKey;
                    // With generateIntermediates and a safety position, the position is wrapped as
                    // safety, position, safety. Example: at key 1 of a three-node route, the new
                    // nodes take keys 1, 2 and 3, the position itself is at 2, and the old nodes 1
                    // and 2 move to 4 and 5.
                    if (generateIntermediates && position.SafetyID != Configuration.ID_NOT_SET)
                    {
                        nodes.Insert(0, NewRouteNode(position.SafetyID));
                        nodes.Add(NewRouteNode(position.SafetyID));
                        key = nodeKey + 1;
                    }

                    route.Nodes.InsertRange(nodeKey, nodes);
                    // Restores the rule that each node's Key equals its list index.
                    RenumberNodes(route);
                    // The remembered node shifts so it still names the same node. Example: robot
                    // at key 2, three nodes inserted at key 1 gives key 5; a robot at exactly the
                    // insertion key also shifts.
                    if (robot.RouteID == routeID && robot.RouteNodeKey >= nodeKey)
                    {
                        robot.RouteNodeKey += nodes.Count;
                    }
                    // The key of the position's own node, not of the first inserted node.
                    return key;
                }
            });
        }

        /// <inheritdoc/>
        public Task RemovePositionFromRoute(int robotID, int routeID, int nodeKey)
        {
            return Completed(() =>
            {
                lock (m_lock)
                {
                    RobotEntry robot = GetRobotEntry(robotID);
                    Route route = GetRouteEntry(robot, routeID);
                    // Fails with ArgumentException unless 0 ≤ nodeKey < node count.
                    GetNode(route, nodeKey);
                    route.Nodes.RemoveAt(nodeKey);
                    RenumberNodes(route);
                    // Example with a robot at key 3: removing key 3 forgets its route node;
                    // removing key 1 moves it to 2; removing key 5 leaves it at 3.
                    if (robot.RouteID == routeID && robot.RouteNodeKey == nodeKey)
                    {
                        robot.RouteID = Configuration.ID_NOT_SET;
                        robot.RouteNodeKey = Configuration.ID_NOT_SET;
                    }
                    else if (robot.RouteID == routeID && robot.RouteNodeKey > nodeKey)
                    {
                        robot.RouteNodeKey--;
                    }
                }
            });
        }

        /// <inheritdoc/>
        public Task UpdateRoutePathParameter(int robotID, int routeID, int nodeKey, PathParameter pathParameter)
        {
            return Completed(() =>
            {
                CheckNotNull(pathParameter, nameof(pathParameter));
                lock (m_lock)
                {
                    Route route = GetRouteEntry(GetRobotEntry(robotID), routeID);
                    // A clone is stored, so the caller's object stays unshared.
                    GetNode(route, nodeKey).PathParameter = (PathParameter)pathParameter.Clone();
                }
            });
        }

        /// <inheritdoc/>
        public Task AssignRegionToRouteNodes(int regionID, int robotID, int routeID, int[] nodeKeys)
        {
            return Completed(() =>
            {
                CheckNotNull(nodeKeys, nameof(nodeKeys));
                lock (m_lock)
                {
                    // GetRegionNodes resolves every key before any change, so one bad key leaves
                    // all nodes as they were.
                    foreach (RouteNode node in GetRegionNodes(regionID, robotID, routeID, nodeKeys))
                    {
                        // A node lists each region at most once; assigning twice or repeating a
                        // key changes nothing more.
                        if (node.Regions.Contains(regionID) == false)
                        {
                            node.Regions.Add(regionID);
                        }
                    }
                }
            });
        }

        /// <inheritdoc/>
        public Task WithdrawRegionFromRouteNodes(int regionID, int robotID, int routeID, int[] nodeKeys)
        {
            return Completed(() =>
            {
                CheckNotNull(nodeKeys, nameof(nodeKeys));
                lock (m_lock)
                {
                    foreach (RouteNode node in GetRegionNodes(regionID, robotID, routeID, nodeKeys))
                    {
                        // Removing a region the node does not have is not an error.
                        node.Regions.Remove(regionID);
                    }
                }
            });
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Runs an action and gives its outcome as a completed or faulted task.
        /// </summary>
        private static Task Completed(Action action)
        {
            // The action runs at once on the caller's thread; no work is scheduled. Every
            // exception, argument checks included, becomes a faulted task, seen only when the
            // caller awaits or inspects it.
            try
            {
                action();
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                return Task.FromException(ex);
            }
        }

        /// <summary>
        /// Runs a function and gives its outcome as a completed or faulted task.
        /// </summary>
        private static Task<T> Completed<T>(Func<T> function)
        {
            try
            {
                // The function runs at once; its value becomes the result of a completed task.
                return Task.FromResult(function());
            }
            catch (Exception ex)
            {
                return Task.FromException<T>(ex);
            }
        }

        private static void CheckNotNull(object value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }

        private static void CheckConnectionParameter(TCPConnectionParameter parameter)
        {
            CheckNotNull(parameter, nameof(parameter));
            // Null and empty host names are rejected; other strings pass unchecked.
            if (string.IsNullOrEmpty(parameter.HostName))
            {
                throw new ArgumentException("The host name is missing.", nameof(parameter));
            }
        }

        private static void CheckMovementSettings(RobotMovementSettings settings)
        {
            CheckNotNull(settings, nameof(settings));
            // Exactly six values: x, y, z and a rotation vector, as WithToolOffset reads them.
            if (settings.ToolOffset == null || settings.ToolOffset.Length != 6)
            {
                throw new ArgumentException("The tool offset must hold six values.", nameof(settings));
            }
        }

        /// <summary>
        /// Throws <see cref="RobotConnectionOccupiedException"/> when a robot other than the given one has the host.
        /// Call under the lock.
        /// </summary>
        private void CheckHostFree(string hostName, int robotID)
        {
            // Compared ordinally without case, so "Cell-A" and "CELL-A" clash.
            if (m_robots.Values.Any(robot => robot.ID != robotID &&
                string.Equals(robot.Parameter.HostName, hostName, StringComparison.OrdinalIgnoreCase)))
            {
                throw new RobotConnectionOccupiedException($"Another robot already uses the host '{hostName}'.");
            }
        }

        /// <summary>
        /// The next free ID: one above the highest, starting at 1.
        /// </summary>
        private static int NextFreeID<T>(IDictionary<int, T> items)
        {
            // One above the highest key. Example: keys 2 and 5 give 6; no keys give 1; only
            // negative keys such as -4 give Max(-3, 1) = 1. IDs freed below the highest are not
            // reused.
            return items.Count == 0 ? 1 : Math.Max(items.Keys.Max() + 1, 1);
        }

        /// <summary>
        /// Throws <see cref="ArgumentException"/> unless the ID is a free, non-negative one.
        /// </summary>
        private static void CheckNewID<T>(IDictionary<int, T> items, int id, string kind)
        {
            // Negative IDs are rejected; ID_NOT_SET is handled by TakeID before this check.
            if (id < 0)
            {
                throw new ArgumentException($"{kind} ID {id} is not valid.");
            }

            if (items.ContainsKey(id))
            {
                throw new ArgumentException($"{kind} ID {id} is already used.");
            }
        }

        /// <summary>
        /// The ID a new item takes: the next free one for <see cref="Configuration.ID_NOT_SET"/>, else the given free one.
        /// </summary>
        private static int TakeID<T>(IDictionary<int, T> items, int id, string kind)
        {
            if (id == Configuration.ID_NOT_SET)
            {
                return NextFreeID(items);
            }

            // Any other ID must be non-negative and unused.
            CheckNewID(items, id, kind);
            return id;
        }

        // The Get...Entry helpers return the stored item or throw; call them under the lock.

        private RobotEntry GetRobotEntry(int robotID)
        {
            if (m_robots.TryGetValue(robotID, out RobotEntry robot) == false)
            {
                // Robots report a missing ID with their own exception type; routes use
                // ArgumentException instead.
                throw new RobotDoesNotExistException(robotID);
            }

            return robot;
        }

        private static Position GetPositionEntry(RobotEntry robot, int positionID)
        {
            if (robot.Positions.TryGetValue(positionID, out Position position) == false)
            {
                throw new PositionDoesNotExistException(positionID);
            }

            return position;
        }

        private static Group GetGroupEntry(RobotEntry robot, int groupID)
        {
            if (robot.Groups.TryGetValue(groupID, out Group group) == false)
            {
                throw new GroupDoesNotExistException(groupID);
            }

            return group;
        }

        private static Route GetRouteEntry(RobotEntry robot, int routeID)
        {
            if (robot.Routes.TryGetValue(routeID, out Route route) == false)
            {
                // Missing routes are reported with a plain ArgumentException.
                throw new ArgumentException($"Route {routeID} does not exist.");
            }

            return route;
        }

        private Region GetRegionEntry(int regionID)
        {
            if (m_regions.TryGetValue(regionID, out Region region) == false)
            {
                throw new RegionDoesNotExistException(regionID);
            }

            return region;
        }

        private static RouteNode GetNode(Route route, int nodeKey)
        {
            // Valid keys run from 0 to count − 1, because RenumberNodes keeps each Key equal to
            // its index.
            if (nodeKey < 0 || nodeKey >= route.Nodes.Count)
            {
                throw new ArgumentException($"Node {nodeKey} is not in route {route.ID}.", nameof(nodeKey));
            }

            return route.Nodes[nodeKey];
        }

        /// <summary>
        /// Checks robot, region, route and every key, then returns the nodes. Call under the lock.
        /// </summary>
        private List<RouteNode> GetRegionNodes(int regionID, int robotID, int routeID, int[] nodeKeys)
        {
            RobotEntry robot = GetRobotEntry(robotID);
            GetRegionEntry(regionID);
            Route route = GetRouteEntry(robot, routeID);
            // Every key is resolved before the caller changes anything; a repeated key yields the
            // same node twice.
            return nodeKeys.Select(key => GetNode(route, key)).ToList();
        }

        /// <summary>
        /// Checks a position's group, safety position and coordinates against the robot's store.
        /// </summary>
        private static void CheckPosition(RobotEntry robot, Position position, int id)
        {
            if (position.GroupID != Configuration.ID_NOT_SET)
            {
                // A set group must exist in this robot; ID_NOT_SET means no group.
                GetGroupEntry(robot, position.GroupID);
            }

            if (position.SafetyID != Configuration.ID_NOT_SET)
            {
                // Only direct self-reference is rejected; chains of safety positions are not
                // followed.
                if (position.SafetyID == id)
                {
                    throw new ArgumentException($"Position {id} cannot be its own safety position.");
                }

                // The safety position must already exist, so it is created before the positions
                // that use it.
                GetPositionEntry(robot, position.SafetyID);
            }

            // Coordinates are optional; when present they need exactly six tool space values and a
            // non-null joint array of any length.
            if (position.PositionInfo != null &&
                (position.PositionInfo.CoordinatesToolSpace?.Length != 6 || position.PositionInfo.CoordinatesJointSpace == null))
            {
                throw new ArgumentException("The coordinates must hold six tool space values and the joint values.");
            }
        }

        private static Position CopyPosition(Position position, int id)
        {
            // The reference arrays are not copied: stored positions keep them empty, and
            // ReadPosition fills them on each read. PositionInfo.Clone copies the coordinate
            // arrays.
            return new Position
            {
                ID = id,
                Name = position.Name,
                GroupID = position.GroupID,
                SafetyID = position.SafetyID,
                PositionInfo = (PositionInfo)position.PositionInfo?.Clone(),
                PositionType = position.PositionType
            };
        }

        /// <summary>
        /// A copy of a stored position with its references computed.
        /// </summary>
        private static Position ReadPosition(RobotEntry robot, Position position)
        {
            Position copy = CopyPosition(position, position.ID);
            // Example: position 4 held by nodes of routes 2 and 7 gives [2, 7]; being the safety
            // position of positions 5 and 9 gives [5, 9]. Both lists are in ascending ID order.
            copy.UsedInRouteIDs = robot.Routes.Values
                .Where(route => route.Nodes.Any(node => node.PositionID == position.ID))
                .Select(route => route.ID).ToArray();
            copy.UsedAsSafetyPositionIDs = robot.Positions.Values
                .Where(other => other.SafetyID == position.ID)
                .Select(other => other.ID).ToArray();
            return copy;
        }

        private static Group CopyGroup(Group group)
        {
            return new Group { ID = group.ID, Name = group.Name, Description = group.Description };
        }

        private static Region CopyRegion(Region region)
        {
            return new Region { ID = region.ID, Name = region.Name, RobotID = region.RobotID };
        }

        private static Route CopyRoute(Route route, int id)
        {
            Route copy = new Route(id, route.Name, route.Description);
            // Keys are copied as they are; the order is kept, so they still equal the indices.
            copy.Nodes.AddRange(route.Nodes.Select(node => new RouteNode
            {
                Key = node.Key,
                PositionID = node.PositionID,
                PathParameter = (PathParameter)node.PathParameter?.Clone(),
                Regions = new List<int>(node.Regions)
            }));
            return copy;
        }

        private static RouteNode NewRouteNode(int positionID)
        {
            // The Key is left unset; callers call RenumberNodes after inserting.
            return new RouteNode { PositionID = positionID, PathParameter = new PathParameter() };
        }

        private static void RenumberNodes(Route route)
        {
            // Key equals the list index afterwards; GetNode, the robot's RouteNodeKey and
            // MoveRouteToPosition rely on that.
            for (int i = 0; i < route.Nodes.Count; i++)
            {
                route.Nodes[i].Key = i;
            }
        }

        /// <summary>
        /// The store as configuration file data. Call under the lock.
        /// </summary>
        private ConfigurationFile ToConfigurationFile()
        {
            ConfigurationFile file = new ConfigurationFile();
            // Only ID and name are written; the holder is not, so every region loads free.
            file.Regions.AddRange(m_regions.Values.Select(region => new ConfigurationFile.RegionData { ID = region.ID, Name = region.Name }));
            foreach (RobotEntry robot in m_robots.Values)
            {
                // Runtime state is not written: connection, status, location, held regions and the
                // remembered route node.
                ConfigurationFile.RobotData robotData = new ConfigurationFile.RobotData
                {
                    ID = robot.ID,
                    Type = robot.Type,
                    HostName = robot.Parameter.HostName,
                    Description = robot.Description,
                    MovementSettings = (RobotMovementSettings)robot.MovementSettings.Clone(),
                    IntercomSettings = new ConfigurationFile.IntercomData { Name = robot.IntercomSettings.Name, Port = robot.IntercomSettings.Port }
                };
                robotData.Groups.AddRange(robot.Groups.Values.Select(group => new ConfigurationFile.GroupData
                {
                    ID = group.ID,
                    Name = group.Name,
                    Description = group.Description
                }));
                robotData.Positions.AddRange(robot.Positions.Values.Select(position => new ConfigurationFile.PositionData
                {
                    ID = position.ID,
                    Name = position.Name,
                    GroupID = position.GroupID,
                    SafetyID = position.SafetyID,
                    PositionType = position.PositionType,
                    PositionInfo = position.PositionInfo == null ? null : new ConfigurationFile.PositionInfoData
                    {
                        CoordinatesToolSpace = (double[])position.PositionInfo.CoordinatesToolSpace?.Clone(),
                        CoordinatesJointSpace = (double[])position.PositionInfo.CoordinatesJointSpace?.Clone(),
                        PreferredComparison = position.PositionInfo.PreferredComparison
                    }
                }));
                // Node keys are not written; loading numbers the nodes from their order in the
                // list.
                robotData.Routes.AddRange(robot.Routes.Values.Select(route => new ConfigurationFile.RouteData
                {
                    ID = route.ID,
                    Name = route.Name,
                    Description = route.Description,
                    Nodes = route.Nodes.Select(node => new ConfigurationFile.RouteNodeData
                    {
                        PositionID = node.PositionID,
                        PathParameter = (PathParameter)node.PathParameter?.Clone(),
                        Regions = new List<int>(node.Regions)
                    }).ToList()
                }));
                file.Robots.Add(robotData);
            }

            return file;
        }

        /// <summary>
        /// Reads the regions of a configuration file; all are free.
        /// </summary>
        private static SortedDictionary<int, Region> ReadRegions(ConfigurationFile file)
        {
            SortedDictionary<int, Region> regions = new SortedDictionary<int, Region>();
            // A missing list counts as empty; a null entry fails.
            foreach (ConfigurationFile.RegionData regionData in file.Regions ?? new List<ConfigurationFile.RegionData>())
            {
                CheckNotNull(regionData, "region");
                CheckNewID(regions, regionData.ID, "Region");
                // RobotID keeps its default, so the region is free; a null name becomes an empty
                // string.
                regions.Add(regionData.ID, new Region { ID = regionData.ID, Name = regionData.Name ?? string.Empty });
            }

            return regions;
        }

        /// <summary>
        /// Reads the robots of a configuration file with their positions, groups and routes and
        /// checks every reference; the route nodes' regions refer to the file's regions.
        /// </summary>
        private static List<RobotEntry> ReadRobots(ConfigurationFile file, SortedDictionary<int, Region> regions)
        {
            Dictionary<int, RobotEntry> robots = new Dictionary<int, RobotEntry>();
            foreach (ConfigurationFile.RobotData robotData in file.Robots ?? new List<ConfigurationFile.RobotData>())
            {
                CheckNotNull(robotData, "robot");
                // Robot IDs must be non-negative and unique within the file.
                CheckNewID(robots, robotData.ID, "Robot");
                TCPConnectionParameter parameter = new TCPConnectionParameter(robotData.HostName);
                CheckConnectionParameter(parameter);
                // The same ordinal, case-insensitive host rule as CheckHostFree, applied within
                // the file; stored robots are compared only when appending.
                if (robots.Values.Any(robot => string.Equals(robot.Parameter.HostName, parameter.HostName, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new ArgumentException($"Two robots use the host '{parameter.HostName}'.");
                }

                RobotEntry entry = new RobotEntry(robotData.ID, robotData.Type, parameter, robotData.Description);
                if (robotData.MovementSettings != null)
                {
                    CheckMovementSettings(robotData.MovementSettings);
                    // The deserialized object is kept as it is; it is used nowhere else.
                    entry.MovementSettings = robotData.MovementSettings;
                }

                if (robotData.IntercomSettings != null)
                {
                    entry.IntercomSettings = new IntercomSettings(robotData.IntercomSettings.Name, robotData.IntercomSettings.Port);
                }

                foreach (ConfigurationFile.GroupData groupData in robotData.Groups ?? new List<ConfigurationFile.GroupData>())
                {
                    CheckNotNull(groupData, "group");
                    CheckNewID(entry.Groups, groupData.ID, "Group");
                    entry.Groups.Add(groupData.ID, new Group { ID = groupData.ID, Name = groupData.Name, Description = groupData.Description });
                }

                List<ConfigurationFile.PositionData> positions = robotData.Positions ?? new List<ConfigurationFile.PositionData>();
                foreach (ConfigurationFile.PositionData positionData in positions)
                {
                    CheckNotNull(positionData, "position");
                    CheckNewID(entry.Positions, positionData.ID, "Position");
                    ConfigurationFile.PositionInfoData info = positionData.PositionInfo;
                    // The coordinate arrays are used as read; CheckPosition below checks their
                    // lengths.
                    entry.Positions.Add(positionData.ID, new Position
                    {
                        ID = positionData.ID,
                        Name = positionData.Name,
                        GroupID = positionData.GroupID,
                        SafetyID = positionData.SafetyID,
                        PositionType = positionData.PositionType,
                        PositionInfo = info == null ? null :
                            new PositionInfo(info.CoordinatesToolSpace, info.CoordinatesJointSpace, info.PreferredComparison)
                    });
                }

                // References are checked once every position is in.
                foreach (Position position in entry.Positions.Values)
                {
                    // So the order of positions in the file does not matter: a safety position may
                    // be listed after the positions that use it.
                    CheckPosition(entry, position, position.ID);
                }

                foreach (ConfigurationFile.RouteData routeData in robotData.Routes ?? new List<ConfigurationFile.RouteData>())
                {
                    CheckNotNull(routeData, "route");
                    CheckNewID(entry.Routes, routeData.ID, "Route");
                    Route route = new Route(routeData.ID, routeData.Name, routeData.Description);
                    foreach (ConfigurationFile.RouteNodeData nodeData in routeData.Nodes ?? new List<ConfigurationFile.RouteNodeData>())
                    {
                        CheckNotNull(nodeData, "route node");
                        // A node's position must exist in this robot.
                        GetPositionEntry(entry, nodeData.PositionID);
                        List<int> nodeRegions = nodeData.Regions ?? new List<int>();
                        // Fails on the first region the file does not list.
                        foreach (int regionID in nodeRegions.Where(regionID => regions.ContainsKey(regionID) == false))
                        {
                            throw new RegionDoesNotExistException(regionID);
                        }

                        // Repeated region IDs in a node collapse to one; a missing path parameter
                        // gets the defaults.
                        route.Nodes.Add(new RouteNode
                        {
                            PositionID = nodeData.PositionID,
                            PathParameter = nodeData.PathParameter ?? new PathParameter(),
                            Regions = nodeRegions.Distinct().ToList()
                        });
                    }

                    // Keys come from the order of the nodes in the file.
                    RenumberNodes(route);
                    entry.Routes.Add(route.ID, route);
                }

                robots.Add(entry.ID, entry);
            }

            // In the order of the file.
            return robots.Values.ToList();
        }

        #endregion

        #region RobotEntry

        /// <summary>
        /// Everything the core keeps about one robot. The robot operations add their runtime
        /// state (connection, status updater, command queue, status, location) here.
        /// </summary>
        private class RobotEntry
        {
            /// <summary>
            /// Everything else starts at the defaults below until set.
            /// </summary>
            public RobotEntry(int id, RobotType type, TCPConnectionParameter parameter, string description)
            {
                ID = id;
                Type = type;
                Parameter = parameter;
                Description = description;
            }

            /// <summary>
            /// Settable because an appending load gives the robot a new ID.
            /// </summary>
            public int ID { get; set; }

            public RobotType Type { get; set; }

            public TCPConnectionParameter Parameter { get; set; }

            public string Description { get; set; }

            public RobotMovementSettings MovementSettings { get; set; } = new RobotMovementSettings();

            /// <summary>
            /// An empty name and port 0 until SetIntercomSettings or a loaded file sets them.
            /// </summary>
            public IntercomSettings IntercomSettings { get; set; } = new IntercomSettings(string.Empty, 0);

            public SortedDictionary<int, Position> Positions { get; } = new SortedDictionary<int, Position>();

            public SortedDictionary<int, Group> Groups { get; } = new SortedDictionary<int, Group>();

            public SortedDictionary<int, Route> Routes { get; } = new SortedDictionary<int, Route>();

            /// <summary>
            /// Set by RobotConnect and kept after a disconnect; Run uses it to build the commands.
            /// </summary>
            public IRobotApi Api { get; set; }

            /// <summary>
            /// Set by RobotConnect, even when Connect then fails, and cleared by RobotDisconnect;
            /// non-null marks a robot to disconnect.
            /// </summary>
            public IRobotConnection Connection { get; set; }

            /// <summary>
            /// Created by RobotConnect from the module's class; its Status feeds location, control
            /// state and the status events.
            /// </summary>
            public RobotStatusUpdater StatusUpdater { get; set; }

            /// <summary>
            /// Built by RobotConnect from the updater and connection; disposed and cleared by
            /// RobotDisconnect.
            /// </summary>
            public RobotCommandQueue Queue { get; set; }

            /// <summary>
            /// The last connection status raised, so a repeated status is not raised again.
            /// </summary>
            public ConnectionStatus ConnectionStatus { get; set; }

            /// <summary>
            /// The last status raised, as JSON, to raise only changes.
            /// </summary>
            public string StatusJson { get; set; }

            /// <summary>
            /// The last control state raised, compared to raise only changes.
            /// </summary>
            public RobotControlState ControlState { get; set; }

            /// <summary>
            /// The last location raised, compared by IDs to raise only changes.
            /// </summary>
            public Location Location { get; set; } = new Location();

            /// <summary>
            /// The newest queued command; only its outcome sets TaskStatus.
            /// </summary>
            public ARobotCommand LastCommand { get; set; }

            public UserTaskStatus TaskStatus { get; set; }

            /// <summary>
            /// The route node the last route move reached.
            /// </summary>
            public int RouteID { get; set; } = Configuration.ID_NOT_SET;

            /// <summary>
            /// Index into the Nodes of route RouteID; shifted by AddPositionToRoute and
            /// RemovePositionFromRoute.
            /// </summary>
            public int RouteNodeKey { get; set; } = Configuration.ID_NOT_SET;
        }

        #endregion

        #region Robot operations

        /// <inheritdoc/>
        public Task RobotConnect(int id)
        {
            return Completed(() =>
            {
                RobotEntry robot;
                lock (m_lock)
                {
                    robot = GetRobotEntry(id);
                    // Any connection object, connected or not, makes this a no-op; to reconnect
                    // with a new parameter, call RobotDisconnect first.
                    if (robot.Connection != null)
                    {
                        return;
                    }

                    // The host is checked again at connect time against every other robot.
                    CheckHostFree(robot.Parameter.HostName, id);
                    IRobotApi api = GetRobotApi(robot.Type)
                        ?? throw new RobotConnectionException($"No robot module serves the robot type {robot.Type}.");
                    try
                    {
                        // Activator.CreateInstance needs a public parameterless constructor, and
                        // the cast needs the class to derive from RobotStatusUpdater.
                        robot.StatusUpdater = (RobotStatusUpdater)Activator.CreateInstance(api.GetRobotStatusUpdaterClass());
                        // The connection gets a clone, so changing the stored parameter later does
                        // not touch a live connection.
                        robot.Connection = api.GetRobotConnectionObject((ConnectionParameter)robot.Parameter.Clone());
                    }
                    catch (Exception ex)
                    {
                        // Cleared so that the next RobotConnect does not return early and tries
                        // again.
                        robot.Connection = null;
                        throw new RobotConnectionException(ex.Message);
                    }

                    robot.Api = api;
                    // The queue is built only once updater and connection both exist.
                    robot.Queue = new RobotCommandQueue(robot.StatusUpdater, robot.Connection);
                    robot.StatusUpdater.SubscribeConnection(robot.Connection);
                    // The lambdas capture this entry, so the handlers know the robot; the handlers
                    // compare the sender to drop events from an older updater or connection.
                    robot.StatusUpdater.StatusChanged += (sender, status) => OnRobotStatusChanged(robot, sender, status);
                    robot.Connection.ConnectionStatusChanged += (sender, status) => OnRobotConnectionStatusChanged(robot, sender, status);
                }

                try
                {
                    // Runs outside the lock, so the events it triggers can take the lock on other
                    // threads. On failure Connection stays set, so RobotDisconnect can release it.
                    robot.Connection.Connect();
                }
                catch (Exception ex)
                {
                    throw new RobotConnectionException(ex.Message);
                }
            });
        }

        /// <inheritdoc/>
        public Task RobotDisconnect(int id)
        {
            return Completed(() =>
            {
                RobotEntry robot;
                lock (m_lock)
                {
                    robot = GetRobotEntry(id);
                    if (robot.Connection == null)
                    {
                        // Fails for a robot that never had or no longer has a connection object.
                        throw new InvalidConnectionException($"Robot {id} is not connected.");
                    }
                }

                IRobotConnection connection = robot.Connection;
                // Order: dispose the queue, close and unsubscribe the connection, clear the entry
                // under the lock, dispose the connection, then raise NOT_CONNECTED.
                robot.Queue.Dispose();
                try
                {
                    connection.Disconnect();
                }
                catch (Exception ex)
                {
                    throw new RobotConnectionException(ex.Message);
                }

                robot.StatusUpdater.UnsubscribeConnection(connection);
                lock (m_lock)
                {
                    // With Connection and StatusUpdater null, later events from the old objects
                    // fail the sender checks in the handlers.
                    robot.Connection = null;
                    robot.StatusUpdater = null;
                    robot.Queue = null;
                    // Control state goes back to Remote, the location to empty and StatusJson to
                    // null, so the first status after a reconnect is raised as a change.
                    robot.ControlState = RobotControlState.Remote;
                    robot.Location = new Location();
                    robot.StatusJson = null;
                }
                connection.Dispose();
                // A null sender passes the sender check; the event is raised only if the stored
                // status was not already NOT_CONNECTED.
                OnRobotConnectionStatusChanged(robot, null, ConnectionStatus.NOT_CONNECTED);
            });
        }

        /// <summary>
        /// Disconnects the robot when it has a connection, also one that has not (or no longer) connected.
        /// </summary>
        private async Task DisconnectIfConnected(int id)
        {
            bool connected;
            lock (m_lock)
            {
                // An unknown ID throws here, so callers use this also as an existence check.
                connected = GetRobotEntry(id).Connection != null;
            }
            if (connected)
            {
                await RobotDisconnect(id);
            }
        }

        /// <inheritdoc/>
        public ConnectionStatus GetRobotConnectionStatus(int id)
        {
            lock (m_lock)
            {
                // NOT_CONNECTED while the robot has no connection object.
                return GetRobotEntry(id).Connection?.ConnectionStatus ?? ConnectionStatus.NOT_CONNECTED;
            }
        }

        /// <inheritdoc/>
        public RobotStatus GetRobotStatus(int id)
        {
            lock (m_lock)
            {
                // Without an updater the whole null-conditional expression is null, so a new
                // RobotStatus is returned; otherwise a clone.
                return (RobotStatus)GetRobotEntry(id).StatusUpdater?.Status.Clone() ?? new RobotStatus();
            }
        }

        /// <inheritdoc/>
        public RobotControlState GetRobotControlState(int id)
        {
            lock (m_lock)
            {
                // Without a status the control state is Remote.
                return ControlStateOf(GetRobotEntry(id).StatusUpdater?.Status);
            }
        }

        /// <inheritdoc/>
        public UserTaskStatus GetUserTaskStatus(int id)
        {
            lock (m_lock)
            {
                return GetRobotEntry(id).TaskStatus;
            }
        }

        /// <inheritdoc/>
        public Location GetRobotLocation(int id)
        {
            lock (m_lock)
            {
                RobotEntry robot = GetRobotEntry(id);
                // Computed from the live status on each call; empty while no position has been
                // reported.
                return FindLocation(robot, robot.StatusUpdater?.Status);
            }
        }

        /// <inheritdoc/>
        public Task RobotPowerOn(int id)
        {
            // These commands need only a connection; jog and move commands also need remote
            // control. The task completes when the command is queued; its outcome shows through
            // UserTaskStatusChanged.
            return Completed(() => Run(GetConnectedRobot(id, false), RobotCommandTypeInfo.PowerOn, new Dictionary<string, object>()));
        }

        /// <inheritdoc/>
        public Task RobotStop(int id)
        {
            return Completed(() => Run(GetConnectedRobot(id, false), RobotCommandTypeInfo.MoveReset, new Dictionary<string, object>()));
        }

        /// <inheritdoc/>
        public Task SetRelativeSpeed(int id, int value)
        {
            // The value is passed on unchanged under "speedValue"; the module interprets it.
            return Completed(() => Run(GetConnectedRobot(id, false), RobotCommandTypeInfo.JoggingSetSpeed, new Dictionary<string, object> { ["speedValue"] = value }));
        }

        /// <inheritdoc/>
        public Task MoveInToolCoordinates(int id, ToolMovementInfo movementInfo)
        {
            // Jogging is motion, so a robot in local control is refused.
            return Completed(() => Run(GetConnectedRobot(id, true), RobotCommandTypeInfo.JoggingToolCoordinates, new Dictionary<string, object> { ["toolMovement"] = movementInfo }));
        }

        /// <inheritdoc/>
        public Task MoveInJointCoordinates(int id, JointMovementInfo movementInfo)
        {
            return Completed(() => Run(GetConnectedRobot(id, true), RobotCommandTypeInfo.JoggingJointSpace, new Dictionary<string, object> { ["jointMovement"] = movementInfo }));
        }

        /// <inheritdoc/>
        public Task MoveToPosition(int id, int positionID, bool useSafetyPositions)
        {
            return Completed(() =>
            {
                // Must be connected and in remote control.
                RobotEntry robot = GetConnectedRobot(id, true);
                List<PositionInfo> path;
                lock (m_lock)
                {
                    // The path is computed under the lock from the stored positions and the live
                    // location.
                    path = PathTo(robot, GetPositionEntry(robot, positionID), useSafetyPositions);
                }
                // No path parameter is given for a move to a stored position.
                Move(robot, path, null, null);
            });
        }

        /// <inheritdoc/>
        public Task CheckPositionsReachable(int id, int[] positionIDs)
        {
            return Completed(() =>
            {
                RobotEntry robot = GetConnectedRobot(id, false);
                List<Position> positions;
                lock (m_lock)
                {
                    // A null array means no positions; an unknown ID fails before any command is
                    // queued.
                    positions = (positionIDs ?? new int[0]).Select(positionID => GetPositionEntry(robot, positionID)).ToList();
                    // Called only for its check: it fails if any of the positions has no
                    // coordinates, before any command is queued.
                    PathTo(robot, null, false, positions);
                }

                foreach (Position position in positions)
                {
                    // Each position is checked by its own command, with clones of its coordinates
                    // and the movement settings.
                    ARobotCommand command = robot.Api.GetCommand(RobotCommandTypeInfo.CheckPositionReachable, new Dictionary<string, object>
                    {
                        ["positionInfo"] = position.PositionInfo.Clone(),
                        ["movementSettings"] = robot.MovementSettings.Clone()
                    });
                    // One event per position when its command finishes; any Result other than true
                    // is reported as false.
                    Run(robot, command).ContinueWith(_ =>
                        ReachabilityRequestResult?.Invoke(this, new RobotEventArgs<int, bool>(id, position.ID, command.Result as bool? == true)), TaskScheduler.Default);
                }
            });
        }

        /// <inheritdoc/>
        public Task AssignRobotLocation(int robotID, int positionID, int routeID, int nodeKey)
        {
            return Completed(() =>
            {
                RobotEntry robot = GetConnectedRobot(robotID, false);
                lock (m_lock)
                {
                    Position position = GetPositionEntry(robot, positionID);
                    // The node is checked only when a route is given; it must hold the same
                    // position.
                    if (routeID != Configuration.ID_NOT_SET && GetNode(GetRouteEntry(robot, routeID), nodeKey).PositionID != positionID)
                    {
                        throw new ArgumentException($"Node {nodeKey} of route {routeID} is not position {positionID}.");
                    }

                    PositionInfo live = robot.StatusUpdater.Status.PositionInfo
                        ?? throw new RobotNotConnectedException($"Robot {robotID} has not reported its position yet.");
                    // The stored coordinates are overwritten with copies of the live ones; the
                    // stored comparison preference is kept, or LowestTcpDistance for a position
                    // that had no coordinates.
                    position.PositionInfo = new PositionInfo((double[])live.CoordinatesToolSpace.Clone(), (double[])live.CoordinatesJointSpace.Clone(),
                        position.PositionInfo?.PreferredComparison ?? PositionInfo.Comparison.LowestTcpDistance);
                    if (routeID != Configuration.ID_NOT_SET)
                    {
                        // The robot is remembered at that node, so FindLocation reports the route
                        // while the robot stays at the position.
                        robot.RouteID = routeID;
                        robot.RouteNodeKey = nodeKey;
                    }
                }
            });
        }

        /// <inheritdoc/>
        public Task MoveRouteToPosition(int robotID, int routeID, int nodeKey)
        {
            return Completed(() =>
            {
                RobotEntry robot = GetConnectedRobot(robotID, true);
                RouteNode target;
                List<PositionInfo> path;
                List<int> taken;
                lock (m_lock)
                {
                    Route route = GetRouteEntry(robot, routeID);
                    target = GetNode(route, nodeKey);
                    // The start node comes from the live location.
                    int start = CurrentNodeKey(robot, route);
                    if (start == Configuration.ID_NOT_SET)
                    {
                        throw new UserOperationNotAllowedException($"Robot {robotID} is not at a node of route {routeID}.");
                    }

                    // The nodes after the start up to the target, in the order the robot passes them.
                    List<RouteNode> nodes = start <= nodeKey
                        ? route.Nodes.Skip(start + 1).Take(nodeKey - start).ToList()
                        : route.Nodes.Skip(nodeKey).Take(start - nodeKey).Reverse().ToList();
                    // Example: start 1 and target 4 give Skip(2).Take(3), nodes 2, 3, 4; start 4
                    // and target 1 give nodes 1 to 3 reversed, 3, 2, 1. Start equal to target
                    // gives no nodes, and nothing moves or is taken.
                    if (nodes.Count == 0)
                    {
                        return;
                    }
                    // The nodes' positions in passing order, with the target last; no safety
                    // positions are added.
                    path = PathTo(robot, null, false, nodes.Select(node => GetPositionEntry(robot, node.PositionID)));
                    // The regions of every passed node, the target's included, are taken together;
                    // if another robot holds any, nothing is taken and nothing moves.
                    taken = TakeRegions(robot, nodes.SelectMany(node => node.Regions));
                }
                // Raised for the newly taken regions only, after the lock is released and before
                // the move is queued.
                RaiseRegionLockStates(robotID, taken, true);
                // Only a successful move runs Arrived; a failed one leaves the taken regions with
                // the robot.
                Move(robot, path, target.PathParameter, () => Arrived(robot, routeID, nodeKey, target.Regions));
            });
        }

        /// <inheritdoc/>
        public Task MoveRouteDirectlyToPosition(int robotID, int routeID, int nodeKey, bool useSafetyPositions)
        {
            return Completed(() =>
            {
                RobotEntry robot = GetConnectedRobot(robotID, true);
                RouteNode target;
                List<PositionInfo> path;
                List<int> taken;
                lock (m_lock)
                {
                    target = GetNode(GetRouteEntry(robot, routeID), nodeKey);
                    // Straight to the target, over safety positions when asked; only the target
                    // node's regions are taken.
                    path = PathTo(robot, GetPositionEntry(robot, target.PositionID), useSafetyPositions);
                    taken = TakeRegions(robot, target.Regions);
                }
                RaiseRegionLockStates(robotID, taken, true);
                Move(robot, path, target.PathParameter, () => Arrived(robot, routeID, nodeKey, target.Regions));
            });
        }

        /// <summary>
        /// The robot, which must be connected and, for motion, in remote control.
        /// </summary>
        private RobotEntry GetConnectedRobot(int id, bool motion)
        {
            lock (m_lock)
            {
                RobotEntry robot = GetRobotEntry(id);
                // The connection must report CONNECTED; a connection object alone is not enough.
                if (robot.Connection?.ConnectionStatus != ConnectionStatus.CONNECTED)
                {
                    throw new RobotNotConnectedException($"Robot {id} is not connected.");
                }

                // Only RobotMode.LOCKED counts as local control and blocks motion.
                if (motion && ControlStateOf(robot.StatusUpdater.Status) == RobotControlState.Local)
                {
                    throw new UserOperationNotAllowedException($"Robot {id} is not in remote control.");
                }

                // Callers use the entry outside the lock after this.
                return robot;
            }
        }

        /// <summary>
        /// Builds the command with the robot's module and queues it.
        /// </summary>
        private Task<bool> Run(RobotEntry robot, RobotCommandTypeInfo type, Dictionary<string, object> args)
        {
            // The robot's module turns the type and arguments into a command.
            return Run(robot, robot.Api.GetCommand(type, args));
        }

        /// <summary>
        /// Queues the command; the robot's user task status follows its last command.
        /// </summary>
        private Task<bool> Run(RobotEntry robot, ARobotCommand command)
        {
            // Stamped before queueing.
            command.RobotID = robot.ID;
            lock (m_lock)
            {
                // Recorded before the Running status, so a newer Run replaces this command as the
                // one that sets the task status.
                robot.LastCommand = command;
            }
            SetTaskStatus(robot, command, UserTaskStatus.Running);
            // The continuation runs on the thread pool. Cancellation wins over the result: a
            // cancelled command that reports false becomes Cancelled, not Failed.
            return robot.Queue.Enqueue(command).ContinueWith(succeeded =>
            {
                SetTaskStatus(robot, command, command.CancellationRequested ? UserTaskStatus.Cancelled
                    : succeeded.Result ? UserTaskStatus.Finished : UserTaskStatus.Failed);
                return succeeded.Result;
            }, TaskScheduler.Default);
        }

        private void SetTaskStatus(RobotEntry robot, ARobotCommand command, UserTaskStatus status)
        {
            lock (m_lock)
            {
                // A superseded command changes nothing, and a repeated status is not raised.
                // Example: with A running and B queued after it, A's finish is dropped and B's
                // statuses count.
                if (robot.LastCommand != command || robot.TaskStatus == status)
                {
                    return;
                }
                robot.TaskStatus = status;
            }
            // Raised after the lock is released.
            UserTaskStatusChanged?.Invoke(this, new RobotEventArgs<UserTaskStatus>(robot.ID, status));
        }

        /// <summary>
        /// Moves over the positions; after a successful move, arrived runs.
        /// </summary>
        private void Move(RobotEntry robot, List<PositionInfo> path, PathParameter pathParameter, Action arrived)
        {
            // The command gets clones, so it does not share the stored settings or the node's
            // parameter.
            var args = new Dictionary<string, object>
            {
                ["pathParameter"] = pathParameter?.Clone(),
                ["movementSettings"] = robot.MovementSettings.Clone()
            };
            RobotCommandTypeInfo type = RobotCommandTypeInfo.MovePath;
            // One position makes a point-to-point move; several make a path move.
            if (path.Count == 1)
            {
                type = RobotCommandTypeInfo.MovePTP;
                args["positionInfo"] = path[0];
            }
            else
            {
                args["positionInfos"] = path;
            }

            // Move does not wait: it returns once the command is queued, and arrived runs on the
            // thread pool only when the result is true.
            Run(robot, type, args).ContinueWith(succeeded =>
            {
                if (succeeded.Result)
                {
                    arrived?.Invoke();
                }
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// The coordinates to move over to the target: with safety positions, first the safety
        /// position of the position the robot is at, then the target's. Call under the lock.
        /// </summary>
        private List<PositionInfo> PathTo(RobotEntry robot, Position target, bool useSafetyPositions, IEnumerable<Position> positions = null)
        {
            // Order: the given positions, the safety position of the current position, the
            // target's safety position, then the target. Example: at P3 with safety S1 moving to
            // P7 with safety S2 gives S1, S2, P7; if both use S1, S1, P7.
            var path = new List<Position>(positions ?? new Position[0]);
            if (useSafetyPositions)
            {
                // The current position comes from the live status.
                int currentID = FindLocation(robot, robot.StatusUpdater.Status).PositionID;
                if (robot.Positions.TryGetValue(currentID, out Position current) && robot.Positions.TryGetValue(current.SafetyID, out Position safety))
                {
                    path.Add(safety);
                }
                // Contains keeps a shared safety position from being visited twice.
                if (robot.Positions.TryGetValue(target.SafetyID, out safety) && !path.Contains(safety))
                {
                    path.Add(safety);
                }
            }
            if (target != null)
            {
                path.Add(target);
            }

            // The whole path is checked before any coordinates are copied.
            Position missing = path.FirstOrDefault(position => position.PositionInfo == null);
            if (missing != null)
            {
                throw new ArgumentException($"Position {missing.ID} has no coordinates.");
            }
            // Clones, so the commands do not share the stored arrays.
            return path.Select(position => (PositionInfo)position.PositionInfo.Clone()).ToList();
        }

        /// <summary>
        /// The key of the route node the robot is at, or ID_NOT_SET. Call under the lock.
        /// </summary>
        private int CurrentNodeKey(RobotEntry robot, Route route)
        {
            Location location = FindLocation(robot, robot.StatusUpdater.Status);
            if (location.RouteID == route.ID)
            {
                // The remembered node, which FindLocation reports only while it holds the current
                // position.
                return location.RouteNodeKey;
            }
            // Otherwise the first node, by key, holding the current position. Example: nodes with
            // positions 5, 3, 5 and the robot at 5 give key 0.
            RouteNode node = route.Nodes.FirstOrDefault(n => n.PositionID == location.PositionID);
            return node?.Key ?? Configuration.ID_NOT_SET;
        }

        /// <summary>
        /// Takes the regions for the robot. Call under the lock.
        /// </summary>
        /// <returns>The regions it did not hold before.</returns>
        private List<int> TakeRegions(RobotEntry robot, IEnumerable<int> regionIDs)
        {
            // Repeated IDs count once; an unknown ID fails with RegionDoesNotExistException;
            // regions this robot already holds are left out.
            List<Region> regions = regionIDs.Distinct().Select(GetRegionEntry).Where(region => region.RobotID != robot.ID).ToList();
            Region held = regions.FirstOrDefault(region => region.RobotID != Configuration.ID_NOT_SET);
            // Any region held by another robot fails the whole call before any region changes.
            if (held != null)
            {
                throw new UserOperationNotAllowedException($"Region {held.ID} is held by robot {held.RobotID}.");
            }
            regions.ForEach(region => region.RobotID = robot.ID);
            // Only the newly taken regions, for the lock events.
            return regions.Select(region => region.ID).ToList();
        }

        /// <summary>
        /// The robot reached a route node: it is at that node and frees the regions the node does not have.
        /// </summary>
        private void Arrived(RobotEntry robot, int routeID, int nodeKey, List<int> nodeRegions)
        {
            List<int> freed;
            lock (m_lock)
            {
                // Runs on the thread pool after a successful move.
                robot.RouteID = routeID;
                robot.RouteNodeKey = nodeKey;
                // Frees every region this robot holds that the target node lacks, including
                // regions taken for other moves. Example: held 1, 2, 3 and a target node with
                // region 2 frees 1 and 3.
                freed = m_regions.Values.Where(region => region.RobotID == robot.ID && !nodeRegions.Contains(region.ID)).Select(region => region.ID).ToList();
                freed.ForEach(regionID => m_regions[regionID].RobotID = Configuration.ID_NOT_SET);
            }
            // Raised after the lock is released, with the state false.
            RaiseRegionLockStates(robot.ID, freed, false);
        }

        private void RaiseRegionLockStates(int robotID, List<int> regionIDs, bool locked)
        {
            foreach (int regionID in regionIDs)
            {
                RobotRegionLockStateChanged?.Invoke(this, new RobotEventArgs<int, bool>(robotID, regionID, locked));
            }
        }

        private static RobotControlState ControlStateOf(RobotStatus status)
        {
            // A null status counts as Remote.
            return status?.RobotMode == RobotMode.LOCKED ? RobotControlState.Local : RobotControlState.Remote;
        }

        /// <summary>
        /// Where the robot is: the first stored position that equals the live position, and the
        /// route node the last route move reached while the robot is still there. Call under the lock.
        /// </summary>
        private static Location FindLocation(RobotEntry robot, RobotStatus status)
        {
            var location = new Location();
            // Cloned, so setting the preference does not change the updater's status object.
            PositionInfo live = (PositionInfo)status?.PositionInfo?.Clone();
            if (live == null)
            {
                return location;
            }

            RobotMovementSettings settings = robot.MovementSettings;
            // PreferenceEquals compares the way its first argument prefers: with tool coordinates
            // in use, by tool and by joints where a position lacks tool coordinates, otherwise by
            // joints.
            live.SetPreferredComparison(settings.UseToolSpaceCoordinates, false);
            // The first match in ascending ID order wins; positions without coordinates never
            // match.
            Position position = robot.Positions.Values.FirstOrDefault(p => PositionInfo.PreferenceEquals(live, p.PositionInfo, settings.ToleranceJointRad, settings.ToleranceTool, false));
            if (position == null)
            {
                return location;
            }

            location.PositionID = position.ID;
            // Safe is true exactly when a stored position matched.
            location.Safe = true;
            // The remembered node is reported only while its route exists and the node holds the
            // matched position. Example: remembered route 2 node 4 holding position 9, robot at 9,
            // gives route 2 node 4; robot at another position gives no route.
            if (robot.Routes.TryGetValue(robot.RouteID, out Route route) && robot.RouteNodeKey < route.Nodes.Count
                && route.Nodes[robot.RouteNodeKey].PositionID == position.ID)
            {
                location.RouteID = robot.RouteID;
                location.RouteNodeKey = robot.RouteNodeKey;
            }
            return location;
        }

        private void OnRobotConnectionStatusChanged(RobotEntry robot, object sender, ConnectionStatus status)
        {
            lock (m_lock)
            {
                // Events from a connection that is no longer the robot's are dropped; the null
                // sender from RobotDisconnect passes.
                if ((sender != null && sender != robot.Connection) || robot.ConnectionStatus == status)
                {
                    return;
                }
                robot.ConnectionStatus = status;
            }
            // Raised after the lock is released.
            RobotConnectionStatusChanged?.Invoke(this, new RobotEventArgs<ConnectionStatus>(robot.ID, status));
        }

        /// <summary>
        /// Raises the status, control state and location events whose value changed.
        /// </summary>
        private void OnRobotStatusChanged(RobotEntry robot, object sender, RobotStatus status)
        {
            // Serialized outside the lock; comparing JSON text makes any change to any serialized
            // property count.
            string json = JsonSerializer.Serialize(status);
            bool statusChanged, controlStateChanged, locationChanged;
            RobotControlState controlState = ControlStateOf(status);
            Location location;
            lock (m_lock)
            {
                // Drops events from an updater that has been replaced or cleared.
                if (sender != robot.StatusUpdater)
                {
                    return;
                }
                statusChanged = robot.StatusJson != json;
                robot.StatusJson = json;
                controlStateChanged = robot.ControlState != controlState;
                robot.ControlState = controlState;
                location = FindLocation(robot, status);
                // Safe needs no comparison, since it is true exactly when PositionID is set.
                locationChanged = location.PositionID != robot.Location.PositionID || location.RouteID != robot.Location.RouteID
                    || location.RouteNodeKey != robot.Location.RouteNodeKey;
                robot.Location = location;
            }

            // Raised after the lock is released, in the order status, control state, location.
            if (statusChanged)
            {
                RobotStatusChanged?.Invoke(this, new RobotEventArgs<RobotStatus>(robot.ID, status));
            }
            if (controlStateChanged)
            {
                RobotControlStateChanged?.Invoke(this, new RobotEventArgs<RobotControlState>(robot.ID, controlState));
            }
            if (locationChanged)
            {
                RobotLocationChanged?.Invoke(this, new RobotEventArgs<Location>(robot.ID, location));
            }
        }

        #endregion
    }
}
