/*
 * Serves as the UR module's entry point for the core framework. It hands out the robot type
 * description, the connection interface type and the status updater type, builds a TCP connection
 * object, and turns generic command requests into UR command objects. GetCommand reads its inputs
 * from the args dictionary by fixed keys and casts them. A missing key therefore throws
 * KeyNotFoundException, and a value of the wrong type throws InvalidCastException. Movement and
 * reachability requests become an AggregateCommand whose first step clears general purpose digital
 * output 7. The later steps read that same bit as their completion or result signal, so clearing
 * it first keeps a True left over from an earlier run from counting.
 */
using System;
using System.Collections.Generic;

using NcRoboDirector2.Core;

namespace NcRoboDirector2.URApi
{
    /// <summary>
    /// Implementation of the IRobotApi interface.
    /// </summary>
    public class URApi : IRobotApi
    {
        /// <summary>
        /// Gets an instance of the loaded URRobot robots class.
        /// </summary>
        /// <returns>Returns an instance of the URRobotTypeDescription class representing the URRobot robot type.</returns>
        public IRobotTypeDescription GetRobotTypeDescription()
        {
            return new URRobotTypeDescription();
        }

        /// <summary>
        /// Gets the type of the IRobotConnection which is supported by this module.
        /// </summary>
        /// <returns>Returns a type of the interface IRobotConnection which is supported by this module.</returns>
        public Type GetRobotConnectionInterface()
        {
            return typeof(IURRobotConnection);
        }

        /// <summary>
        /// Gets the class of the StatusUpdater which is supported by this module.
        /// </summary>
        /// <returns>Returns the class of a StatusUpdater which is supported bu this module.</returns>
        public Type GetRobotStatusUpdaterClass()
        {
            return typeof(URRobotStatusUpdater);
        }

        /// <summary>
        /// Allows to create new robot connection object using the object of connection parameters.
        /// </summary>
        /// <param name="connectionParameter">Parameters of the connection.</param>
        /// <returns>Returns an instance of the IRobotConnection interface.</returns>
        public IRobotConnection GetRobotConnectionObject(ConnectionParameter connectionParameter)
        {
            // Only TCP parameters are accepted; any other ConnectionParameter subtype, and null,
            // fall through to the exception below.
            if (connectionParameter is TCPConnectionParameter tcp)
            {
                return new URTCPRobotConnection(tcp);
            }
            throw new Exception("Unsupported connection parameter type.");
        }

