/*
 * These tests run the UR module through the same objects the core uses: a connection from URApi, a
 * status updater built from the class the API names, and a command queue over both. xUnit makes a
 * new class instance for each test, so each test gets its own freshly started arm. Every test
 * except the decoding one calls Connect first, because the connection, status and queue fields are
 * only set there. Commands go through Run, which waits for the queue to finish and then reads the
 * command's Result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NcRoboDirector2.Core;
using NcRoboDirector2.URApi;
using Xunit;

namespace NcRoboDirector2.Tests
{
    /// <summary>
    /// The UR module as the core uses it: its connection, status updater and commands, against
    /// a stand-in arm.
    /// </summary>
    public class URModuleTests : IDisposable
    {
        private readonly UrRobotStandIn.UrRobotStandIn m_Robot = TestRobot.Start();
        private readonly URApi.URApi m_Api = new URApi.URApi();
        private IRobotConnection m_Connection;
        private RobotStatusUpdater m_Status;
        private RobotCommandQueue m_Queue;

        /// <summary>
        /// The null checks are needed for the decoding test, which never calls Connect. Tear-down
        /// goes from queue to connection to arm.
        /// </summary>
        public void Dispose()
        {
            m_Queue?.Dispose();
            m_Connection?.Dispose();
            m_Robot.Dispose();
        }

        private void Connect()
        {
            m_Connection = m_Api.GetRobotConnectionObject(new TCPConnectionParameter(m_Robot.HostName));
            // The updater is created by reflection from the type the API returns. It subscribes
            // before Connect, so it is attached from the first message on.
            m_Status = (RobotStatusUpdater)Activator.CreateInstance(m_Api.GetRobotStatusUpdaterClass());
            m_Status.SubscribeConnection(m_Connection);
            m_Connection.Connect();
            // Waiting for the version and the joints as well as the connection lets tests read
            // status straight after Connect without finding nulls. The queue is built only after
            // this.
            TestRobot.WaitUntil(() => m_Connection.ConnectionStatus == ConnectionStatus.CONNECTED && m_Status.Status.ControllerVersion != null && m_Status.Status.JointsData != null);
            m_Queue = new RobotCommandQueue(m_Status, m_Connection);
        }

        private bool Run(RobotCommandTypeInfo type, Dictionary<string, object> args, out object result)
        {
            ARobotCommand command = m_Api.GetCommand(type, args);
            // Reading Result blocks until the queue has run the command, so the command's own
            // Result is final when it is read on the next line.
            bool succeeded = m_Queue.Enqueue(command).Result;
            result = command.Result;
            return succeeded;
        }

        /// <summary>
        /// Only the joint values vary here. The Cartesian part is six zeros and the comparison is
        /// by lowest TCP distance, with default path and movement settings.
        /// </summary>
        private static Dictionary<string, object> Target(params double[] joints)
        {
            return new Dictionary<string, object>
            {
                ["positionInfo"] = new PositionInfo(new double[6], joints, PositionInfo.Comparison.LowestTcpDistance),
                ["pathParameter"] = new PathParameter(),
                ["movementSettings"] = new RobotMovementSettings()
            };
        }

        [Fact]
        public void ConnectsAndPublishesVersionJointsAndReadyAfterPowerOn()
        {
            Connect();
            Assert.Equal(5, m_Status.Status.ControllerVersion.Major);
            Assert.Equal(6, m_Status.Status.JointsData.Count);
            Assert.Equal(RobotMode.ERROR, m_Status.Status.RobotMode);

            // Powered on, the arm idles until its brakes are released.
            Task<bool> powerOn = m_Queue.Enqueue(m_Api.GetCommand(RobotCommandTypeInfo.PowerOn, null));
            // The arm reaches NOT_READY before the task's result is read. READY follows on its
            // own.
            TestRobot.WaitUntil(() => m_Status.Status.RobotMode == RobotMode.NOT_READY);
            Assert.True(powerOn.Result);

            TestRobot.WaitUntil(() => m_Status.Status.RobotMode == RobotMode.READY);
            Assert.Equal(SafetyMode.NORMAL, m_Status.Status.SafetyMode);
        }

        [Fact]
        public void MovePTPEndsAtTheTargetJoints()
        {
            Connect();
            double[] joints = { 0.1, -1.2, 1.3, -1.5, -1.6, 0.2 };

            Assert.True(Run(RobotCommandTypeInfo.MovePTP, Target(joints), out _));

            // Values are rounded to six places because the arm reports its joints as computed
            // doubles.
            Assert.Equal(joints, m_Robot.Joints.Select(j => Math.Round(j, 6)));

            // With the tool offset in tool coordinates, a Cartesian target is moved by the offset.
            Dictionary<string, object> offsetTarget = Target(joints);
            // The rotation is zero, so the tool's z axis matches the base z axis. The 0.1 tool
            // offset in z therefore moves z from 0.4 to 0.5, as the assertion below expects.
            offsetTarget["positionInfo"] = new PositionInfo(new[] { 0.4, 0.1, 0.4, 0, 0, 0 }, joints, PositionInfo.Comparison.Cartesian);
            offsetTarget["movementSettings"] = new RobotMovementSettings { UseOffset = true, UseToolSpaceCoordinates = true, ToolOffset = new[] { 0, 0, 0.1, 0, 0, 0 } };
            Assert.True(Run(RobotCommandTypeInfo.MovePTP, offsetTarget, out _));
            Assert.Equal(new[] { 0.4, 0.1, 0.5, 0, 0, 0 }, m_Robot.ToolPose.Select(v => Math.Round(v, 6)));
        }

        [Fact]
        public void CheckPositionReachableReportsTheSafetyLimits()
        {
            Connect();

            Assert.True(Run(RobotCommandTypeInfo.CheckPositionReachable, Target(0.1, -1.2, 1.3, -1.5, -1.6, 0.2), out object reachable));
            // Both commands succeed. Reachability comes back through the command's Result, not
            // through the success flag.
            Assert.True(Run(RobotCommandTypeInfo.CheckPositionReachable, Target(0.1, -1.2, 7.0, -1.5, -1.6, 0.2), out object unreachable));

            Assert.Equal(true, reachable);
            Assert.Equal(false, unreachable);
        }

        [Fact]
        public void JoggingSetSpeedChangesTheRelativeSpeed()
        {
            Connect();

            Assert.True(Run(RobotCommandTypeInfo.JoggingSetSpeed, new Dictionary<string, object> { ["speedValue"] = 40 }, out _));

            TestRobot.WaitUntil(() => m_Status.Status.RelativeSpeed == 40);
        }

        [Fact]
        public void RobotModeIsLockedWhileTheArmIsNotInRemoteControl()
        {
            // This is set before Connect, so the status is read with remote control already off.
            m_Robot.RemoteControl = false;
            Connect();

            TestRobot.WaitUntil(() => m_Status.Status.RobotMode == RobotMode.LOCKED);
        }

        /// <summary>
        /// Exposes the protected message handler, so raw bytes can be decoded without a connection.
        /// </summary>
        private class DecodingStatusUpdater : URRobotStatusUpdater
        {
            public void Decode(byte[] message) => OnNewProtocolMessage(this, message);
        }

        /// <summary>
        /// The decoding runs in a task with a two-second limit, so a decoder stuck on the
        /// zero-length sub-package fails the test instead of hanging it.
        /// </summary>
        [Fact]
        public void StatusDecodingMapsSafetyModesAndEndsAtAnEmptySubpackage()
        {
            // A state message whose only sub-package, of an unknown type, gives its length as 0.
            Assert.True(Task.Run(() => new DecodingStatusUpdater().Decode(new byte[] { 0, 0, 0, 10, 16, 0, 0, 0, 0, 2 })).Wait(2000));

            Assert.Null(URRobotStatusUpdater.ConvertURSafetyModeToSafetyMode(null));
            Assert.Equal(SafetyMode.PROTECTIVE_STOP, URRobotStatusUpdater.ConvertURSafetyModeToSafetyMode(URSafetyMode.SAFETY_MODE_PROTECTIVE_STOP));
            Assert.Equal(SafetyMode.FAULT, URRobotStatusUpdater.ConvertURSafetyModeToSafetyMode(URSafetyMode.SAFETY_MODE_FAULT));
            // A UR safety mode with no counterpart in SafetyMode maps to INVALID, while null maps
            // to null.
            Assert.Equal(SafetyMode.INVALID, URRobotStatusUpdater.ConvertURSafetyModeToSafetyMode(URSafetyMode.SAFETY_MODE_VALIDATE_JOINT_ID));
        }
    }
}
