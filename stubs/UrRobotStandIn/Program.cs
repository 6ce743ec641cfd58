// Stand-in for a Universal Robots arm, used for tests and manual runs: the console start.
// Usage: dotnet run --project stubs/UrRobotStandIn -- 127.0.0.1   (runs until Ctrl+C)
using System;
using System.Threading;

namespace UrRobotStandIn
{
    internal static class Program
    {
        public static void Main(string[] args)
        {
            string hostName = args.Length > 0 ? args[0] : "127.0.0.1";
            using (var robot = new UrRobotStandIn(hostName))
            {
                robot.Start();
                Console.WriteLine("UR robot stand-in on {0}: primary interface port {1}, dashboard port {2}. Ctrl+C stops it.",
                    hostName, UrRobotStandIn.PrimaryPort, UrRobotStandIn.DashboardPort);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
