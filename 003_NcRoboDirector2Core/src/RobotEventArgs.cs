using System;

namespace NcRoboDirector2.Core
{
    /// <summary>
    /// Event data of a robot event: the robot's ID and one value.
    /// </summary>
    /// <typeparam name="T">The type of the value.</typeparam>
    public class RobotEventArgs<T> : EventArgs
    {
        /// <summary>
        /// Creates the event data.
        /// </summary>
        /// <param name="robotID">The robot ID.</param>
        /// <param name="value">The value.</param>
        public RobotEventArgs(int robotID, T value)
        {
            RobotID = robotID;
            Value = value;
        }

        /// <summary>
        /// The ID of the robot the event is about.
        /// </summary>
        public int RobotID { get; }

        /// <summary>
        /// The value the event carries.
        /// </summary>
        public T Value { get; }
    }

    /// <summary>
    /// Event data of a robot event: the robot's ID and two values.
    /// </summary>
    /// <typeparam name="T1">The type of the first value.</typeparam>
    /// <typeparam name="T2">The type of the second value.</typeparam>
    public class RobotEventArgs<T1, T2> : EventArgs
    {
        /// <summary>
        /// Creates the event data.
        /// </summary>
        /// <param name="robotID">The robot ID.</param>
        /// <param name="value1">The first value.</param>
        /// <param name="value2">The second value.</param>
        public RobotEventArgs(int robotID, T1 value1, T2 value2)
        {
            RobotID = robotID;
            Value1 = value1;
            Value2 = value2;
        }

        /// <summary>
        /// The ID of the robot the event is about.
        /// </summary>
        public int RobotID { get; }

        /// <summary>
        /// The first value the event carries.
        /// </summary>
        public T1 Value1 { get; }

        /// <summary>
        /// The second value the event carries.
        /// </summary>
        public T2 Value2 { get; }
    }
}
