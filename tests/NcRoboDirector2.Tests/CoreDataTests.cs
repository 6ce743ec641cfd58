/*
 * Exercises the stored data of a RoboDirectorCore that has one URApi robot API: robots and their
 * settings, positions, groups, regions, routes, saved configuration files, and the intercom state
 * without a licence. Each test works on its own core held in an instance field. Small helpers
 * create robots, positions and routes by blocking on the returned tasks. The tests then check the
 * results through the core's getters and its expected exceptions. The expected IDs show that the
 * core numbers new items after the highest ID in use.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NcRoboDirector2.Core;
using NcRoboDirector2.Core.RoutePlanning.Definition;
using Xunit;

namespace NcRoboDirector2.Tests
{
    /// <summary>
    /// The stored data of the core, built as the program builds it; nothing connects.
    /// </summary>
    public class CoreDataTests
    {
        /// <summary>
        /// xUnit builds a new class instance for every test, so each test starts with an empty
        /// core; the configuration tests build a second core through NewCore to load into.
        /// </summary>
        private readonly RoboDirectorCore m_Core = NewCore();

        private static RoboDirectorCore NewCore()
        {
            // The single URApi is the only robot API; the robot type the helpers use reports
            // itself as "UR Robot".
            return new RoboDirectorCore(new IRobotApi[] { new NcRoboDirector2.URApi.URApi() });
        }

        private int Robot(string host)
        {
            // Blocks on the task. The description is "Arm " plus the host, which tests read back
            // unchanged; a host already used by another robot of this core makes the call throw
            // RobotConnectionOccupiedException.
            return m_Core.RobotCreate(RobotType.PreciseProducs, new TCPConnectionParameter(host), "Arm " + host).Result;
        }

        private int NewPosition(int robotID, int safetyID = -1, int id = -1)
        {
            // An ID of -1 lets the core choose the next free ID, and a SafetyID of -1 means no
            // safety position; a given free ID is used as it is.
            return m_Core.CreatePosition(robotID, new Position { ID = id, SafetyID = safetyID }).Result;
        }

        private int NewRoute(int robotID)
        {
            // With ID -1 the core numbers the route itself; the description "Description" is what
            // the route tests expect to survive a later name change.
            return m_Core.CreateRoute(robotID, new Route(-1, "Route", "Description")).Result;
        }

        private int[] NodePositions(int robotID, int routeID)
        {
            // Every caller also checks that node keys stay contiguous from 0 in order after
            // inserts, removals, renumbering and duplication.
            Route route = m_Core.GetRoute(robotID, routeID);
            Assert.Equal(Enumerable.Range(0, route.Count()), route.Select(node => node.Key));
            // Returns the position IDs in node order, so two routes can be compared node by node.
            return route.Select(node => node.PositionID).ToArray();
        }

        [Fact]
        public async Task RobotCreate_ListsAUrRobotAndRefusesASecondRobotOnTheSameHost()
        {
            int id = Robot("127.0.0.1");

            Assert.Equal(new[] { id }, m_Core.GetRobotIDs());
            Assert.Equal("UR Robot", m_Core.GetRobotTypeDescription(m_Core.GetRobotType(id)).TypeName);
            Assert.Equal("Arm 127.0.0.1", m_Core.GetRobotDescription(id));
            Assert.Equal("127.0.0.1", m_Core.GetConnectionParameter(id));
            // The same host is refused even when the description differs.
            await Assert.ThrowsAsync<RobotConnectionOccupiedException>(() =>
                m_Core.RobotCreate(RobotType.PreciseProducs, new TCPConnectionParameter("127.0.0.1"), "Twin"));
        }

        [Fact]
        public async Task RobotDelete_RemovesTheRobotAndUnknownRobotsThrow()
        {
            int kept = Robot("127.0.0.1");
            int deleted = Robot("127.0.0.2");

            // After deletion the getters and a second delete all throw RobotDoesNotExistException.
            await m_Core.RobotDelete(deleted);

            Assert.Equal(new[] { kept }, m_Core.GetRobotIDs());
            Assert.Throws<RobotDoesNotExistException>(() => m_Core.GetRobotDescription(deleted));
            await Assert.ThrowsAsync<RobotDoesNotExistException>(() => m_Core.RobotDelete(deleted));
        }

        [Fact]
        public async Task RobotSettings_MovementIntercomDescriptionAndHostAreStored()
        {
            int id = Robot("127.0.0.1");
            // This second robot holds the second host, so moving the first robot onto that host at
            // the end must fail.
            Robot("127.0.0.2");
            // The settings are read, changed and written back as a whole; the tool offset here has
            // six entries.
            RobotMovementSettings settings = m_Core.GetMovementSettings(id);
            settings.SpeedLinear = 0.5;
            settings.ToolOffset = new double[] { 0, 0, 0.1, 0, 0, 0 };

            m_Core.SetMovementSettings(id, settings);
            await m_Core.SetIntercomSettings(id, new IntercomSettings("Cell", 5000));
            m_Core.SetDescription(id, "Renamed");
            await m_Core.SetConnectionParameter(id, new TCPConnectionParameter("127.0.0.3"));

            Assert.Equal((0.5, 0.1), (m_Core.GetMovementSettings(id).SpeedLinear, m_Core.GetMovementSettings(id).ToolOffset[2]));
            Assert.Equal(("Cell", 5000), (m_Core.GetIntercomSettings(id).Name, m_Core.GetIntercomSettings(id).Port));
            Assert.Equal("Renamed", m_Core.GetRobotDescription(id));
            Assert.Equal("127.0.0.3", m_Core.GetConnectionParameter(id));
            // An offset of three entries is refused with ArgumentException, while the six-entry
            // offset above was accepted.
            Assert.Throws<ArgumentException>(() => m_Core.SetMovementSettings(id, new RobotMovementSettings { ToolOffset = new double[3] }));
            await Assert.ThrowsAsync<RobotConnectionOccupiedException>(() => m_Core.SetConnectionParameter(id, new TCPConnectionParameter("127.0.0.2")));
        }

        [Fact]
        public async Task CreatePosition_TakesTheNextFreeOrAGivenFreeIDAndRefusesUsedIDsAndUnknownReferences()
        {
            int robot = Robot("127.0.0.1");

            // Trace: the first automatic ID is 1, the explicit 7 is taken as given, and the next
            // automatic ID is 8, not 2, so the gap 2 to 6 is not filled.
            Assert.Equal(1, NewPosition(robot));
            Assert.Equal(7, NewPosition(robot, id: 7));
            Assert.Equal(8, NewPosition(robot));
            await Assert.ThrowsAsync<ArgumentException>(() => m_Core.CreatePosition(robot, new Position { ID = 7 }));
            // A safety reference to a missing position and a group reference to a missing group
            // are refused before anything is stored.
            await Assert.ThrowsAsync<PositionDoesNotExistException>(() => m_Core.CreatePosition(robot, new Position { SafetyID = 99 }));
            await Assert.ThrowsAsync<GroupDoesNotExistException>(() => m_Core.CreatePosition(robot, new Position { GroupID = 99 }));
        }

        [Fact]
        public async Task UpdatePositionID_MovesSafetyReferencesAndRouteNodesAndReadPositionShowsThem()
        {
            int robot = Robot("127.0.0.1");
            int safety = NewPosition(robot);
            int user = NewPosition(robot, safety);
            int route = NewRoute(robot);
            // The route's only node, key 0, holds the safety position.
            await m_Core.AddPositionToRoute(robot, route, safety, 0, false);

            // Renumbering from 1 to 20 must rewrite the user's SafetyID and the route node as well
            // as the position itself.
            await m_Core.UpdatePositionID(robot, safety, 20);

            Assert.Equal(20, m_Core.GetPosition(robot, user).SafetyID);
            Assert.Equal(new[] { 20 }, NodePositions(robot, route));
            Position moved = m_Core.GetPosition(robot, 20);
            // The renumbered position's back-references list the route using it and the position
            // that uses it as its safety position.
            Assert.Equal(new[] { route }, moved.UsedInRouteIDs);
            Assert.Equal(new[] { user }, moved.UsedAsSafetyPositionIDs);
            // Renumbering onto an ID that is already taken is refused.
            await Assert.ThrowsAsync<ArgumentException>(() => m_Core.UpdatePositionID(robot, 20, user));
        }

        [Fact]
        public async Task DeletePosition_IsRefusedWhileARouteOrAnotherPositionUsesIt()
        {
            int robot = Robot("127.0.0.1");
            int safety = NewPosition(robot);
            int user = NewPosition(robot, safety);
            int route = NewRoute(robot);
            await m_Core.AddPositionToRoute(robot, route, user, 0, false);

            // The user position is held by the route, and the safety position is held by the
            // user's SafetyID, so neither can be deleted yet.
            await Assert.ThrowsAsync<ArgumentException>(() => m_Core.DeletePosition(robot, user));
            await Assert.ThrowsAsync<ArgumentException>(() => m_Core.DeletePosition(robot, safety));

            // The order matters: deleting the route frees the user position, and deleting the user
            // frees the safety position.
            await m_Core.DeleteRoute(robot, route);
            await m_Core.DeletePosition(robot, user);
            await m_Core.DeletePosition(robot, safety);
            Assert.Empty(m_Core.GetPositions(robot));
        }

        [Fact]
        public async Task Groups_CreateUpdateDeleteLeavesTheirPositionsWithoutGroupAndUnknownGroupsAreRefused()
        {
            int robot = Robot("127.0.0.1");
            int group = await m_Core.CreateGroup(robot, new Group { Name = "Tools" });

            // UpdateGroup runs synchronously and replaces both name and description of the group
            // with the given ID.
            m_Core.UpdateGroup(robot, new Group { ID = group, Name = "Fixtures", Description = "Left" });

            Group stored = m_Core.GetGroup(robot, group);
            Assert.Equal(("Fixtures", "Left"), (stored.Name, stored.Description));
            int position = await m_Core.CreatePosition(robot, new Position { GroupID = group });
            // Deleting a group is not refused while positions belong to it; their GroupID is reset
            // to Configuration.ID_NOT_SET instead.
            await m_Core.DeleteGroup(robot, group);
            Assert.Equal(Configuration.ID_NOT_SET, m_Core.GetPosition(robot, position).GroupID);
            Assert.Throws<GroupDoesNotExistException>(() => m_Core.GetGroup(robot, group));
        }

        [Fact]
        public async Task Regions_AreRenamedAssignedWithdrawnAndDeletedFromTheRouteNodes()
        {
            int robot = Robot("127.0.0.1");
            int route = NewRoute(robot);
            await m_Core.AddPositionToRoute(robot, route, NewPosition(robot), 0, false);
            await m_Core.AddPositionToRoute(robot, route, NewPosition(robot), 1, false);
            // Regions are created without a robot, so they belong to the core rather than to one
            // robot.
            int kept = await m_Core.CreateRegion("Kept");
            int region = await m_Core.CreateRegion("Table");

            await m_Core.UpdateRegionName(region, "Conveyor");
            await m_Core.AssignRegionToRouteNodes(region, robot, route, new[] { 0, 1 });
            await m_Core.AssignRegionToRouteNodes(kept, robot, route, new[] { 1 });
            // Trace: the region goes on nodes 0 and 1, the kept region goes on node 1, and
            // withdrawing the region from node 0 leaves node 0 empty and node 1 with both regions
            // in assignment order.
            await m_Core.WithdrawRegionFromRouteNodes(region, robot, route, new[] { 0 });

            Assert.Equal("Conveyor", m_Core.GetRegion(region).Name);
            Assert.Equal(new[] { new int[0], new[] { region, kept } }, m_Core.GetRoute(robot, route).Select(node => node.Regions.ToArray()));
            // Deleting a region also strips it from every route node, so node 1 keeps only the
            // other region.
            await m_Core.DeleteRegion(region);
            Assert.Equal(new[] { kept }, m_Core.GetRoute(robot, route).ElementAt(1).Regions);
            Assert.Throws<RegionDoesNotExistException>(() => m_Core.GetRegion(region));
        }

        [Fact]
        public async Task Routes_AreDescribedRenumberedDuplicatedAndDeleted()
        {
            int robot = Robot("127.0.0.1");
            int route = NewRoute(robot);
            await m_Core.AddPositionToRoute(robot, route, NewPosition(robot), 0, false);

            // The name becomes "Loading"; the null description leaves the stored description
            // unchanged.
            await m_Core.UpdateRouteDescription(robot, route, "Loading", null);
            await m_Core.UpdateRouteID(robot, route, 5);
            // The copy gets ID 6, one past the highest route ID, and the same node positions.
            int copy = await m_Core.DuplicateRoute(robot, 5);

            Route stored = m_Core.GetRoute(robot, 5);
            Assert.Equal(("Loading", "Description"), (stored.Name, stored.Description));
            Assert.Equal(6, copy);
            Assert.Equal(NodePositions(robot, 5), NodePositions(robot, copy));
            await Assert.ThrowsAsync<ArgumentException>(() => m_Core.UpdateRouteID(robot, copy, 5));
            await m_Core.DeleteRoute(robot, 5);
            Assert.Equal(new[] { copy }, m_Core.GetRoutes(robot).Select(r => r.ID));
            // A missing route is reported with a plain ArgumentException.
            Assert.Throws<ArgumentException>(() => m_Core.GetRoute(robot, 5));
        }

        [Fact]
        public async Task AddPositionToRoute_WithIntermediatesAddsTheSafetyPositionAroundAndKeysFollow()
        {
            int robot = Robot("127.0.0.1");
            int first = NewPosition(robot);
            int safety = NewPosition(robot);
            int target = NewPosition(robot, safety);
            int route = NewRoute(robot);
            await m_Core.AddPositionToRoute(robot, route, first, 0, false);
            await m_Core.AddPositionToRoute(robot, route, first, 1, false);

            // Trace: the route holds first, first; inserting at key 1 with intermediates puts the
            // safety position on both sides of the target, giving first, safety, target, safety,
            // first, and the returned key 2 is the target's node.
            int key = await m_Core.AddPositionToRoute(robot, route, target, 1, true);

            Assert.Equal(2, key);
            Assert.Equal(new[] { first, safety, target, safety, first }, NodePositions(robot, route));
            // Removing key 1 takes out only the safety node before the target, and the keys after
            // it close up.
            await m_Core.RemovePositionFromRoute(robot, route, 1);
            Assert.Equal(new[] { first, target, safety, first }, NodePositions(robot, route));
            // With four nodes (keys 0 to 3), inserting at key 5 and removing key 4 are both
            // refused.
            await Assert.ThrowsAsync<ArgumentException>(() => m_Core.AddPositionToRoute(robot, route, first, 5, false));
            await Assert.ThrowsAsync<ArgumentException>(() => m_Core.RemovePositionFromRoute(robot, route, 4));

            // Speed, acceleration and radius are stored on node 1 and read back unchanged.
            await m_Core.UpdateRoutePathParameter(robot, route, 1, new PathParameter(0.3, 0.6, 1.5, RoutePathType.HardMotion));
            PathParameter stored = m_Core.GetRoute(robot, route).ElementAt(1).PathParameter;
            Assert.Equal((0.3, 0.6, 1.5), (stored.Speed, stored.Acceleration, stored.Radius));
        }

        // Robot with group 1, positions 1 and 2 (safety 1), a route over 1 in a region.
        private int FillRobot(string host, string regionName)
        {
            int robot = Robot(host);
            int region = m_Core.CreateRegion(regionName).Result;
            int group = m_Core.CreateGroup(robot, new Group { Name = "G" }).Result;
            int safety = NewPosition(robot);
            // The joint-space coordinates here are the values the load test checks after reading
            // the file back.
            m_Core.CreatePosition(robot, new Position { Name = "Pick", GroupID = group, SafetyID = safety,
                PositionInfo = new PositionInfo(new double[6], new double[] { 6, 5 }, PositionInfo.Comparison.JointSpace) }).Wait();
            int route = NewRoute(robot);
            // The route's node 0 holds the safety position, which is why the loaded route's node
            // shows position 1 with region 1.
            m_Core.AddPositionToRoute(robot, route, safety, 0, false).Wait();
            m_Core.AssignRegionToRouteNodes(region, robot, route, new[] { 0 }).Wait();
            m_Core.SetIntercomSettings(robot, new IntercomSettings("Cell", 5000)).Wait();
            return robot;
        }

        [Fact]
        public async Task LoadConfiguration_ReplacesAFreshCoreWithTheSavedData()
        {
            int robot = FillRobot("127.0.0.1", "Table");
            // SaveConfiguration writes the file and returns its path; the test deletes the file
            // after loading.
            string path = await m_Core.SaveConfiguration();
            RoboDirectorCore loaded = NewCore();
            // This robot exists only in the target core; loading without append replaces it, so
            // only the saved robot remains.
            await loaded.RobotCreate(RobotType.PreciseProducs, new TCPConnectionParameter("127.0.0.9"), "Replaced");

            await loaded.LoadConfiguration(path, false);
            File.Delete(path);

            Assert.Equal(new[] { robot }, loaded.GetRobotIDs());
            Assert.Equal(("Arm 127.0.0.1", "127.0.0.1", 5000),
                (loaded.GetRobotDescription(robot), loaded.GetConnectionParameter(robot), loaded.GetIntercomSettings(robot).Port));
            // Region IDs and names are kept as saved when the load replaces everything.
            Assert.Equal(m_Core.GetRegions().Select(r => (r.ID, r.Name)), loaded.GetRegions().Select(r => (r.ID, r.Name)));
            Position pick = loaded.GetPosition(robot, 2);
            // The "Pick" position keeps its own ID 2 and its references to group 1 and safety
            // position 1.
            Assert.Equal(("Pick", 1, 1), (pick.Name, pick.GroupID, pick.SafetyID));
            Assert.Equal(new double[] { 6, 5 }, pick.PositionInfo.CoordinatesJointSpace);
            Assert.Equal(new[] { (1, 1) }, loaded.GetRoutes(robot).Single().Select(node => (node.PositionID, node.Regions.Single())));
        }

        [Fact]
        public async Task LoadConfiguration_AppendAddsRobotsAndRegionsAsNewItemsAndRefusesAnOccupiedHost()
        {
            FillRobot("127.0.0.1", "Table");
            string path = await m_Core.SaveConfiguration();
            RoboDirectorCore target = NewCore();
            // The target already owns robot 1 and region 1, so the appended items must be numbered
            // after them.
            await target.RobotCreate(RobotType.PreciseProducs, new TCPConnectionParameter("127.0.0.2"), "Own");
            await target.CreateRegion("Own");

            await target.LoadConfiguration(path, true);
            // A second append fails because the file's host is now taken by the robot appended
            // before.
            await Assert.ThrowsAsync<RobotConnectionOccupiedException>(() => target.LoadConfiguration(path, true));
            File.Delete(path);

            // The file's robot 1 and region 1 become robot 2 and region 2.
            Assert.Equal(new[] { 1, 2 }, target.GetRobotIDs());
            Assert.Equal(("127.0.0.1", "Table"), (target.GetConnectionParameter(2), target.GetRegion(2).Name));
            // The appended route's region reference follows the region's new ID rather than
            // keeping the number from the file.
            Assert.Equal(new[] { 2 }, target.GetRoutes(2).Single().Single().Regions);
        }

        [Fact]
        public async Task Intercom_WithoutLicenceStartIsRefusedAndTheServerReadsAsStopped()
        {
            int robot = Robot("127.0.0.1");

            // A new core has no valid licence.
            Assert.False(m_Core.IsLicenseValid);
            // Starting the intercom server without a licence throws InvalidLicenseException.
            await Assert.ThrowsAsync<InvalidLicenseException>(() => m_Core.StartIntercomServer(robot));
            // After the refused start the server reads as closed, with zero clients and no client
            // names.
            Assert.False(m_Core.IsIntercomServerConnectionOpen(robot));
            Assert.Equal(0, m_Core.GetClientCount(robot));
            Assert.Empty(m_Core.GetIntercomClientNames(robot));
        }
    }
}
