using System;
using System.Diagnostics;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NcRoboDirector2.Tests
{
    /// <summary>
    /// Starts a UR stand-in on a loopback address of its own, so that tests never share a robot.
    /// </summary>
    internal static class TestRobot
    {
        private static int s_LastHost = 10;

        public static UrRobotStandIn.UrRobotStandIn Start()
        {
            var robot = new UrRobotStandIn.UrRobotStandIn("127.0.0." + Interlocked.Increment(ref s_LastHost));
            robot.Start();
            return robot;
        }

        public static void WaitUntil(Func<bool> condition, int timeoutMs = 10000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < timeoutMs, "The condition did not come true in time.");
                Thread.Sleep(20);
            }
        }
    }
}
