namespace NcRoboDirector2.Core
{
    /// <summary>
    /// A jog movement along or around one tool axis.
    /// </summary>
    public class ToolMovementInfo
    {
        /// <summary>
        /// The direction of the movement.
        /// </summary>
        public enum ToolDirection
        {
            Positive,
            Negative
        }

        public ToolMovementInfo(ToolMovement tool, ToolDirection direction)
        {
            Tool = tool;
            Direction = direction;
        }

        public ToolMovement Tool { get; }

        public ToolDirection Direction { get; }
    }
}
