// Stand-in for a Universal Robots arm, used for tests and manual runs. It is not the real
// controller: it speaks just enough of the primary interface (port 30001) and the dashboard
// server (port 29999) for NcRoboDirector2's UR module, and it has no kinematics.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace UrRobotStandIn
{
    /// <summary>
    /// A stand-in UR arm on one loopback address. Port 30001 sends the version message on connect,
    /// then a robot state message every 100 ms, and runs the URScript programs it receives.
    /// Port 29999 answers dashboard lines.
    /// </summary>
    public class UrRobotStandIn : IDisposable
    {
        public const int PrimaryPort = 30001;
        public const int DashboardPort = 29999;

        // Robot mode numbers as Universal Robots publishes them.
        public const int ROBOT_MODE_POWER_OFF = 3;
        public const int ROBOT_MODE_IDLE = 5;
        public const int ROBOT_MODE_RUNNING = 7;

        private const int SAFETY_MODE_NORMAL = 1;
        private const int JOINT_MODE_RUNNING = 253;
        private const int STATE_PERIOD = 100;      // ms between two robot state messages
        private const int PROGRAM_RUN_TIME = 300;  // ms a program shows as running
        private const double JOINT_LIMIT = 2 * Math.PI;

        private static readonly Regex ListPattern = new Regex(@"(p?)\[([^\[\]]*)\]");
        private static readonly Regex OutputPattern = new Regex(@"^set_(?:standard_)?digital_out\(\s*(\d+)\s*,(.*)\)$");
        private static readonly Regex SpeedPattern = new Regex(@"set speed ([-+0-9.eE]+)");

        #region State
        private readonly object m_Lock = new object();
        private readonly string m_HostName;
        private readonly Stopwatch m_Clock = Stopwatch.StartNew();
        private readonly List<TcpClient> m_Clients = new List<TcpClient>();
        private TcpListener m_PrimaryListener;
        private TcpListener m_DashboardListener;
        private bool m_Stopped;

        private double[] m_Joints = { 0, -1.57, 1.57, -1.57, -1.57, 0 };
        private double[] m_ToolPose = { 0.4, 0.1, 0.4, 0, 3.14, 0 };
        private readonly bool[] m_DigitalOutputs = new bool[8];
        private double m_SpeedFraction = 1.0;
        private int m_RobotMode = ROBOT_MODE_POWER_OFF;
        private bool m_RemoteControl = true;
        private bool m_ProgramRunning;
        private int m_ProgramNumber;
        private readonly List<string> m_Programs = new List<string>();
        private readonly List<string> m_DashboardLines = new List<string>();
        #endregion

        /// <summary>
        /// Creates the stand-in for a loopback address (e.g. 127.0.0.5); Start opens the ports.
        /// </summary>
        public UrRobotStandIn(string hostName)
        {
            if (!IPAddress.IsLoopback(IPAddress.Parse(hostName)))
            {
                throw new ArgumentException("The stand-in binds loopback addresses only.", nameof(hostName));
            }
            m_HostName = hostName;
        }

        #region Observed state
        public string HostName { get { return m_HostName; } }

        /// <summary>Joint positions [rad], a copy.</summary>
        public double[] Joints { get { lock (m_Lock) { return (double[])m_Joints.Clone(); } } }

        /// <summary>Tool pose x, y, z [m], rx, ry, rz [rad], a copy.</summary>
        public double[] ToolPose { get { lock (m_Lock) { return (double[])m_ToolPose.Clone(); } } }

        /// <summary>The eight standard digital outputs, a copy.</summary>
        public bool[] DigitalOutputs { get { lock (m_Lock) { return (bool[])m_DigitalOutputs.Clone(); } } }

        /// <summary>Speed slider, 0..1 (starts at 1).</summary>
        public double SpeedFraction { get { lock (m_Lock) { return m_SpeedFraction; } } }

        /// <summary>UR robot mode number: POWER_OFF (3), IDLE (5) or RUNNING (7).</summary>
        public int RobotMode { get { lock (m_Lock) { return m_RobotMode; } } }

        public bool PoweredOn { get { return RobotMode != ROBOT_MODE_POWER_OFF; } }

        public bool BrakesReleased { get { return RobotMode == ROBOT_MODE_RUNNING; } }

        public bool ProgramRunning { get { lock (m_Lock) { return m_ProgramRunning; } } }

        /// <summary>The answer to "is in remote control"; true unless switched off.</summary>
        public bool RemoteControl
        {
            get { lock (m_Lock) { return m_RemoteControl; } }
            set { lock (m_Lock) { m_RemoteControl = value; } }
        }

        /// <summary>Every script program received on port 30001, in order, a copy.</summary>
        public IList<string> ReceivedPrograms { get { lock (m_Lock) { return m_Programs.ToList(); } } }

        public string LastProgram { get { lock (m_Lock) { return m_Programs.LastOrDefault(); } } }

        /// <summary>Every dashboard line received on port 29999, trimmed, in order, a copy.</summary>
        public IList<string> DashboardLines { get { lock (m_Lock) { return m_DashboardLines.ToList(); } } }

        public string LastDashboardLine { get { lock (m_Lock) { return m_DashboardLines.LastOrDefault(); } } }
        #endregion

        #region Start and stop
        /// <summary>
        /// Opens both ports and serves clients on background threads until Dispose.
        /// </summary>
        public void Start()
        {
            m_PrimaryListener = StartListener(PrimaryPort, ServePrimaryClient);
            m_DashboardListener = StartListener(DashboardPort, ServeDashboardClient);
        }

        /// <summary>
        /// Closes the listeners and every client; the serving threads then end.
        /// </summary>
        public void Dispose()
        {
            TcpClient[] clients;
            lock (m_Lock)
            {
                if (m_Stopped)
                {
                    return;
                }
                m_Stopped = true;
                clients = m_Clients.ToArray();
                m_Clients.Clear();
            }
            m_PrimaryListener?.Stop();
            m_DashboardListener?.Stop();
            foreach (TcpClient client in clients)
            {
                client.Close();
            }
        }

        private TcpListener StartListener(int port, Action<TcpClient> serve)
        {
            // No ReuseAddress: on Linux .NET already allows a quick restart over TIME_WAIT, and the
            // option would add SO_REUSEPORT, so a second stand-in on the same address would bind
            // silently instead of failing.
            var listener = new TcpListener(IPAddress.Parse(m_HostName), port);
            listener.Start();
            StartThread(() => AcceptClients(listener, serve));
            return listener;
        }

        private void AcceptClients(TcpListener listener, Action<TcpClient> serve)
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    client.NoDelay = true;
                    lock (m_Lock)
                    {
                        if (m_Stopped)
                        {
                            client.Close();
                            return;
                        }
                        m_Clients.Add(client);
                    }
                    StartThread(() =>
                    {
                        try
                        {
                            serve(client);
                        }
                        catch (IOException) { }
                        catch (SocketException) { }
                        catch (ObjectDisposedException) { }
                        finally
                        {
                            lock (m_Lock)
                            {
                                m_Clients.Remove(client);
                            }
                            client.Close();
                        }
                    });
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        private static void StartThread(ThreadStart work)
        {
            new Thread(work) { IsBackground = true, Name = "UR robot stand-in" }.Start();
        }

        /// <summary>
        /// Adds the received bytes to pending and returns the complete lines in it.
        /// </summary>
        private static string[] TakeLines(StringBuilder pending, byte[] buffer, int count)
        {
            pending.Append(Encoding.ASCII.GetString(buffer, 0, count));
            string text = pending.ToString();
            int last = text.LastIndexOf('\n');
            if (last < 0)
            {
                return new string[0];
            }
            pending.Remove(0, last + 1);
            return text.Substring(0, last).Split('\n').Select(l => l.Trim()).ToArray();
        }
        #endregion

        #region Primary interface (30001)
        /// <summary>
        /// A sender thread streams the state; this thread reads the scripts. Closing the client
        /// (at the end of either) ends the other.
        /// </summary>
        private void ServePrimaryClient(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            StartThread(() => SendStates(client, stream));

            var pending = new StringBuilder();
            var buffer = new byte[8192];
            List<string> program = null;
            int count;
            while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                foreach (string line in TakeLines(pending, buffer, count))
                {
                    if (program == null)
                    {
                        if (line.StartsWith("def ") || line.StartsWith("sec "))
                        {
                            program = new List<string> { line };
                        }
                    }
                    else
                    {
                        program.Add(line);
                        if (line == "end")
                        {
                            RunProgram(program);
                            program = null;
                        }
                    }
                }
            }
        }

        private void SendStates(TcpClient client, NetworkStream stream)
        {
            try
            {
                byte[] message = VersionMessage();
                stream.Write(message, 0, message.Length);
                while (true)
                {
                    lock (m_Lock)
                    {
                        if (m_Stopped)
                        {
                            return;
                        }
                        message = StateMessage();
                    }
                    stream.Write(message, 0, message.Length);
                    Thread.Sleep(STATE_PERIOD);
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                client.Close();
            }
        }

        /// <summary>
        /// Robot message (20) of type version (3), controller 5.9.
        /// </summary>
        private byte[] VersionMessage()
        {
            byte[] name = Encoding.ASCII.GetBytes("URControl");
            byte[] date = Encoding.ASCII.GetBytes("stand-in");
            // Header 5, timestamp 8, source 1, type 1, name size 1, name, major 1, minor 1,
            // bugfix 4, build 4, build date.
            int v = 16 + name.Length;
            byte[] m = Package(20, v + 10 + date.Length);
            BinaryPrimitives.WriteUInt64BigEndian(m.AsSpan(5), TimeStamp());
            m[13] = unchecked((byte)-2);
            m[14] = 3;
            m[15] = (byte)name.Length;
            name.CopyTo(m, 16);
            m[v] = 5;
            m[v + 1] = 9;
            PutInt(m, v + 2, 0);
            PutInt(m, v + 6, 0);
            date.CopyTo(m, v + 10);
            return m;
        }

        /// <summary>
        /// Robot state message (16) with RobotModeData (0), JointData (1), MasterboardData (3),
        /// CartesianInfo (4) and ConfigurationData (6). Called under the lock.
        /// </summary>
        private byte[] StateMessage()
        {
            byte[][] packages = { RobotModeData(), JointData(), MasterboardData(), CartesianInfo(), ConfigurationData() };
            byte[] m = Package(16, 5 + packages.Sum(p => p.Length));
            int offset = 5;
            foreach (byte[] p in packages)
            {
                p.CopyTo(m, offset);
                offset += p.Length;
            }
            return m;
        }

        private byte[] RobotModeData()
        {
            byte[] p = Package(0, 47);
            BinaryPrimitives.WriteUInt64BigEndian(p.AsSpan(5), TimeStamp());
            p[13] = 1;                                      // real robot connected
            p[14] = 1;                                      // real robot enabled
            p[15] = (byte)(m_RobotMode != ROBOT_MODE_POWER_OFF ? 1 : 0);  // powered on
            p[16] = 0;                                      // emergency stopped
            p[17] = 0;                                      // protective stopped
            p[18] = (byte)(m_ProgramRunning ? 1 : 0);
            p[19] = 0;                                      // program paused
            p[20] = (byte)m_RobotMode;
            p[21] = 0;                                      // control mode: position
            PutDouble(p, 22, m_SpeedFraction);              // target speed fraction
            PutDouble(p, 30, 1.0);                          // speed scaling
            PutDouble(p, 38, 1.0);                          // target speed fraction limit
            return p;
        }

        private byte[] JointData()
        {
            // Per joint 41 bytes: q actual, q target, qd actual, I, V, T motor, T micro, mode.
            byte[] p = Package(1, 5 + 6 * 41);
            for (int j = 0; j < 6; j++)
            {
                int o = 5 + 41 * j;
                PutDouble(p, o, m_Joints[j]);
                PutDouble(p, o + 8, m_Joints[j]);
                PutDouble(p, o + 16, 0);
                PutFloat(p, o + 24, 0);
                PutFloat(p, o + 28, 48);
                PutFloat(p, o + 32, 30);
                PutFloat(p, o + 36, 35);
                p[o + 40] = JOINT_MODE_RUNNING;
            }
            return p;
        }

        private byte[] MasterboardData()
        {
            // Inputs at 5, outputs at 9, analog values and currents zero, safety mode at 65;
            // 74 bytes as on controllers 3.x-5.x without the Euromap67 interface.
            byte[] p = Package(3, 74);
            int outputs = 0;
            for (int i = 0; i < m_DigitalOutputs.Length; i++)
            {
                if (m_DigitalOutputs[i])
                {
                    outputs |= 1 << i;
                }
            }
            PutInt(p, 9, outputs);
            PutFloat(p, 53, 48);                            // robot voltage 48 V
            p[65] = SAFETY_MODE_NORMAL;
            return p;
        }

        private byte[] CartesianInfo()
        {
            // Tool pose at 5, then the TCP offset (all zero).
            byte[] p = Package(4, 5 + 48 + 48);
            for (int i = 0; i < 6; i++)
            {
                PutDouble(p, 5 + 8 * i, m_ToolPose[i]);
            }
            return p;
        }

        private byte[] ConfigurationData()
        {
            // Six (min, max) position limits at 5, six (max speed, max acceleration) 96 bytes later.
            byte[] p = Package(6, 5 + 192);
            for (int j = 0; j < 6; j++)
            {
                PutDouble(p, 5 + 16 * j, -JOINT_LIMIT);
                PutDouble(p, 13 + 16 * j, JOINT_LIMIT);
                PutDouble(p, 101 + 16 * j, Math.PI);
                PutDouble(p, 109 + 16 * j, 15);
            }
            return p;
        }

        /// <summary>
        /// A zeroed package or message: 4-byte big-endian length (counting itself), then the type.
        /// </summary>
        private static byte[] Package(int type, int length)
        {
            byte[] p = new byte[length];
            PutInt(p, 0, length);
            p[4] = (byte)type;
            return p;
        }

        private ulong TimeStamp()
        {
            return (ulong)(m_Clock.Elapsed.Ticks / 10);     // microseconds since creation
        }

        private static void PutInt(byte[] p, int offset, int value)
        {
            BinaryPrimitives.WriteInt32BigEndian(p.AsSpan(offset), value);
        }

        private static void PutFloat(byte[] p, int offset, float value)
        {
            BinaryPrimitives.WriteSingleBigEndian(p.AsSpan(offset), value);
        }

        private static void PutDouble(byte[] p, int offset, double value)
        {
            BinaryPrimitives.WriteDoubleBigEndian(p.AsSpan(offset), value);
        }
        #endregion

        #region URScript
        /// <summary>
        /// A "sec" program takes effect at once and beside a running program. A "def" program
        /// replaces the running one (whose effects are dropped), shows as running for
        /// PROGRAM_RUN_TIME and then takes effect; one with stopj just ends the running program.
        /// </summary>
        private void RunProgram(List<string> lines)
        {
            int number;
            lock (m_Lock)
            {
                m_Programs.Add(string.Join("\n", lines) + "\n");
                if (lines[0].StartsWith("sec "))
                {
                    Execute(lines);
                    return;
                }
                number = ++m_ProgramNumber;
                m_ProgramRunning = !lines.Any(l => l.StartsWith("stopj("));
                if (!m_ProgramRunning)
                {
                    return;
                }
            }
            Task.Delay(PROGRAM_RUN_TIME).ContinueWith(t => FinishProgram(number, lines));
        }

        private void FinishProgram(int number, List<string> lines)
        {
            lock (m_Lock)
            {
                if (number != m_ProgramNumber || !m_ProgramRunning)
                {
                    return;
                }
                m_ProgramRunning = false;
                Execute(lines);
            }
        }

        /// <summary>
        /// Applies the statements the stand-in knows; the others (sleep, sync, local, socket_open
        /// ...) change nothing. Called under the lock.
        /// </summary>
        private void Execute(List<string> lines)
        {
            foreach (string line in lines)
            {
                try
                {
                    ExecuteLine(line);
                }
                catch (FormatException) { }
            }
        }

        private void ExecuteLine(string line)
        {
            if (line.StartsWith("movej(") || line.StartsWith("movel("))
            {
                // get_inverse_kin(p[..], [..]) gives pose and hint joints; [..] alone the joints,
                // p[..] alone the pose.
                foreach (Match list in ListPattern.Matches(line))
                {
                    double[] values = Numbers(list);
                    if (values.Length == 6)
                    {
                        if (list.Groups[1].Value == "p")
                        {
                            m_ToolPose = values;
                        }
                        else
                        {
                            m_Joints = values;
                        }
                    }
                }
            }
            else if (line.StartsWith("speedj(") || line.StartsWith("speedl("))
            {
                // A jog nudges by the speed vector itself (one step, no timing).
                double[] target = line.StartsWith("speedj(") ? m_Joints : m_ToolPose;
                double[] step = Numbers(ListPattern.Match(line));
                for (int i = 0; i < 6 && i < step.Length; i++)
                {
                    target[i] += step[i];
                }
            }
            else if (OutputPattern.IsMatch(line))
            {
                Match call = OutputPattern.Match(line);
                int index = int.Parse(call.Groups[1].Value, CultureInfo.InvariantCulture);
                string value = call.Groups[2].Value.Trim();
                if (index < m_DigitalOutputs.Length)
                {
                    m_DigitalOutputs[index] = value.Contains("is_within_safety_limits(")
                        ? ListPattern.Matches(value).Where(l => l.Groups[1].Value != "p").All(l => Numbers(l).All(q => Math.Abs(q) <= JOINT_LIMIT))
                        : value == "True";
                }
            }
            else if (line.StartsWith("socket_send_line(") && SpeedPattern.IsMatch(line))
            {
                m_SpeedFraction = double.Parse(SpeedPattern.Match(line).Groups[1].Value, CultureInfo.InvariantCulture);
            }
        }

        private static double[] Numbers(Match list)
        {
            return list.Groups[2].Value.Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
        }
        #endregion

        #region Dashboard (29999)
        /// <summary>
        /// Answers each received line with one line. No welcome line: the client takes every
        /// received chunk as the answer to its last command.
        /// </summary>
        private void ServeDashboardClient(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            var pending = new StringBuilder();
            var buffer = new byte[1024];
            int count;
            while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                foreach (string line in TakeLines(pending, buffer, count))
                {
                    if (line.Length == 0)
                    {
                        continue;
                    }
                    byte[] answer = Encoding.ASCII.GetBytes(Answer(line) + "\n");
                    stream.Write(answer, 0, answer.Length);
                }
            }
        }

        private string Answer(string line)
        {
            lock (m_Lock)
            {
                m_DashboardLines.Add(line);
                switch (line)
                {
                    case "power on":
                        m_RobotMode = ROBOT_MODE_IDLE;
                        return "Powering on";
                    case "brake release":
                        m_RobotMode = ROBOT_MODE_RUNNING;
                        return "Brake releasing";
                    case "is in remote control":
                        return m_RemoteControl ? "true" : "false";
                    case "close popup":
                        return "closing popup";
                    case "close safety popup":
                        return "closing safety popup";
                }
                if (line.StartsWith("setUserRole "))
                {
                    return "Setting user role: " + line.Substring("setUserRole ".Length);
                }
                return "ok";
            }
        }
        #endregion
    }
}
