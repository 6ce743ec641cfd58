/*
 * Keeps a robot status up to date from the event streams of a UR connection. Binary protocol
 * messages are decoded under a lock into TempStatus fields and per-subpackage state. After each
 * decoded message the generic robot mode is derived and a status update is triggered. Robot-state
 * messages are split into length-prefixed subpackages whose handlers read big-endian integers and
 * doubles at fixed offsets, some depending on whether the controller version is below 3.0, so
 * masterboard and robot-mode data are ignored until a version message has arrived. Dashboard
 * replies are stored and signalled through an AutoResetEvent, which the asynchronous
 * remote-control check uses to ask whether the robot is in remote mode.
 */
using NcRoboDirector2.Core;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NcRoboDirector2.URApi
{
    internal class URRobotStatusUpdater : RobotStatusUpdater<IURRobotConnection>
    {
        /// <summary>
        /// Controller versions that compare below this one use the older masterboard and robot-mode
        /// layouts; a decoded 3.0 takes the newer path because decoded versions have zero build and
        /// revision.
        /// </summary>
        public static readonly System.Version CB3 = new System.Version(3, 0, 0, 0);

        /// <summary>
        /// Header type bytes for which DecodeMessage does any work; every other message type is
        /// skipped but still counts as recognised.
        /// </summary>
        private const int ROBOT_MESSAGE = 20;
        private const int ROBOT_STATE = 16;
        /// <summary>
        /// Value of the byte at offset 9 of a robot message (counted after the outer header) that
        /// marks it as carrying version information.
        /// </summary>
        private const int ROBOT_MESSAGE_VERSION_INFORMATION = 3;
        /// <summary>
        /// Bit positions checked in the flags collected while walking subpackages: a set bit 4
        /// signals NewCartesianPacketArrived and a set bit 1 signals NewJointPacketArrived.
        /// </summary>
        private const int POSE_DATA = 4;
        private const int JOINT_STATE_DATA = 1;
        /// <summary>
        /// Joint count assumed by the joint and configuration parsers, each of which reads exactly
        /// this many records.
        /// </summary>
        private const int NUMBER_OF_JOINTS = 6;

        /// <summary>
        /// Signalled after a state message that contained the subpackage type in bit POSE_DATA;
        /// being auto-reset, each Set releases one waiter and then clears.
        /// </summary>
        public AutoResetEvent NewCartesianPacketArrived;

        public AutoResetEvent NewJointPacketArrived;

        /// <summary>
        /// Signalled at the end of each masterboard subpackage that is parsed through, that is once
        /// a controller version is known and, on newer controllers, the safety byte is a defined
        /// value.
        /// </summary>
        public AutoResetEvent NewDigitalOutputPacketArrived;

        /// <summary>
        /// Signalled with each stored dashboard reply; RequestRemoteControlMode resets it, sends a
        /// command and then waits on it.
        /// </summary>
        public AutoResetEvent NewDashboardMessageArrived;


        /// <summary>
        /// Stop flags copied from the latest accepted robot-mode subpackage; on controllers below
        /// 3.0 the masterboard handler derives the safety mode from them.
        /// </summary>
        private bool m_IsEmergencyStopEnabled;
        private bool m_IsProtectiveStopEnabled;

        /// <summary>
        /// Null until the first accepted robot-mode subpackage; true here or in IsProgramPaused
        /// makes UpdateRobotModeValue report PLAYING.
        /// </summary>
        private bool? m_IsProgramRunning;
        public bool? IsProgramRunning
        {
            get
            {
                return m_IsProgramRunning;
            }
            protected set
            {
                var is_changed = m_IsProgramRunning != value;
                m_IsProgramRunning = value;
            }
        }

        private bool? m_IsProgramPaused;
        public bool? IsProgramPaused
        {
            get
            {
                return m_IsProgramPaused;
            }
            protected set
            {
                var is_changed = m_IsProgramPaused != value;
                m_IsProgramPaused = value;
            }
        }

        private URRobotMode? m_URRobotMode;
        public URRobotMode? CurrentURRobotMode
        {
            get
            {
                return m_URRobotMode;
            }
            set
            {
                m_URRobotMode = value;
            }
        }

        private URControlMode? m_ControlMode;
        public URControlMode? CurrentControlMode
        {
            get { return m_ControlMode; }
            // ControlModeChanged is raised only when the value differs, including changes to or
            // from null; assigning the same mode again raises nothing.
            set
            {
                bool isChanged = m_ControlMode != value;
                m_ControlMode = value;

                if (isChanged)
                {
                    ControlModeChanged?.Invoke(this, value);
                }
            }
        }

        private URSafetyMode? m_URSafetyMode;
        public URSafetyMode? CurrentURSafetyMode
        {
            get
            {
                return m_URSafetyMode;
            }
            set
            {
                // Every assignment, changed or not, also rewrites the generic safety mode in
                // TempStatus, so clearing this to null clears that too.
                m_URSafetyMode = value;
                TempStatus.SafetyMode = ConvertURSafetyModeToSafetyMode(m_URSafetyMode);
            }
        }

        private bool[] m_GeneralPurposeDigitalOutput;
        public bool[] GeneralPurposeDigitalOutput
        {
            get { return m_GeneralPurposeDigitalOutput; }
            set
            {
                // Compares element by element over the incoming array's length, then copies it
                // into the existing eight-element buffer, so the value must be non-null with at
                // most eight entries; the event receives that internal buffer, not the caller's
                // array.
                bool isChanged = false;
                for (int i = 0; i < value.Length; i++)
                {
                    if (value[i] != m_GeneralPurposeDigitalOutput[i])
                    {
                        isChanged = true;
                        break;
                    }
                }
                value.CopyTo(m_GeneralPurposeDigitalOutput, 0);

                if (isChanged)
                {
                    GeneralPurposeDigitalOutputChanged?.Invoke(this, m_GeneralPurposeDigitalOutput);
                }
            }
        }

        /// <summary>
        /// Latest tool and joint vectors; each handler replaces its own array and pairs it with the
        /// other's last value, so before the first joint packet the joint half is all zeros.
        /// </summary>
        private double[] LastJointCoordinates;
        private double[] LastToolCoordinates;

        private string m_DashboardMessage;
        public string DashboardMessage
        {
            get { return m_DashboardMessage; }
        }

        /// <summary>
        /// Null means not yet known; only an explicit false locks the robot mode, and a UR-level
        /// CONNECTED status resets it to null before a new check.
        /// </summary>
        public bool? IsInRemoteControlMode
        {
            get;
            set;
        } = null;

        public event EventHandler<URControlMode?> ControlModeChanged = delegate { };
        public event EventHandler<bool[]> GeneralPurposeDigitalOutputChanged = delegate { };

        /// <summary>
        /// Serialises protocol decoding, storing dashboard replies and the LOCKED mode update,
        /// which are driven by separate event sources and tasks.
        /// </summary>
        private object _updateLock = new object();

        public URRobotStatusUpdater()
        {
            m_URSafetyMode = null;
            m_URRobotMode = null;
            m_ControlMode = null;
            m_IsProgramRunning = null;

            // Eight general-purpose outputs; the setter copies into this array instead of
            // replacing it, so its length stays eight.
            m_GeneralPurposeDigitalOutput = new bool[8];

            LastJointCoordinates = new double[6];
            LastToolCoordinates = new double[6];

            m_DashboardMessage = null;

            NewCartesianPacketArrived = new AutoResetEvent(false);
            NewJointPacketArrived = new AutoResetEvent(false);
            NewDigitalOutputPacketArrived = new AutoResetEvent(false);
            NewDashboardMessageArrived = new AutoResetEvent(false);
        }

        /// <summary>
        /// Derives the generic robot mode in priority order: an explicit local mode gives LOCKED
        /// even while a program runs, then a running or paused program gives PLAYING, then a
        /// missing UR robot or safety mode gives null. Otherwise the UR robot mode is mapped, and
        /// RUNNING counts as READY only with normal or reduced safety; for example RUNNING with a
        /// protective stop yields NOT_READY.
        /// </summary>
        protected void UpdateRobotModeValue()
        {
            if (IsInRemoteControlMode == false)
            {
                TempStatus.RobotMode = RobotMode.LOCKED;
            }
            else if (IsProgramRunning == true || IsProgramPaused == true)
            {
                TempStatus.RobotMode = RobotMode.PLAYING;
            }
            else if (CurrentURRobotMode == null || CurrentURSafetyMode == null)
            {
                TempStatus.RobotMode = null;
            }
            else
            {
                switch (CurrentURRobotMode)
                {
                    case URRobotMode.ROBOT_MODE_NO_CONTROLLER:
                    case URRobotMode.ROBOT_MODE_DISCONNECTED:
                    case URRobotMode.ROBOT_MODE_BOOTING:
                    case URRobotMode.ROBOT_MODE_POWER_OFF:
                    case URRobotMode.ROBOT_MODE_POWER_ON:
                    case URRobotMode.ROBOT_MODE_BACKDRIVE:
                    case URRobotMode.ROBOT_MODE_UPDATING_FIRMWARE:
                        TempStatus.RobotMode = RobotMode.ERROR;
                        break;

                    case URRobotMode.ROBOT_MODE_CONFIRM_SAFETY:
                    case URRobotMode.ROBOT_MODE_IDLE:
                        TempStatus.RobotMode = RobotMode.NOT_READY;
                        break;

                    case URRobotMode.ROBOT_MODE_RUNNING:
                        switch (CurrentURSafetyMode)
                        {
                            case URSafetyMode.SAFETY_MODE_NORMAL:
                            case URSafetyMode.SAFETY_MODE_REDUCED:
                                TempStatus.RobotMode = RobotMode.READY;
                                break;

                            default:
                                TempStatus.RobotMode = RobotMode.NOT_READY;
                                break;
                        }
                        break;

                    // Any UR robot mode not listed above, including undefined numbers, counts as
                    // an error.
                    default:
                        TempStatus.RobotMode = RobotMode.ERROR;
                        break;
                }
            }
        }

        public override void SubscribeConnectionEventHandlers(IURRobotConnection connection)
        {
            // Base handlers are attached first here and detached last in the unsubscribe method,
            // so the two mirror each other.
            base.SubscribeConnectionEventHandlers(connection);
            connection.NewDashboardMessageReceived += OnNewDashboardMessage;
            connection.NewProtocolMessageReceived += OnNewProtocolMessage;
            connection.NewRTDEDataReceived += OnNewRTDEDataReceived;
            connection.URConnectionStatusChanged += OnURConnectionStatusChanged;
        }

        public override void UnsubscribeConnectionEventHandlers(IURRobotConnection connection)
        {
            connection.NewDashboardMessageReceived -= OnNewDashboardMessage;
            connection.NewProtocolMessageReceived -= OnNewProtocolMessage;
            connection.NewRTDEDataReceived -= OnNewRTDEDataReceived;
            connection.URConnectionStatusChanged -= OnURConnectionStatusChanged;
            base.UnsubscribeConnectionEventHandlers(connection);
        }

        protected override void OnConnectionStatusChanged(object sender, ConnectionStatus e)
        {
            // On any status other than CONNECTED the UR modes are cleared and the outputs reset to
            // all false, which raises GeneralPurposeDigitalOutputChanged if any output was on; all
            // of this happens before the base class handles the change.
            if (e != ConnectionStatus.CONNECTED)
            {
                CurrentURSafetyMode = null;
                CurrentURRobotMode = null;
                CurrentControlMode = null;
                GeneralPurposeDigitalOutput = new bool[8];
            }
            base.OnConnectionStatusChanged(sender, e);
        }

        protected void OnNewDashboardMessage(object sender, string message)
        {
            lock (_updateLock)
            {
                // The reply is stored before the event is set, under the same lock, so a waiter
                // woken by the event reads this message or a newer one.
                m_DashboardMessage = message;
                Logger.AddEntry(LoggingLevelInfo.Debug, "[UR] Dashboard: " + message);

                NewDashboardMessageArrived.Set();
            }
        }

        protected void OnNewProtocolMessage(object sender, byte[] message)
        {
            lock (_updateLock)
            {
                // False means a null message or an exception while decoding, such as a truncated
                // buffer or an undefined safety mode; this warning is then the only trace.
                if (!DecodeMessage(message))
                {
                    Logger.AddEntry(LoggingLevelInfo.Warn, "[UR] Robot protocol message was not recognised.");
                }
            }
        }

        protected void OnNewRTDEDataReceived(object sender, Tuple<string, object> data)
        {
            // Runs without the update lock; each name/value pair becomes robot data, and a null
            // value makes the URRobotData constructor throw.
            TriggerRobotDataUpdate(new URRobotData(data.Item1, data.Item2));
        }

        private void OnURConnectionStatusChanged(object sender, URConnectionStatus e)
        {
            var conn = (sender as IURRobotConnection);
            // Only the UR-level CONNECTED status starts a check; the returned task is not awaited,
            // so the handler returns at once and the check continues in the background.
            if (e == URConnectionStatus.CONNECTED)
            {
                IsInRemoteControlMode = null;
                RunRemoteControlModeCheck(conn);
            }
        }


        #region URController protocol implementation

        /// <summary>
        /// Decodes bytes received from the UR robot to a readable value.
        /// Implements the binary protocol of UR robots.
        /// </summary>
        private bool DecodeMessage(byte[] message)
        {
            if (message == null)
            {
                return false;
            }

            try
            {
                // Collects one bit per recognised subpackage type, shifted by the type number, so
                // the events below can tell which subpackages were present.
                int subpackageTypesBitFlags = 0;
                // Header is a 4-byte big-endian length followed by a 1-byte type; a buffer shorter
                // than five bytes throws here and the catch returns false.
                int messageLength = ExtractRobotDataInt(message, 0, 4);
                int messageType = ExtractRobotDataInt(message, 4, 1);

                // Other message types count as handled, so no warning is logged, but no status
                // update is triggered for them.
                if (ROBOT_MESSAGE != messageType && ROBOT_STATE != messageType)
                {
                    return true;
                }

                // Parse message after the indication of the package length and the type
                message = GetPartOfArray(message, 5, message.Length - 5);

                // Handle message depending on the type
                if (ROBOT_MESSAGE == messageType)
                {
                    HandleRobotMessage(message);
                }
                else
                {
                    HandleRobotStateMessage(message, ref subpackageTypesBitFlags);
                }

                // Each decoded robot or state message is followed by a fresh mode derivation and
                // status update, even if no subpackage changed anything.
                UpdateRobotModeValue();
                TriggerStatusUpdate();

                // Example: a state message holding subpackage types 1 and 4 gives flags 0b10010
                // (18), which sets both events.
                if ((subpackageTypesBitFlags & (1 << POSE_DATA)) > 0)
                {
                    NewCartesianPacketArrived.Set();
                }
                if ((subpackageTypesBitFlags & (1 << JOINT_STATE_DATA)) > 0)
                {
                    NewJointPacketArrived.Set();
                }

                return true;
            }
            catch
            {
                // An exception thrown midway by a handler ends decoding; fields already written by
                // earlier subpackages keep their new values, but no mode derivation or status
                // update follows.
                return false;
            }
        }

        /// <summary>
        /// Converts received URSafetyMode to generic SafetyMode
        /// </summary>
        /// <param name="urSafetyMode">SafetyMode from UR robot</param>
        /// <returns>Converted SafetyMode (null if no URSafetyMode is known)</returns>
        public static SafetyMode? ConvertURSafetyModeToSafetyMode(URSafetyMode? urSafetyMode)
        {
            if (urSafetyMode == null)
            {
                return null;
            }

            switch (urSafetyMode)
            {
                case URSafetyMode.SAFETY_MODE_NORMAL:
                    return SafetyMode.NORMAL;
                case URSafetyMode.SAFETY_MODE_REDUCED:
                    return SafetyMode.REDUCED;
                case URSafetyMode.SAFETY_MODE_PROTECTIVE_STOP:
                    return SafetyMode.PROTECTIVE_STOP;
                case URSafetyMode.SAFETY_MODE_RECOVERY:
                    return SafetyMode.RECOVERY;
                case URSafetyMode.SAFETY_MODE_SAFEGUARD_STOP:
                    return SafetyMode.SAFEGUARD_STOP;
                case URSafetyMode.SAFETY_MODE_SYSTEM_EMERGENCY_STOP:
                    return SafetyMode.SYSTEM_EMERGENCY_STOP;
                case URSafetyMode.SAFETY_MODE_ROBOT_EMERGENCY_STOP:
                    return SafetyMode.ROBOT_EMERGENCY_STOP;
                case URSafetyMode.SAFETY_MODE_VIOLATION:
                    return SafetyMode.VIOLATION;
                case URSafetyMode.SAFETY_MODE_FAULT:
                    return SafetyMode.FAULT;
                // Numeric values outside the enum fall to default and map to INVALID, together
                // with the two modes listed explicitly.
                default:
                case URSafetyMode.SAFETY_MODE_UNDEFINDE_SAFETY_MODE:
                case URSafetyMode.SAFETY_MODE_VALIDATE_JOINT_ID:
                    return SafetyMode.INVALID;
            }
        }

        /// <summary>
        /// Extracts data of a specific length from a byte array.
        /// </summary>
        public static int ExtractRobotDataInt(byte[] package, int index, int length)
        {
            // Reads big-endian unsigned bytes; for example 00 00 01 2C at length 4 gives 300. One-
            // and two-byte reads are never negative, while a four-byte value with the top bit set
            // comes out negative.
            if (1 == length)
            {
                return package[index];
            }
            if (2 == length)
            {
                return (package[index] << 8) | package[index + 1];
            }
            if (4 == length)
            {
                return (package[index]         << 24) |
                       (package[index + 1] << 16) |
                       (package[index + 2] << 8)  |
                       (package[index + 3]);
            }

            // Any other length throws, which DecodeMessage turns into a false result.
            throw new Exception("Unsupported number of bytes of integer.");
        }

        /// <summary>
        /// Extracts a double of a 64bit double from a byte.
        /// </summary>
        public static double ExtractRobotDataDouble(byte[] package, int index)
        {
            // Copies eight bytes and reverses them so the big-endian wire order matches what
            // BitConverter expects on a little-endian machine; an index too close to the end makes
            // BlockCopy throw.
            byte[] longBytes = new byte[8];
            Buffer.BlockCopy(package, index, longBytes, 0, 8);
            longBytes = longBytes.Reverse().ToArray();

            return BitConverter.ToDouble(longBytes, 0);
        }

        /// <summary>
        /// Extracts data of a specific length from a byte array.
        /// </summary>
        public static bool ExtractRobotDataBool(byte[] package, int index)
        {
            // Only a byte equal to 1 is true; 0 and every other value read as false.
            return ExtractRobotDataInt(package, index, 1) == 1;
        }

        private void HandleRobotStateMessage(byte[] message, ref int subpackageTypesBitFlags)
        {
            // Walks consecutive subpackages, each starting with its own 4-byte length, which
            // counts its 5-byte header, and a 1-byte type; types defined in the enum go to their
            // handlers.
            while (message != null && message.Length != 0)
            {
                int subpackageLength = ExtractRobotDataInt(message, 0, 4);
                int subpackageType = ExtractRobotDataInt(message, 4, 1);

                // Undefined types are skipped, but the walk still advances by their declared
                // length.
                if (Enum.IsDefined(typeof(URRobotStateMessagePackageType), subpackageType))
                {
                    URRobotStateMessagePackageType type = (URRobotStateMessagePackageType)subpackageType;

                    // Extract part of the packet for the current subpackage only
                    var subpackage = GetPartOfArray(message, 0, subpackageLength);

                    // Handlers receive the subpackage with its header, so their payload offsets
                    // start at 5.
                    switch (type)
                    {
                        case URRobotStateMessagePackageType.CartesianInfo:
                            HandleCartesianInfoData(subpackage);
                            break;

                        case URRobotStateMessagePackageType.ConfigurationData:
                            HandleConfigurationData(subpackage);
                            break;

                        case URRobotStateMessagePackageType.JointData:
                            HandleJointModeData(subpackage);
                            break;

                        case URRobotStateMessagePackageType.MasterboardData:
                            HandleMasterboardData(subpackage);
                            break;

                        case URRobotStateMessagePackageType.RobotModeData:
                            HandleRobotModeData(subpackage);
                            break;

                        case URRobotStateMessagePackageType.ForceModeData:
                        case URRobotStateMessagePackageType.AdditionalInfo:
                        case URRobotStateMessagePackageType.CalibrationData:
                            // Not handled
                            break;
                    }

                    // The bit is set for every defined type, including those with no handler.
                    subpackageTypesBitFlags |= (1 << (int)type);
                }

                // A length of zero or less, or one reaching or passing the end of the buffer, ends
                // the walk.
                if (subpackageLength <= 0 || subpackageLength >= message.Length)
                {
                    // No more packages
                    message = null;
                }
                else
                {
                    // Example: a 30-byte remainder whose first length is 12 leaves 18 bytes for
                    // the next round; for a defined type, a declared length longer than the
                    // remainder makes the subpackage copy throw, which aborts decoding.
                    message = GetPartOfArray(message, subpackageLength, message.Length - subpackageLength);
                }
            }
        }

        private void HandleRobotMessage(byte[] message)
        {
            // If the byte at 9 marks version information, the byte at 10 gives how many bytes to
            // skip before major and minor; for example a value of 7 puts major at 18 and minor at
            // 19.
            if (ExtractRobotDataInt(message, 9, 1) == ROBOT_MESSAGE_VERSION_INFORMATION)
            {
                var robotMessageType = ExtractRobotDataInt(message, 10, 1);

                int majorVersion = ExtractRobotDataInt(message, 11 + robotMessageType, 1);
                int minorVersion = ExtractRobotDataInt(message, 12 + robotMessageType, 1);

                // Build and revision are zero, so comparisons against CB3 and 5.6 depend only on
                // major and minor; once set, the masterboard and robot-mode handlers start
                // working.
                TempStatus.ControllerVersion = new Version(majorVersion, minorVersion, 0, 0);
            }
        }

        private void HandleCartesianInfoData(byte[] message)
        {
            int packageLength = ExtractRobotDataInt(message, 0, 4);
            int packageType   = ExtractRobotDataInt(message, 4, 1);

            if (URRobotStateMessagePackageType.CartesianInfo != (URRobotStateMessagePackageType)packageType)
            {
                return;
            }

            // Tool Vector
            double[] toolVector = new double[6];
            // Six tool-pose doubles, eight bytes apart from offset 5, stored in order X, Y, Z, Rx,
            // Ry, Rz.
            double actualTcpX  = ExtractRobotDataDouble(message, 5);
            double actualTcpY  = ExtractRobotDataDouble(message, 13);
            double actualTcpZ  = ExtractRobotDataDouble(message, 21);
            double actualTcpRx = ExtractRobotDataDouble(message, 29);
            double actualTcpRy = ExtractRobotDataDouble(message, 37);
            double actualTcpRz = ExtractRobotDataDouble(message, 45);

            toolVector[0] = actualTcpX;
            toolVector[1] = actualTcpY;
            toolVector[2] = actualTcpZ;
            toolVector[3] = actualTcpRx;
            toolVector[4] = actualTcpRy;
            toolVector[5] = actualTcpRz;

            LastToolCoordinates = toolVector;

            // Published with the last joint vector, which stays all zeros until a joint subpackage
            // has arrived.
            var posInfo = new PositionInfo(LastToolCoordinates, LastJointCoordinates, PositionInfo.Comparison.TOOL_FIRST);
            TempStatus.PositionInfo = posInfo;
        }

        private void HandleJointModeData(byte[] message)
        {
            int packageLength = ExtractRobotDataInt(message, 0, 4);
            int packageType = ExtractRobotDataInt(message, 4, 1);

            if (URRobotStateMessagePackageType.JointData != (URRobotStateMessagePackageType)packageType)
            {
                return;
            }

            var jointsData = new System.Collections.Generic.List<JointData>();

            // Preserve any existing limits (do not recreate the list)
            if (TempStatus.JointsData != null && TempStatus.JointsData.Count == NUMBER_OF_JOINTS)
            {
                // Entries are cloned into a new list when exactly six exist, so limits written by
                // the configuration handler carry over; any other count starts from six entries
                // with all fields null.
                foreach (var data in TempStatus.JointsData)
                {
                    jointsData.Add(data.Clone() as JointData);
                }
            }
            else
            {
                for (int j = 0; j < NUMBER_OF_JOINTS; j++)
                {
                    jointsData.Add(new JointData(null, null, null, null, null, null));
                }
            }

            // Next, parse data
            int j_index = 5;
            double[] jointVector = new double[6];
            for (int j = 0; j < NUMBER_OF_JOINTS; j++)
            {
                // Each joint occupies a 41-byte record from offset 5: actual position at +0,
                // target at +8, actual speed at +16 and a mode byte at +40; for example joint 2
                // starts at 5 + 2 × 41 = 87. Only actual position and speed are stored.
                double positionActual = ExtractRobotDataDouble(message, j_index);
                double positionTarget = ExtractRobotDataDouble(message, j_index + 8);
                double speedActual = ExtractRobotDataDouble(message, j_index + 16);
                int mode = ExtractRobotDataInt(message, j_index + 40, 1);

                jointVector[j] = positionActual;

                j_index += 41;

                jointsData[j].Position = positionActual;
                jointsData[j].Speed = speedActual;
            }

            LastJointCoordinates = jointVector;

            var posInfo = new PositionInfo(LastToolCoordinates, LastJointCoordinates, PositionInfo.Comparison.TOOL_FIRST);
            TempStatus.PositionInfo = posInfo;

            // The published joint list is replaced as a whole by the new list, not edited in
            // place.
            TempStatus.JointsData = jointsData;
        }

        private void HandleMasterboardData(byte[] message)
        {
            int packageLength = ExtractRobotDataInt(message, 0, 4);
            int packageType = ExtractRobotDataInt(message, 4, 1);

            // Ignored until a controller version is known, because both the output offset and the
            // source of the safety mode depend on it.
            if (URRobotStateMessagePackageType.MasterboardData != (URRobotStateMessagePackageType)packageType)
            {
                return;
            }
            else if (TempStatus.ControllerVersion == null)
            {
                return;
            }

            int safetyModeNumber;

            bool[] digitalOutput = new bool[8];
            // Below 3.0 the outputs are a 2-byte field at offset 7, and the safety mode comes from
            // the stop flags of the last robot-mode subpackage, so it reflects the current message
            // only if that subpackage came earlier in it.
            if (CB3 > TempStatus.ControllerVersion)
            {
                int outputs = ExtractRobotDataInt(message, 7, 2);

                for (int i = 0; i < 8; i++)
                {
                    // Bit i maps to output i; for example outputs 5 (binary 101) turns on outputs
                    // 0 and 2.
                    digitalOutput[i] = ((outputs & ((int)Math.Pow(2, i))) != 0);
                }
                safetyModeNumber = (int)(CreateSafetyModeOldController(m_IsEmergencyStopEnabled, m_IsProtectiveStopEnabled));
            }
            else
            {
                // Newer controllers carry a 4-byte output field at offset 9 and the safety mode
                // byte at offset 65.
                int outputs = ExtractRobotDataInt(message, 9, 4);
                for (int i = 0; i < 8; i++)
                {
                    digitalOutput[i] = ((outputs & ((int)Math.Pow(2, i))) != 0);
                }

                safetyModeNumber = ExtractRobotDataInt(message, 65, 1);
                // An undefined safety byte throws before outputs or safety mode are stored, so the
                // whole message is reported as unrecognised.
                if (!Enum.IsDefined(typeof(URSafetyMode), safetyModeNumber))
                {
                    throw new Exception("Unknown value");
                }
            }

            // Outputs are stored before the safety mode; this assignment raises the output change
            // event when any bit differs.
            GeneralPurposeDigitalOutput = digitalOutput;

            try
            {
                CurrentURSafetyMode = (URSafetyMode)safetyModeNumber;
            }
            catch
            {
                CurrentURSafetyMode = URSafetyMode.SAFETY_MODE_UNDEFINDE_SAFETY_MODE;
            }

            NewDigitalOutputPacketArrived.Set();
        }

        private URSafetyMode CreateSafetyModeOldController(bool emergencyStopped, bool protectiveStopped)
        {
            // An emergency stop takes precedence over a protective stop; with neither set the mode
            // is normal.
            if (emergencyStopped)
            {
                return URSafetyMode.SAFETY_MODE_SYSTEM_EMERGENCY_STOP;
            }

            if (protectiveStopped)
            {
                return URSafetyMode.SAFETY_MODE_PROTECTIVE_STOP;
            }

            return URSafetyMode.SAFETY_MODE_NORMAL;
        }

        private void HandleRobotModeData(byte[] message)
        {
            int packageLength = ExtractRobotDataInt(message, 0, 4);
            int packageType = ExtractRobotDataInt(message, 4, 1);

            if (URRobotStateMessagePackageType.RobotModeData != (URRobotStateMessagePackageType)packageType)
            {
                return;
            }
            else if (TempStatus.ControllerVersion == null)
            {
                return;
            }

            // One-byte flags at offsets 13 to 19 and the robot mode byte at 20; only the stop and
            // program flags from 16 to 19 are kept.
            bool realtimoeMode = ExtractRobotDataBool(message, 13);
            bool robotMode     = ExtractRobotDataBool(message, 14);
            bool controlMode   = ExtractRobotDataBool(message, 15);

            bool isEmergencyStopEnabled = ExtractRobotDataBool(message, 16);
            bool isProtectiveStopEnabled = ExtractRobotDataBool(message, 17);

            bool isProgramRunning = ExtractRobotDataBool(message, 18);
            bool isProgramPaused  = ExtractRobotDataBool(message, 19);

            int robotModeNumber = ExtractRobotDataInt(message, 20, 1);

            int controlModeNumber;
            double speedFraction;

            // Below 3.0 the old mode numbers are remapped onto URRobotMode (4, 5 and 6 all become
            // CONFIRM_SAFETY, for example), unlisted numbers pass through unchanged, the control
            // mode is fixed to position control and the speed fraction starts at offset 21.
            if (CB3 > TempStatus.ControllerVersion)
            {
                switch (robotModeNumber)
                {
                    case -1:
                        robotModeNumber = (int)URRobotMode.ROBOT_MODE_POWER_OFF;
                        break;
                    case 0:
                        robotModeNumber = (int)URRobotMode.ROBOT_MODE_RUNNING;
                        break;
                    case 1:
                        robotModeNumber = (int)URRobotMode.ROBOT_MODE_IDLE;
                        break;
                    case 2:
                        robotModeNumber = (int)URRobotMode.ROBOT_MODE_RUNNING;
                        break;
                    case 3:
                        robotModeNumber = (int)URRobotMode.ROBOT_MODE_BOOTING;
                        break;
                    case 4:
                        robotModeNumber = (int)URRobotMode.ROBOT_MODE_CONFIRM_SAFETY;
                        break;
                    case 5:
                        robotModeNumber = (int)URRobotMode.ROBOT_MODE_CONFIRM_SAFETY;
                        break;
                    case 6:
                        robotModeNumber = (int)URRobotMode.ROBOT_MODE_CONFIRM_SAFETY;
                        break;
                    case 7:
                        robotModeNumber = (int)URRobotMode.ROBOT_MODE_POWER_OFF;
                        break;
                    case 8:
                        robotModeNumber = (int)URRobotMode.ROBOT_MODE_DISCONNECTED;
                        break;
                    case 9:
                        robotModeNumber = (int)URRobotMode.ROBOT_MODE_POWER_OFF;
                        break;
                }

                controlModeNumber = (int)URControlMode.POSITION_CONTROL;

                speedFraction = ExtractRobotDataDouble(message, 21);
            }
            else
            {
                // Newer controllers carry a control mode byte at 21, which moves the speed
                // fraction to 22.
                controlModeNumber = ExtractRobotDataInt(message, 21, 1);
                speedFraction = ExtractRobotDataDouble(message, 22);
            }

            // An undefined robot or control mode logs a warning and returns before anything is
            // stored, so the flags, modes and speed keep their previous values.
            if (!Enum.IsDefined(typeof(URRobotMode), robotModeNumber))
            {
                Logger.AddEntry(LoggingLevelInfo.Warn, "Unknown Value");
                return;
            }

            URRobotMode robotMode2 = URRobotMode.ROBOT_MODE_UNDEFINED;
            try
            {
                robotMode2 = (URRobotMode)robotModeNumber;
            }
            catch { }

            if (!Enum.IsDefined(typeof(URControlMode), controlModeNumber))
            {
                Logger.AddEntry(LoggingLevelInfo.Warn, "Unknown Value");
                return;
            }

            var controlMode2 = (URControlMode)controlModeNumber;

            // Stop and program flags are stored before the modes, so ControlModeChanged handlers
            // already see the new program flags.
            m_IsEmergencyStopEnabled = isEmergencyStopEnabled;
            m_IsProtectiveStopEnabled = isProtectiveStopEnabled;
            IsProgramRunning = isProgramRunning;
            IsProgramPaused = isProgramPaused;

            CurrentURRobotMode = robotMode2;
            CurrentControlMode = controlMode2;

            // The fraction is scaled to a percentage and rounded; for example 0.333 becomes 33 and
            // 1.0 becomes 100.
            TempStatus.RelativeSpeed = (int)Math.Round(speedFraction * 100);
        }

        private void HandleConfigurationData(byte[] message)
        {
            // Joint limits are read as six min/max position pairs of doubles from offset 5, then
            // six max speed/acceleration pairs 96 bytes later; for example joint 1 reads min at
            // 21, max at 29, speed at 117 and acceleration at 125.
            int packageLength = ExtractRobotDataInt(message, 0, 4);
            int packageType = ExtractRobotDataInt(message, 4, 1);

            if (URRobotStateMessagePackageType.ConfigurationData != (URRobotStateMessagePackageType)packageType)
            {
                return;
            }

            // Preserve any existing limits (do not recreate the list)
            System.Collections.Generic.List<JointData> jointdata = new System.Collections.Generic.List<JointData>();
            // The same cloning rule as in the joint handler keeps the positions and speeds it
            // wrote.
            if (TempStatus.JointsData != null && TempStatus.JointsData.Count == NUMBER_OF_JOINTS)
            {
                foreach (var data in TempStatus.JointsData)
                {
                    jointdata.Add(data.Clone() as JointData);
                }
            }
            else
            {
                for (int j = 0; j < NUMBER_OF_JOINTS; j++)
                {
                    jointdata.Add(new JointData(null, null, null, null, null, null));
                }
            }

            int j_index = 5;
            for (int j = 0; j < NUMBER_OF_JOINTS; j++)
            {
                double minPosition = ExtractRobotDataDouble(message, j_index + 16 * j);
                double maxPosition = ExtractRobotDataDouble(message, j_index + 16 * j + 8);

                double maxSpeed = ExtractRobotDataDouble(message, j_index + 96 + 16 * j);
                double maxAcceleration = ExtractRobotDataDouble(message, j_index + 96 + 16 * j + 8);

                jointdata[j].MinLimit = minPosition;
                jointdata[j].MaxLimit = maxPosition;
                jointdata[j].MaxSpeed = maxSpeed;
                jointdata[j].MaxAcceleration = maxAcceleration;
            }

            TempStatus.JointsData = jointdata;
        }

        T[] GetPartOfArray<T>(T[] arr, int index, int length)
        {
            // Buffer.BlockCopy counts bytes, which equal element indexes only for byte arrays, the
            // only kind passed here; a range past the end of the source throws ArgumentException.
            T[] result = new T[length];
            Buffer.BlockCopy(arr, index, result, 0, length);

            return result;
        }

        #endregion


        private async Task RunRemoteControlModeCheck(IURRobotConnection urConnection)
        {
            // Returns at once if the UR connection is no longer CONNECTED, which also ends any
            // polling loop started by FinishRemoteControlModeCheck.
            if(urConnection.URConnectionStatus != URConnectionStatus.CONNECTED)
            {
                return;
            }
            // The one-second delay comes before the request, so each polling round takes at least
            // that long.
            await Task.Delay(1000);
            var result = await RequestRemoteControlMode(urConnection);
            await FinishRemoteControlModeCheck(urConnection, result);
        }

        private async Task<bool?> RequestRemoteControlMode(IURRobotConnection urConnection)
        {
            // Blocking steps run on a thread-pool task. The result is null when disconnected, on a
            // 2-second reply timeout, on a reply other than a trimmed, case-insensitive true or
            // false, or on an exception, which is logged.
            var status = await Task.Run(() => 
            {
                bool? result;
                try
                {
                    if (urConnection.URConnectionStatus != URConnectionStatus.CONNECTED)
                    {
                        result = null;
                        return result;
                    }

                    // the mode is checked via DS protocol - for controller versions equal or greater than 5.6

                    int numberOfAttempts = 2;
                    // Waits at most two more seconds for a controller version in the base Status,
                    // not in TempStatus.
                    for (; base.Status.ControllerVersion == null && numberOfAttempts > 0; numberOfAttempts--)
                    {
                        Thread.Sleep(1000);
                    }
                    // Only controllers at 5.6 or later are asked; older ones, and a version still
                    // null after the wait, for which this comparison is false, are treated as
                    // being in remote mode.
                    if (base.Status.ControllerVersion >= new Version(5, 6, 0, 0))
                    {
                        // Clearing the event before sending means the wait ends only on a
                        // dashboard message stored after this point, though any such message ends
                        // it, not just the reply.
                        NewDashboardMessageArrived.Reset();

                        string cmd = URCommandTranslator.IsInRemoteControl;
                        urConnection.SendMessageToDashboard(cmd);

                        if (!NewDashboardMessageArrived.WaitOne(2000))
                        {
                            result = null;
                            return result;
                        }

                        string message = DashboardMessage;
                        message = message?.Trim();
                        if (0 == String.Compare(message, "true", StringComparison.OrdinalIgnoreCase))
                        {
                            result = true;
                        }
                        else if (0 == String.Compare(message, "false", StringComparison.OrdinalIgnoreCase))
                        {
                            result = false;
                        }
                        else
                        {
                            result = null;
                        }
                    }
                    else
                    {
                        result = true;
                    }

                    return result;
                }
                catch (Exception ex)
                {
                    Logger.AddEntry(LoggingLevelInfo.Warn, "[UR] Could not check if robot is in remote mode: " + ex.Message);
                    result = null;
                }
                return result;
            });

            return status;
        }

        private async Task FinishRemoteControlModeCheck(IURRobotConnection urConnection, bool? resultValue)
        {
            // If the robot was known to be local and now answers remote, it reconnects instead of
            // storing the value; OnURConnectionStatusChanged resets the value to null when
            // CONNECTED is reported again.
            if(IsInRemoteControlMode == false)
            {
                if (resultValue == true)
                {
                    // Robot has been switched to local, cannot be switched back from remote control
                    // -> close update connection since dashboard port is no longer available in local mode
                    Logger.AddEntry(LoggingLevelInfo.Information, "[UR] Robot has been switched from the local to remote mode, reconnection is required.");

                    // Running within the context of the update thread resulted in a crash
                    // (because Disconnect and hence thread.Join is called)
                    await Task.Run(async () => 
                    {
                        urConnection.Disconnect();
                        await Task.Delay(500);
                        urConnection.Connect();
                    });

                    return;
                }
            }

            // Any other answer is stored, including null, which ends the polling.
            IsInRemoteControlMode = resultValue;

            // While local, the mode is recomputed to LOCKED under the decoding lock and the check
            // repeats, polling until the answer changes or the connection drops.
            if (IsInRemoteControlMode == false)
            {
                lock (_updateLock)
                {
                    try
                    {
                        UpdateRobotModeValue();
                        TriggerStatusUpdate();
                    }
                    catch (Exception ex)
                    {
                        Logger.AddEntry(LoggingLevelInfo.Warn, "[UR] Error while setting robot mode to LOCKED: " + ex.Message);
                    }
                }
                await RunRemoteControlModeCheck(urConnection);
            }
        }
    }
}
