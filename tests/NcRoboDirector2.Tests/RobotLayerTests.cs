/*
 * Unit tests of the core's robot layer run without any robot: PositionInfo comparison and tool
 * offset, the ordering, compression and cancellation rules of RobotCommandQueue, and
 * AggregateCommand. RecordingCommand logs its name when it starts and can be held on its Release
 * event, so a test can keep a command running while it enqueues others and then see what the queue
 * ran, replaced or cancelled. The queue is built with null arguments, which RecordingCommand never
 * touches.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using NcRoboDirector2.Core;
using Xunit;

namespace NcRoboDirector2.Tests
{
    /// <summary>
    /// The rules of the core's robot layer: position comparison, tool offset and commands.
    /// </summary>
    public class RobotLayerTests
    {
        /// <summary>
        /// Test command that logs its name as it starts, can be held until released, and returns
        /// the success value it was given.
        /// </summary>
        private class RecordingCommand : ARobotCommand
        {
            private readonly List<string> m_Log;
            private readonly string m_Name;
            private readonly bool m_Succeeds;

            public RecordingCommand(List<string> log, string name, bool succeeds = true, int id = 0, bool compress = false, bool immediate = false)
                : base(id, compress, immediate)
            {
                m_Log = log;
                m_Name = name;
                m_Succeeds = succeeds;
            }

            /// <summary>
            /// Starts set, so a command runs straight through unless the test resets it first.
            /// </summary>
            public ManualResetEventSlim Release { get; } = new ManualResetEventSlim(true);

            public override bool Execute(RobotStatusUpdater statusUpdater, IRobotConnection connection)
            {
                lock (m_Log) m_Log.Add(m_Name);
                // Wait(10) returns false after 10 ms while unset, so cancellation is checked about
                // every 10 ms and a cancelled command returns false without setting Result.
                while (!Release.Wait(10))
                {
                    if (CancellationRequested) return false;
                }
                // Result is set only when the command completes, so AggregateCommand can pass on
                // the failing step's value.
                Result = m_Name;
                return m_Succeeds;
            }
        }

        [Fact]
        public void PreferenceEqualsComparesTheWayTheFirstPositionPrefers()
        {
            // The live position prefers tool comparison; the taught one differs from it by 0.005
            // in the first tool coordinate and by 0.005 in the first joint.
            var live = new PositionInfo(new[] { 0.4, 0.1, 0.4, 0, 3.14, 0 }, new[] { 0, -1.57, 1.57, -1.57, -1.57, 0 }, PositionInfo.Comparison.TOOL_FIRST);
            var taught = new PositionInfo(new[] { 0.405, 0.1, 0.4, 0, 3.14, 0 }, new[] { 0.005, -1.57, 1.57, -1.57, -1.57, 0 }, PositionInfo.Comparison.LowestTcpDistance);

            // With this setting only the first tolerance decides: 0.01 covers the 0.005 gap and
            // 0.001 does not, while 0.002 as the second tolerance passes although it is below the
            // gap.
            live.SetPreferredComparison(false, false);
            Assert.True(PositionInfo.PreferenceEquals(live, taught, 0.01, 0.002, false));
            Assert.False(PositionInfo.PreferenceEquals(live, taught, 0.001, 0.002, false));

            // With this setting the second tolerance counts too: 0.002 now fails and 0.01 passes.
            live.SetPreferredComparison(true, true);
            Assert.False(PositionInfo.PreferenceEquals(live, taught, 0.01, 0.002, false));
            Assert.True(PositionInfo.PreferenceEquals(live, taught, 0.01, 0.01, false));
            // With the last argument true, the 0.001 first tolerance still makes the comparison
            // fail.
            Assert.False(PositionInfo.PreferenceEquals(live, taught, 0.001, 0.01, true));
        }

        [Fact]
        public void WithToolOffsetMovesInTheToolFrame()
        {
            // The tool points down (half a turn about Y): its z axis is the base's -z.
            var pose = new PositionInfo(new[] { 0.4, 0.1, 0.4, 0, Math.PI, 0 }, new double[6], PositionInfo.Comparison.ToolSpace);

            // The offset is applied in the tool frame: the half turn about Y maps tool x to base
            // -x and tool z to base -z, so x goes 0.4 - 0.1 = 0.3, z goes 0.4 - 0.2 = 0.2, and y
            // stays 0.1.
            PositionInfo moved = pose.WithToolOffset(new[] { 0.1, 0, 0.2, 0, 0, Math.PI / 2 });

            Assert.Equal(0.3, moved.CoordinatesToolSpace[0], 9);
            Assert.Equal(0.1, moved.CoordinatesToolSpace[1], 9);
            Assert.Equal(0.2, moved.CoordinatesToolSpace[2], 9);
            // The half turn about Y followed by a quarter turn about tool z gives a half turn
            // about the axis halfway between base x and y, which is the rotation vector (π/√2,
            // π/√2, 0).
            var expected = new PositionInfo(new[] { 0.3, 0.1, 0.2, Math.PI / Math.Sqrt(2), Math.PI / Math.Sqrt(2), 0 }, null, PositionInfo.Comparison.ToolSpace);
            Assert.True(PositionInfo.PreferenceEquals(expected, moved, 1e-9, 1e-9, false));
            // The source pose keeps z = 0.4, so WithToolOffset returns a new PositionInfo.
            Assert.Equal(0.4, pose.CoordinatesToolSpace[2]);
        }

        [Fact]
        public void QueueRunsInOrderAndCompressingReplacesTheQueuedCommand()
        {
            var log = new List<string>();
            using var queue = new RobotCommandQueue(null, null);
            var first = new RecordingCommand(log, "first");
            // Held so that it stays running while the other commands are queued.
            first.Release.Reset();

            var running = queue.Enqueue(first);
            // Waits until first has started, so the next commands wait in the queue behind it.
            TestRobot.WaitUntil(() => log.Count == 1);
            var replaced = queue.Enqueue(new RecordingCommand(log, "speed 10", id: 6, compress: true));
            var second = queue.Enqueue(new RecordingCommand(log, "second"));
            // Same ID with compress replaces the queued "speed 10", whose task completes false and
            // which never runs; the log puts "speed 20" after "second", so it does not take the
            // older command's place in line.
            var speed = queue.Enqueue(new RecordingCommand(log, "speed 20", id: 6, compress: true));
            // Releasing first lets the queue go on with what is left.
            first.Release.Set();

            Assert.True(running.Result && second.Result && speed.Result);
            Assert.False(replaced.Result);
            Assert.Equal(new[] { "first", "second", "speed 20" }, log);
        }

        [Fact]
        public void ImmediateCommandCancelsWhatRunsAndIsQueued()
        {
            var log = new List<string>();
            using var queue = new RobotCommandQueue(null, null);
            var moving = new RecordingCommand(log, "move");
            moving.Release.Reset();

            var move = queue.Enqueue(moving);
            TestRobot.WaitUntil(() => log.Count == 1);
            var next = queue.Enqueue(new RecordingCommand(log, "next"));
            // An immediate command cancels the running move, which sees CancellationRequested and
            // returns false, and drops the queued "next", which never runs.
            var stop = queue.Enqueue(new RecordingCommand(log, "stop", immediate: true));

            Assert.True(stop.Result);
            Assert.False(move.Result);
            Assert.False(next.Result);
            Assert.True(moving.CancellationRequested);
            Assert.Equal(new[] { "move", "stop" }, log);
        }

        [Fact]
        public void AggregateCommandStopsAtTheFirstFailedStep()
        {
            var log = new List<string>();
            // Three steps, the second of which fails.
            var aggregate = new AggregateCommand(2) { RobotID = 3 };
            aggregate.Push(new RecordingCommand(log, "one"));
            aggregate.Push(new RecordingCommand(log, "two", succeeds: false));
            aggregate.Push(new RecordingCommand(log, "three"));

            // Steps run in push order until one returns false; "three" never runs, and the
            // aggregate takes the failing step's Result.
            Assert.False(aggregate.Execute(null, null));

            Assert.Equal(new[] { "one", "two" }, log);
            Assert.Equal("two", aggregate.Result);
        }
    }
}
