/*
 * Tests that drive RoboDirectorCore, built with one URApi module, against robots started by
 * TestRobot.Start, and read the outcome from the core's getters, its events and the programs each
 * robot records. xUnit creates a new instance of the class for each test, so every test gets its
 * own core and robot list, and Dispose deletes every robot the core still holds before it disposes
 * the started robots. AddRobot registers a robot and can connect it, Teach stores joint positions,
 * and WaitForTask polls until the running user task ends. Robots have to be added before positions
 * are taught for them, and event handlers are attached before the action they record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NcRoboDirector2.Core;
using Xunit;

namespace NcRoboDirector2.Tests
{
    /// <summary>
    /// The core's robot operations through the UR module, against stand-in arms.
    /// </summary>
    public class CoreRobotTests : IDisposable
    {
        /// <summary>
        /// Joint values the tests expect as a robot's pose right after it connects: a position
        /// taught at Home becomes the location on connect, and AssignRobotLocation stores joints
        /// that round to these.
        /// </summary>
        private static readonly double[] Home = { 0, -1.57, 1.57, -1.57, -1.57, 0 };

        /// <summary>
        /// One core per test instance, holding only the UR robot API module.
        /// </summary>
        private readonly RoboDirectorCore m_Core = new RoboDirectorCore(new IRobotApi[] { new URApi.URApi() });
        /// <summary>
        /// Robots started in this test, in AddRobot order, so m_Robots[0] belongs to the first
        /// robot added; Dispose shuts them all down.
        /// </summary>
        private readonly List<UrRobotStandIn.UrRobotStandIn> m_Robots = new List<UrRobotStandIn.UrRobotStandIn>();

        /// <summary>
        /// Robots are deleted in the core first, waiting on each deletion, and only then are the
        /// started robots disposed.
        /// </summary>
        public void Dispose()
        {
            foreach (int id in m_Core.GetRobotIDs())
            {
                m_Core.RobotDelete(id).Wait();
            }
            m_Robots.ForEach(robot => robot.Dispose());
        }

        /// <summary>
        /// remoteControl is set on the robot before the core registers it; false gives a robot
        /// whose control state the core reports as Local. With connect, this returns only once the
        /// robot is CONNECTED and has reported joint data, so callers can read the live pose at
        /// once.
        /// </summary>
        private int AddRobot(bool connect = true, bool remoteControl = true)
        {
            var robot = TestRobot.Start();
            robot.RemoteControl = remoteControl;
            m_Robots.Add(robot);
            int id = m_Core.RobotCreate(RobotType.PreciseProducs, new TCPConnectionParameter(robot.HostName), "").Result;
            if (connect)
            {
                m_Core.RobotConnect(id).Wait();
                // Both conditions are awaited because the tests read joints and location straight
                // after AddRobot returns.
                TestRobot.WaitUntil(() => m_Core.GetRobotConnectionStatus(id) == ConnectionStatus.CONNECTED && m_Core.GetRobotStatus(id).JointsData != null);
            }
            return id;
        }

        /// <summary>
        /// Stores a position named "p" with all-zero tool coordinates and the given joints,
        /// compared by lowest TCP distance, and returns the ID the core assigns.
        /// </summary>
        private int Teach(int robotID, params double[] joints)
        {
            return m_Core.CreatePosition(robotID, new Position { Name = "p", PositionInfo = new PositionInfo(new double[6], joints, PositionInfo.Comparison.LowestTcpDistance) }).Result;
        }

        /// <summary>
        /// Polls until the task is no longer Running, then asserts the state it ended in; Finished
        /// is the default expectation.
        /// </summary>
        private void WaitForTask(int robotID, UserTaskStatus expected = UserTaskStatus.Finished)
        {
            TestRobot.WaitUntil(() => m_Core.GetUserTaskStatus(robotID) != UserTaskStatus.Running);
            Assert.Equal(expected, m_Core.GetUserTaskStatus(robotID));
        }

        [Fact]
        public void ConnectShowsStatusLocationAndEvents()
        {
            // Subscribed before the robot is created and connected, so the CONNECTING event is
            // caught as well.
            var connectionEvents = new List<ConnectionStatus>();
            m_Core.RobotConnectionStatusChanged += (s, e) => connectionEvents.Add(e.Value);
            int id = AddRobot(connect: false);
            int home = Teach(id, Home);

            m_Core.RobotConnect(id).Wait();
            // The location turns to the position taught at Home, so the core matches the live
            // joints against the taught positions.
            TestRobot.WaitUntil(() => m_Core.GetRobotLocation(id).PositionID == home);

            // Up to the connection there are exactly two events, in this order.
            Assert.Equal(new[] { ConnectionStatus.CONNECTING, ConnectionStatus.CONNECTED }, connectionEvents);
            Assert.Equal(6, m_Core.GetRobotStatus(id).JointsData.Count);
            Assert.True(m_Core.GetRobotLocation(id).Safe);
            Assert.Equal(RobotControlState.Remote, m_Core.GetRobotControlState(id));

            m_Core.RobotDisconnect(id).Wait();
            Assert.Equal(ConnectionStatus.NOT_CONNECTED, connectionEvents.Last());
            // GetAwaiter().GetResult() rethrows the task's own exception rather than an
            // AggregateException, so Assert.Throws can match InvalidConnectionException on a
            // second disconnect.
            Assert.Throws<InvalidConnectionException>(() => m_Core.RobotDisconnect(id).GetAwaiter().GetResult());
        }

        [Fact]
        public void PowerOnMakesTheRobotReady()
        {
            int id = AddRobot();

            m_Core.RobotPowerOn(id).Wait();

            WaitForTask(id);
            TestRobot.WaitUntil(() => m_Core.GetRobotStatus(id).RobotMode == RobotMode.READY);
        }

        [Fact]
        public void JogAndSpeedReachTheRobot()
        {
            int id = AddRobot();

            // Jogs joint index 1 in the negative direction; the robot's joint 1 must end below
            // Home[1].
            m_Core.MoveInJointCoordinates(id, new JointMovementInfo(1, JointMovementInfo.JointDirection.Negative)).Wait();
            WaitForTask(id);
            m_Core.SetRelativeSpeed(id, 30).Wait();

            Assert.True(m_Robots[0].Joints[1] < Home[1]);
            // The speed shows in the status only once the robot reports it back, hence the wait.
            TestRobot.WaitUntil(() => m_Core.GetRobotStatus(id).RelativeSpeed == 30);
        }

        [Fact]
        public void MoveToPositionGoesOverTheSafetyPositionAndShowsTheLocation()
        {
            int id = AddRobot();
            int safety = Teach(id, 0.5, -1.5, 1.5, -1.5, -1.5, 0.5);
            int target = Teach(id, 0.6, -1.4, 1.4, -1.4, -1.4, 0.6);
            // Makes safety the safety position of target, keeping the stored PositionInfo
            // unchanged.
            m_Core.UpdatePosition(id, new Position { ID = target, Name = "t", SafetyID = safety, PositionInfo = m_Core.GetPosition(id, target).PositionInfo }).Wait();
            var locations = new List<int>();
            // Attached after setup, so only the location changes caused by the move are recorded.
            m_Core.RobotLocationChanged += (s, e) => locations.Add(e.Value.PositionID);

            // The true argument makes the move pass the safety position, as the movej count below
            // shows.
            m_Core.MoveToPosition(id, target, true).Wait();

            WaitForTask(id);
            TestRobot.WaitUntil(() => m_Core.GetRobotLocation(id).PositionID == target);
            // Splitting on "movej" gives one piece more than there are movej calls: "a movej b
            // movej c" splits into three, so 2 means one move to the safety position and one to
            // the target.
            Assert.Equal(2, m_Robots[0].ReceivedPrograms.Last(p => p.Contains("movej")).Split("movej").Length - 1);
            Assert.Equal(target, locations.Last());
        }

        [Fact]
        public void PositionsCheckReportsEachPosition()
        {
            int id = AddRobot();
            int reachable = Teach(id, 0.1, -1.2, 1.3, -1.5, -1.6, 0.2);
            // Differs from the reachable position only in the third joint; the robot must report
            // it unreachable.
            int unreachable = Teach(id, 0.1, -1.2, 7.0, -1.5, -1.6, 0.2);
            var results = new Dictionary<int, bool>();
            // The handler can run on another thread, so both the writer and the polling reader
            // lock results.
            m_Core.ReachabilityRequestResult += (s, e) => { lock (results) results[e.Value1] = e.Value2; };

            m_Core.CheckPositionsReachable(id, new[] { reachable, unreachable }).Wait();

            TestRobot.WaitUntil(() => { lock (results) return results.Count == 2; });
            Assert.True(results[reachable]);
            Assert.False(results[unreachable]);
        }

        [Fact]
        public void AssignRobotLocationStoresTheLivePosition()
        {
            int id = AddRobot();
            int position = Teach(id, 1, 1, 1, 1, 1, 1);

            // Overwrites the position's joints (all 1) with the robot's live ones, which are Home.
            m_Core.AssignRobotLocation(id, position, -1, -1).Wait();

            // Rounding to six decimals lets the live values be compared with Home exactly.
            Assert.Equal(Home, m_Core.GetPosition(id, position).PositionInfo.CoordinatesJointSpace.Select(j => Math.Round(j, 6)));
            TestRobot.WaitUntil(() => m_Core.GetRobotLocation(id).PositionID == position);
        }

        [Fact]
        public void RouteMovePassesTheNodesAndHoldsTheirRegions()
        {
            int first = AddRobot();
            int second = AddRobot();
            int start = Teach(first, Home);
            int middle = Teach(first, 0.3, -1.5, 1.5, -1.5, -1.5, 0.3);
            int end = Teach(first, 0.6, -1.4, 1.4, -1.4, -1.4, 0.6);
            int route = m_Core.CreateRoute(first, new Route(-1, "r", "")).Result;
            foreach (int position in new[] { start, middle, end })
            {
                // Each position is appended at the current node count, so start, middle and end
                // get keys 0, 1 and 2.
                m_Core.AddPositionToRoute(first, route, position, m_Core.GetRoute(first, route).Count(), false).Wait();
            }
            int region = m_Core.CreateRegion("shared").Result;
            // Only the middle node of the first route is in the region, while the second robot's
            // single node is in the same region.
            m_Core.AssignRegionToRouteNodes(region, first, route, new[] { 1 }).Wait();
            int otherTarget = Teach(second, Home);
            int otherRoute = m_Core.CreateRoute(second, new Route(-1, "o", "")).Result;
            m_Core.AddPositionToRoute(second, otherRoute, otherTarget, 0, false).Wait();
            m_Core.AssignRegionToRouteNodes(region, second, otherRoute, new[] { 0 }).Wait();
            var lockEvents = new List<string>();
            m_Core.RobotRegionLockStateChanged += (s, e) => lockEvents.Add($"{e.RobotID}:{e.Value1}:{e.Value2}");

            m_Core.MoveRouteToPosition(first, route, 1).Wait();
            WaitForTask(first);
            // Entering node 1 locks the region for the first robot, so the second may not move
            // into a node of that region.
            Assert.Equal(first, m_Core.GetRegion(region).RobotID);
            Assert.Throws<UserOperationNotAllowedException>(() => m_Core.MoveRouteDirectlyToPosition(second, otherRoute, 0, false).GetAwaiter().GetResult());

            // Node 2 lies outside the region, so reaching it releases the lock: RobotID goes back
            // to -1 and a lock event of True then False is raised.
            m_Core.MoveRouteToPosition(first, route, 2).Wait();
            WaitForTask(first);
            TestRobot.WaitUntil(() => m_Core.GetRobotLocation(first).RouteNodeKey == 2);
            Assert.Equal(-1, m_Core.GetRegion(region).RobotID);
            Assert.Equal(new[] { $"{first}:{region}:True", $"{first}:{region}:False" }, lockEvents);

            // Removing node 1 while the robot is at node 2 shifts the later keys down by one, so
            // the location follows to key 1.
            m_Core.RemovePositionFromRoute(first, route, 1).Wait();
            Assert.Equal((route, 1), (m_Core.GetRobotLocation(first).RouteID, m_Core.GetRobotLocation(first).RouteNodeKey));
            // Changing the route's ID to 7 carries over to the location, keeping the node key.
            m_Core.UpdateRouteID(first, route, 7).Wait();
            Assert.Equal((7, 1), (m_Core.GetRobotLocation(first).RouteID, m_Core.GetRobotLocation(first).RouteNodeKey));
            // Inserting a node at key 0 pushes the robot's node from key 1 to key 2.
            m_Core.AddPositionToRoute(first, 7, middle, 0, false).Wait();
            Assert.Equal((7, 2), (m_Core.GetRobotLocation(first).RouteID, m_Core.GetRobotLocation(first).RouteNodeKey));
            // Removing the node the robot stands on clears the location's route to -1.
            m_Core.RemovePositionFromRoute(first, 7, 2).Wait();
            Assert.Equal(-1, m_Core.GetRobotLocation(first).RouteID);
        }

        [Fact]
        public void StopCancelsTheMoveAndStopsTheRobot()
        {
            int id = AddRobot();
            int target = Teach(id, 0.6, -1.4, 1.4, -1.4, -1.4, 0.6);
            var statuses = new List<UserTaskStatus>();
            // Status events can come from another thread, so the list is locked.
            m_Core.UserTaskStatusChanged += (s, e) => { lock (statuses) statuses.Add(e.Value); };

            // MoveToPosition completes once the move is queued; RobotStop follows straight away,
            // while the move is still under way.
            m_Core.MoveToPosition(id, target, false).Wait();
            m_Core.RobotStop(id).Wait();

            // A stopped move still ends as Finished, and the robot must receive a program
            // containing stopj.
            WaitForTask(id);
            TestRobot.WaitUntil(() => m_Robots[0].ReceivedPrograms.Any(p => p.Contains("stopj")));
            // The first status raised was Running, so the move had started before the stop.
            Assert.Equal(UserTaskStatus.Running, statuses.First());
        }

        [Fact]
        public void OperationsNeedAConnectedRobotInRemoteControl()
        {
            // offline is registered but never connected; local is connected while the robot has
            // remote control switched off.
            int offline = AddRobot(connect: false);
            int local = AddRobot(remoteControl: false);
            var jog = new ToolMovementInfo(ToolMovement.TranslateX, ToolMovementInfo.ToolDirection.Positive);

            Assert.Throws<RobotNotConnectedException>(() => m_Core.MoveInToolCoordinates(offline, jog).GetAwaiter().GetResult());
            Assert.Throws<RobotNotConnectedException>(() => m_Core.RobotPowerOn(offline).GetAwaiter().GetResult());
            // The control state comes from the robot's status after connecting, so it is awaited
            // before the check.
            TestRobot.WaitUntil(() => m_Core.GetRobotControlState(local) == RobotControlState.Local);
            // A connected robot in Local control refuses a jog with
            // UserOperationNotAllowedException, unlike an unconnected one, which throws
            // RobotNotConnectedException.
            Assert.Throws<UserOperationNotAllowedException>(() => m_Core.MoveInToolCoordinates(local, jog).GetAwaiter().GetResult());
        }
    }
}