        /// <summary>
        /// Creates the robot command for the given command type.
        /// </summary>
        /// <returns>Returns the robot command.</returns>
        public ARobotCommand GetCommand(RobotCommandTypeInfo commandInfo, Dictionary<string, object> args)
        {
            switch (commandInfo)
            {
                // Point-to-point move in three steps: clear bit 7, send the single position as a
                // one-element path, then wait for the robot to stop at that position. The wait is
                // built with checkPosition and bitConfirmation both true.
                case RobotCommandTypeInfo.MovePTP:
                    {
                        PositionInfo position = (PositionInfo)args["positionInfo"];
                        PathParameter parameters = (PathParameter)args["pathParameter"];
                        RobotMovementSettings movementSettings = (RobotMovementSettings)args["movementSettings"];
                        
                        AggregateCommand ret = new AggregateCommand(2);

                        // Clearing bit 7 has to come before the move, because
                        // URAtPositionNotifyCommand treats a True on that bit as the end of the
                        // motion.
                        ARobotCommand resetCondition = new URSetDigitalOutputCommand(new Tuple<int, bool>(7, false));
                        ARobotCommand move = new URMoveToPositionCommand(new [] {position}, parameters, movementSettings);
                        ARobotCommand atTarget = new URAtPositionNotifyCommand(true, position, movementSettings, true);
                        
                        ret.Push(resetCondition);
                        ret.Push(move);
                        ret.Push(atTarget);

                        return ret;
                    }
                // Path move with the same three steps as MovePTP, but the final position check
                // compares against the last entry. An empty positionInfos list makes
                // positions[positions.Count - 1] throw ArgumentOutOfRangeException.
                case RobotCommandTypeInfo.MovePath:
                    {
                        IList<PositionInfo> positions = (IList<PositionInfo>)args["positionInfos"];
                        PathParameter parameters = (PathParameter)args["pathParameter"];
                        RobotMovementSettings movementSettings = (RobotMovementSettings)args["movementSettings"];

                        AggregateCommand ret = new AggregateCommand(2);
                        ARobotCommand resetCondition = new URSetDigitalOutputCommand(new Tuple<int, bool>(7, false));
                        ARobotCommand move = new URMoveToPositionCommand(positions, parameters, movementSettings);
                        ARobotCommand atTarget = new URAtPositionNotifyCommand(true, positions[positions.Count - 1], movementSettings, true);
                        ret.Push(resetCondition);
                        ret.Push(move);
                        ret.Push(atTarget);

                        return ret;
                    }

                // Jogging has no fixed target, so the wait command is built with checkPosition and
                // bitConfirmation false. It only waits for the motion program to start and stop,
                // and no output bit is cleared beforehand.
                case RobotCommandTypeInfo.JoggingToolCoordinates:
                    {
                        ToolMovementInfo toolMovement = (ToolMovementInfo)args["toolMovement"];
                        AggregateCommand ret = new AggregateCommand(2);
                        ARobotCommand move = new URMoveToolCommand(toolMovement);
                        ARobotCommand atTarget = new URAtPositionNotifyCommand(false, null, null, false);
                        ret.Push(move);
                        ret.Push(atTarget);

                        return ret;
                    }
                case RobotCommandTypeInfo.JoggingJointSpace:
                    {
                        JointMovementInfo jointMovement = (JointMovementInfo)args["jointMovement"];
                        AggregateCommand ret = new AggregateCommand(2);

                        ARobotCommand move = new URMoveJointCommand(jointMovement);
                        ARobotCommand atTarget = new URAtPositionNotifyCommand(false, null, null, false);

                        ret.Push(move);
                        ret.Push(atTarget);

                        return ret;
                    }
                case RobotCommandTypeInfo.PowerOn:
                    return new URPowerOnRobotCommand();
                case RobotCommandTypeInfo.JoggingSetSpeed:
                    // speedValue is passed unchanged to SetRelativeSpeed, which divides it by 100,
                    // so 50 reaches the script as 0.5.
                    return new URSimpleCommand(URCommandTranslator.SetRelativeSpeed((int)args["speedValue"]), true, RobotCommandTypeInfo.JoggingSetSpeed, false, false);
                case RobotCommandTypeInfo.MoveReset:
                    return new URSimpleCommand(URCommandTranslator.StopRobot(), false, RobotCommandTypeInfo.MoveReset, true, false);
                // Reachability check: clear bit 7, then URIsPositionReachableCommand sends a
                // script that writes its answer into that same bit and reads it back.
                case RobotCommandTypeInfo.CheckPositionReachable:
                    {
                        PositionInfo position = (PositionInfo)args["positionInfo"];
                        RobotMovementSettings movementSettings = (RobotMovementSettings)args["movementSettings"];
                        AggregateCommand ret = new AggregateCommand(0);
                        ARobotCommand resetCondition = new URSetDigitalOutputCommand(new Tuple<int, bool>(7, false));
                        ARobotCommand isReachable = new URIsPositionReachableCommand(position, movementSettings);
                        ret.Push(resetCondition);
                        ret.Push(isReachable);
                        return ret;
                    }
                case RobotCommandTypeInfo.MasterLockTeachPanel:
                    // lockState True selects the locked user role command, and False selects the
                    // none role.
                    return new URSimpleCommand((bool) args["lockState"] ? URCommandTranslator.LockTeachPanel : URCommandTranslator.UnlockTeachPanel, false, RobotCommandTypeInfo.None, false, true);
                case RobotCommandTypeInfo.SetGeneralPurposeDigitalOutputBit:
                    {
                        // bitNr and value are passed on as given, with no range check at this
                        // level.
                        int bit = (int)args["bitNr"];
                        bool value = (bool)args["value"];
                        return new URSetDigitalOutputCommand(new Tuple<int, bool>(bit, value));
                    }
                case RobotCommandTypeInfo.SetConfigurableDigitalOutputBit:
                    {
                        int bit = (int)args["bitNr"];
                        bool value = (bool)args["value"];
                        // Configurable outputs go through SetConfigurableDigitalOutput, whose
                        // script line is left empty when bitNr lies outside 0 to 7.
                        return new URSimpleCommand(URCommandTranslator.SetConfigurableDigitalOutput(bit, value), false, RobotCommandTypeInfo.None, false, false);
                    }
            }
            // Every command type without a case, including None, ends here.
            throw new NotSupportedException();
        }
    }
}
