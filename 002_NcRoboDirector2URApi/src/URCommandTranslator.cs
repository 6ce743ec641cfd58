/*
 * Builds URScript program text and dashboard command lines for the UR robot. Most script builders
 * wrap their calls in a def inkognito(): … end block, with four-space indented lines and a
 * trailing newline. Numbers are formatted with the invariant culture, so decimals are written with
 * a point whatever the machine's culture. Private helpers produce single calls (moves, digital
 * output writes, inverse kinematics, safety-limit checks, sync), and the public builders join
 * them. The controller version decides between set_digital_out and set_standard_digital_out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

using NcRoboDirector2.Core;

namespace NcRoboDirector2.URApi
{
    public static class URCommandTranslator
    {
        /// <summary>
        /// URScript function names and boolean literals that the call builders insert into the
        /// generated text.
        /// </summary>
        private static class URScript
        {
            //Function strings
            public const string def = "def";
            public const string sec = "sec";
            public const string end = "end";
            public const string speedj = "speedj";
            public const string speedl = "speedl";
            public const string movej = "movej";
            public const string movel = "movel";
            public const string stopj = "stopj";
            public const string sync = "sync";
            public const string sleep = "sleep";
            public const string set_digital_out = "set_digital_out";
            public const string set_standard_digital_out = "set_standard_digital_out";
            public const string set_configurable_digital_out = "set_configurable_digital_out";
            public const string is_within_safety_limits = "is_within_safety_limits";
            public const string get_inverse_kin = "get_inverse_kin";
            public const string socket_open = "socket_open";
            public const string socket_close = "socket_close";
            public const string socket_send_line = "socket_send_line";
            public const string True = "True";
            public const string False = "False";
        }
        
        /// <summary>
        /// Text commands for the dashboard channel, each ending in a newline; ClosePopup is sent
        /// this way by URIsPositionReachableCommand.
        /// </summary>
        public static readonly string ClosePopup = "close popup\n";
        public static readonly string CloseSafetyPopup = "close safety popup\n";
        public static readonly string PowerOn = "power on\n";
        public static readonly string BrakeRelease = "brake release\n";
        public static readonly string IsInRemoteControl = "is in remote control\n";

        /// <summary>
        /// User-role commands used by GetCommand for MasterLockTeachPanel: locked for True, none
        /// for False.
        /// </summary>
        public static readonly string LockTeachPanel = "setUserRole locked\n";
        public static readonly string UnlockTeachPanel = "setUserRole none\n";

        /// <summary>
        /// Builds a speedl call that drives one tool axis at 0.05 with acceleration 1, and returns
        /// null for any ToolMovement value without a case. Example: TranslateY, Negative,
        /// relativeSpeed 40 gives speedl([0, -0.05, 0, 0, 0, 0], 1, 0.2), because 0.005 * 40 = 0.2.
        /// </summary>
        public static string MoveInToolCoordinates(ToolMovementInfo toolMovement, int relativeSpeed)
        {
            string dirchar = toolMovement.Direction == ToolMovementInfo.ToolDirection.Negative ? "-" : ""; //To add the minus sign
            string strMoveLinear = "0.05";
            string strMoveRot = "0.05";
            string strAccelleration = "1";
            string strSpeed = (0.005 * relativeSpeed).ToString(NumberFormatInfo.InvariantInfo);
            string strFunc = "def inkognito():\n    {0}([{1}, {2}, {3}, {4}, {5}, {6}], {7}, {8})\nend\n";

            switch (toolMovement.Tool)
            {
                case ToolMovement.TranslateX:
                    return string.Format(NumberFormatInfo.InvariantInfo, strFunc, URScript.speedl, dirchar + strMoveLinear, 0, 0, 0, 0, 0, strAccelleration, strSpeed);
                case ToolMovement.TranslateY:
                    return string.Format(NumberFormatInfo.InvariantInfo, strFunc, URScript.speedl, 0, dirchar + strMoveLinear, 0, 0, 0, 0, strAccelleration, strSpeed);
                case ToolMovement.TranslateZ:
                    return string.Format(NumberFormatInfo.InvariantInfo, strFunc, URScript.speedl, 0, 0, dirchar + strMoveLinear, 0, 0, 0, strAccelleration, strSpeed);

                case ToolMovement.RotateX:
                    return string.Format(NumberFormatInfo.InvariantInfo, strFunc, URScript.speedl, 0, 0, 0, dirchar + strMoveRot, 0, 0, strAccelleration, strSpeed);
                case ToolMovement.RotateY:
                    return string.Format(NumberFormatInfo.InvariantInfo, strFunc, URScript.speedl, 0, 0, 0, 0, dirchar + strMoveRot, 0, strAccelleration, strSpeed);
                case ToolMovement.RotateZ:
                    return string.Format(NumberFormatInfo.InvariantInfo, strFunc, URScript.speedl, 0, 0, 0, 0, 0, dirchar + strMoveRot, strAccelleration, strSpeed);
            }
            return null;
        }

        /// <summary>
        /// Same pattern using speedj for the joint chosen by JointIndex 0 to 5; any other index
        /// throws RobotTypeMismatchException instead of returning null. Example: joint 2, Positive,
        /// relativeSpeed 20 gives speedj([0, 0, 0.05, 0, 0, 0], 1, 0.1).
        /// </summary>
        public static string MoveInJointCoordinates(JointMovementInfo jointMovement, int relativeSpeed)
        {
            string dirchar = jointMovement.Direction == JointMovementInfo.JointDirection.Negative ? "-" : ""; //To add the minus sign
            string jointMove = "0.05";
            string accelleration = "1";
            string strSpeed = (0.005 * relativeSpeed).ToString(NumberFormatInfo.InvariantInfo);
            string strFunc = "def inkognito():\n    {0}([{1}, {2}, {3}, {4}, {5}, {6}], {7}, {8})\nend\n";
            switch (jointMovement.JointIndex)
            {
                case 0:
                    return string.Format(NumberFormatInfo.InvariantInfo, strFunc, URScript.speedj, dirchar + jointMove, 0, 0, 0, 0, 0, accelleration, strSpeed);
                case 1:
                    return string.Format(NumberFormatInfo.InvariantInfo, strFunc, URScript.speedj, 0, dirchar + jointMove, 0, 0, 0, 0, accelleration, strSpeed);
                case 2:
                    return string.Format(NumberFormatInfo.InvariantInfo, strFunc, URScript.speedj, 0, 0, dirchar + jointMove, 0, 0, 0, accelleration, strSpeed);
                case 3:
                    return string.Format(NumberFormatInfo.InvariantInfo, strFunc, URScript.speedj, 0, 0, 0, dirchar + jointMove, 0, 0, accelleration, strSpeed);
                case 4:
                    return string.Format(NumberFormatInfo.InvariantInfo, strFunc, URScript.speedj, 0, 0, 0, 0, dirchar + jointMove, 0, accelleration, strSpeed);
                case 5:
                    return string.Format(NumberFormatInfo.InvariantInfo, strFunc, URScript.speedj, 0, 0, 0, 0, 0, dirchar + jointMove, accelleration, strSpeed);
            }
            throw new RobotTypeMismatchException(-1, "Unsupported joint index");
        }

        /// <summary>
        /// Emits one move call per position. When sendReachedConfirmation is set, it then writes
        /// True to general purpose output 7 and calls sync(), which is the bit
        /// URAtPositionNotifyCommand waits for. Acceleration, speed and path type come from
        /// parameter and are the same for every point.
        /// </summary>
        public static string MoveOverMultiplePositions(IList<PositionInfo> positions, PathParameter parameter, bool useToolSpaceCoordinates, Version controllerVersion, bool sendReachedConfirmation)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("def inkognito():\n");

            for(int i = 0; i < positions.Count; i++)
            {
                PositionInfo pos = positions[i];
                double acceleration = parameter.Acceleration;
                double speed = parameter.Speed;
                // Blending is off at both ends of the path: with three positions only the middle
                // one gets parameter.Radius, and a single position gets 0.
                double blendRadius = i == 0 || i == positions.Count - 1 ? 0.0d : parameter.Radius;
                bool moveLinear = parameter.PathType == RoutePathType.Linear;
                bool needInverseKinematics = pos.PreferredComparison == PositionInfo.Comparison.ToolSpace;

                // A point marked JointSpace is always sent as joint coordinates. Otherwise inverse
                // kinematics is used when tool space is requested or the point itself prefers
                // ToolSpace. The joint coordinates are then passed as the second get_inverse_kin
                // argument, the configuration near which the solution is sought.
                bool ikCall = pos.PreferredComparison == PositionInfo.Comparison.JointSpace ? false : (useToolSpaceCoordinates || needInverseKinematics);

                string strPosition = ikCall ? GetInverseKinematicsCall(GetCoordinateString(pos, true), GetCoordinateString(pos, false)) 
                                                      : GetCoordinateString(pos, false);

                sb.Append("    ");
                sb.Append(MoveCall(strPosition, acceleration, speed, blendRadius, moveLinear));
                sb.Append('\n');
            }

            if (sendReachedConfirmation)
            {
                sb.Append("    ");
                // The output call depends on controllerVersion, so the bit is written with the
                // instruction that matches the controller generation.
                sb.Append(SetGeneralPurposeDigitalOutputCall(7, true, controllerVersion));
                sb.Append('\n');

                sb.Append("    ");
                sb.Append(SyncCall());
                sb.Append('\n');
            }
            
            sb.Append("end\n");

            return sb.ToString();
        }

        /// <summary>
        /// Writes one configurable output and then calls sync(). An index outside 0 to 7 yields an
        /// empty line, leaving only sync() in the body.
        /// </summary>
        public static string SetConfigurableDigitalOutput(int index, bool status)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("def inkognito():\n");

            sb.Append("    ");
            sb.Append(SetConfigurableDigitalOutputCall(index, status));
            sb.Append('\n');

            sb.Append("    ");
            sb.Append(SyncCall());
            sb.Append('\n');

            sb.Append("end\n");

            return sb.ToString();
        }
        
        /// <summary>
        /// Writes every bit in array order, then one sync(). An empty array gives a body with only
        /// sync(), and bits outside 0 to 7 become empty lines.
        /// </summary>
        public static string SetGeneralPurposeDigitalOutput(Tuple<int, bool>[] bits, Version cbVersion)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("def inkognito():\n");

            foreach(Tuple<int, bool> bit in bits)
            {
                sb.Append("    ");
                sb.Append(SetGeneralPurposeDigitalOutputCall(bit.Item1, bit.Item2, cbVersion));
                sb.Append('\n');
            }
            
            sb.Append("    ");
            sb.Append(SyncCall());
            sb.Append('\n');

            sb.Append("end\n");

            return sb.ToString();
        }

        /// <summary>
        /// Produces a script whose only effect is the value of standard output 7. From CB3 on, the
        /// bit is set to the result of is_within_safety_limits for the target. On older controllers
        /// it is set True unconditionally, so every position reads as reachable there.
        /// URIsPositionReachableCommand reads this bit back.
        /// </summary>
        public static string IsReachableToDigitalOutput(PositionInfo positionInfo, bool useToolSpace, Version cbVersion)
        {
            int index = 7; //We use standard digital output bit 7 (if controller supports it)

            StringBuilder sb = new StringBuilder();
            sb.Append("def inkognito():\n");
            sb.Append("    ");
            sb.Append("sleep(0.1)");
            sb.Append('\n');

            // The point's own preference overrides the useToolSpace argument; a point with neither
            // preference keeps the caller's value.
            if (positionInfo.PreferredComparison == PositionInfo.Comparison.JointSpace) { useToolSpace = false; }
            else if(positionInfo.PreferredComparison == PositionInfo.Comparison.ToolSpace) { useToolSpace = true; }
            
            string strPosition = useToolSpace ? GetInverseKinematicsCall(GetCoordinateString(positionInfo, true), GetCoordinateString(positionInfo, false))
                                              : GetCoordinateString(positionInfo, false);

            // In tool space the inverse kinematics result is also assigned to a local pos before
            // the check.
            if (useToolSpace)
            {
                sb.Append("    ");
                sb.Append("local pos = " + strPosition);
                sb.Append('\n');
            }

            if (URRobotStatusUpdater.CB3 <= cbVersion)
            {
                sb.Append("    ");
                // Here the status argument is a script expression, so the string overload writes
                // the comparison itself rather than a literal.
                sb.Append(SetGeneralPurposeDigitalOutputCall(index, "True == " + IsWithinSafetyLimitsCall(strPosition), cbVersion));
                sb.Append('\n');
            }
            else
            {
                sb.Append("    ");
                sb.Append(SetGeneralPurposeDigitalOutputCall(index, true, cbVersion));
                sb.Append('\n');
            }

            sb.Append("    ");
            sb.Append(SyncCall());
            sb.Append('\n');
            sb.Append("end\n");

            return sb.ToString();
        }

        /// <summary>
        /// Uses a sec block that opens a socket from inside the controller, sends a set speed line
        /// and closes the socket again. The line carries speedRelative / 100, so 75 becomes 0.75.
        /// </summary>
        public static string SetRelativeSpeed(int speedRelative)
        {
            float speed = speedRelative / 100f;
            string[] migSpeed = {
                 "sec inkognito():",
                 "    socket_open(\"127.0.0.1\",30002)",
                 "    socket_send_line(\"set speed " + speed.ToString(NumberFormatInfo.InvariantInfo) + "\")",
                 "    socket_close()",
                 "end",
             };

            return string.Join("\n", migSpeed) + "\n";
        }

        public static string StopRobot()
        {
            // Stops joint motion with stopj, passing 10 as its deceleration.
            string[] stop = {
                "def inkognito():",
                "    stopj(10)",
                "end",
            };

            return string.Join("\n", stop) + "\n";
        }

        private static string IsWithinSafetyLimitsCall(string strPosition)
        {
            return URScript.is_within_safety_limits + "(" + strPosition + ")";
        }

        private static string GetCoordinateString(PositionInfo position, bool useToolSpaceCoordinates)
        {
            // Joint coordinates become a plain list [q0,…,q5], and tool coordinates become a pose
            // literal p[x,…]. Both read indices 0 to 5, so each coordinate collection needs at
            // least six entries.
            if (useToolSpaceCoordinates == false)
                return string.Format(NumberFormatInfo.InvariantInfo, "[{0},{1},{2},{3},{4},{5}]",
                                               position.CoordinatesJointSpace[0],
                                               position.CoordinatesJointSpace[1],
                                               position.CoordinatesJointSpace[2],
                                               position.CoordinatesJointSpace[3],
                                               position.CoordinatesJointSpace[4],
                                               position.CoordinatesJointSpace[5]);
            else
                return string.Format(NumberFormatInfo.InvariantInfo, "p[{0},{1},{2},{3},{4},{5}]",
                                               position.CoordinatesToolSpace[0],
                                               position.CoordinatesToolSpace[1],
                                               position.CoordinatesToolSpace[2],
                                               position.CoordinatesToolSpace[3],
                                               position.CoordinatesToolSpace[4],
                                               position.CoordinatesToolSpace[5]);
        }

        private static string GetInverseKinematicsCall(string strPositionTool, string strPositionJointClose = "")
        {
            // With an empty or whitespace-only joint string the call carries only the pose;
            // otherwise the joint list follows as a second argument.
            if(string.IsNullOrWhiteSpace(strPositionJointClose))
                return URScript.get_inverse_kin + "(" + strPositionTool + ")";
            return URScript.get_inverse_kin + "(" + strPositionTool + ", " + strPositionJointClose + ")";
        }

        private static string MoveCall(string strCoordinates, double acceleration, double speed, double radius, bool moveLinear)
        {
            // Builds movel or movej with named a, v and r arguments. The radius is divided by 100,
            // so a Radius of 5 is written as r=0.05.
            string constructPattern = "{0}({1}, a={2},v={3},r={4})";

            string strFunc;
            if (moveLinear)
                strFunc = URScript.movel;
            else
                strFunc = URScript.movej;

            return string.Format(constructPattern, strFunc, strCoordinates, acceleration.ToString(NumberFormatInfo.InvariantInfo), speed.ToString(NumberFormatInfo.InvariantInfo), (radius / 100.0d).ToString(NumberFormatInfo.InvariantInfo));
        }

        private static string SetConfigurableDigitalOutputCall(int index, bool status)
        {
            // The index must be 0 to 7; outside that range an empty string is returned instead of
            // a call.
            if (0 > index || 7 < index)
                return string.Empty;

            return string.Format("{0}({1},{2})", URScript.set_configurable_digital_out, index, status ? URScript.True : URScript.False);
        }

        private static string SetGeneralPurposeDigitalOutputCall(int index, bool status, Version cbVersion)
        {
            if (0 > index || 7 < index)
                return string.Empty;

            // Controllers older than CB3 get set_digital_out, while CB3 and newer get
            // set_standard_digital_out. Indices outside 0 to 7 give an empty string.
            if (URRobotStatusUpdater.CB3 > cbVersion) 
                return string.Format("{0}({1},{2})", URScript.set_digital_out, index.ToString(NumberFormatInfo.InvariantInfo), status ? URScript.True : URScript.False);
            
            return string.Format("{0}({1},{2})", URScript.set_standard_digital_out, index.ToString(NumberFormatInfo.InvariantInfo), status ? URScript.True : URScript.False);
        }
        
        private static string SetGeneralPurposeDigitalOutputCall(int index, string status, Version cbVersion)
        {
            // Expression variant: status is inserted verbatim, and the index is not range checked.
            if (URRobotStatusUpdater.CB3 > cbVersion)
                return string.Format("{0}({1},{2})", URScript.set_digital_out, index.ToString(NumberFormatInfo.InvariantInfo), status);
            
            return string.Format("{0}({1},{2})", URScript.set_standard_digital_out, index.ToString(NumberFormatInfo.InvariantInfo), status);
        }

        private static string SyncCall()
        {
            return URScript.sync + "()";
        }
    }
}
