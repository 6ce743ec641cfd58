/*
 * Defines the core's exceptions, all derived from RobotException, so catching RobotException
 * covers each one. The not-found types build their message from the ID and keep the ID in a
 * property; the others take a message from the caller.
 */
using System;

namespace NcRoboDirector2.Core
{
    /// <summary>
    /// Base of the exceptions of the core.
    /// </summary>
    public class RobotException : Exception
    {
        /// <summary>
        /// RobotException has only this constructor, so each derived type must pass a message to
        /// it.
        /// </summary>
        public RobotException(string message) : base(message) { }
    }

    public class RobotDoesNotExistException : RobotException
    {
        /// <summary>
        /// The message is built from the ID: robotID 7 gives "Robot 7 does not exist."
        /// </summary>
        public RobotDoesNotExistException(int robotID) : base($"Robot {robotID} does not exist.") { RobotID = robotID; }

        /// <summary>
        /// Lets a handler read which robot was missing without parsing the message.
        /// </summary>
        public int RobotID { get; }
    }

    public class PositionDoesNotExistException : RobotException
    {
        /// <summary>
        /// Same pattern for positions: positionID 3 gives "Position 3 does not exist."
        /// </summary>
        public PositionDoesNotExistException(int positionID) : base($"Position {positionID} does not exist.") { PositionID = positionID; }

        public int PositionID { get; }
    }

    public class GroupDoesNotExistException : RobotException
    {
        public GroupDoesNotExistException(int groupID) : base($"Group {groupID} does not exist.") { GroupID = groupID; }

        public int GroupID { get; }
    }

    public class RegionDoesNotExistException : RobotException
    {
        public RegionDoesNotExistException(int regionID) : base($"Region {regionID} does not exist.") { RegionID = regionID; }

        public int RegionID { get; }
    }

    public class RobotNotConnectedException : RobotException
    {
        public RobotNotConnectedException(string message) : base(message) { }
    }

    public class RobotConnectionException : RobotException
    {
        public RobotConnectionException(string message) : base(message) { }
    }

    public class RobotConnectionOccupiedException : RobotException
    {
        public RobotConnectionOccupiedException(string message) : base(message) { }
    }

    public class InvalidConnectionException : RobotException
    {
        public InvalidConnectionException(string message) : base(message) { }
    }

    public class UserOperationNotAllowedException : RobotException
    {
        public UserOperationNotAllowedException(string message) : base(message) { }
    }

    public class InvalidLicenseException : RobotException
    {
        public InvalidLicenseException(string message) : base(message) { }
    }

    public class RobotTypeMismatchException : RobotException
    {
        /// <summary>
        /// Unlike the not-found types, the caller writes the message here; the ID is kept
        /// separately for handlers.
        /// </summary>
        public RobotTypeMismatchException(int robotID, string message) : base(message) { RobotID = robotID; }

        public int RobotID { get; }
    }
}
