namespace NcRoboDirector2.Core
{
    /// <summary>
    /// A stored position of a robot.
    /// </summary>
    public class Position
    {
        /// <summary>
        /// The position's ID (per robot), or <see cref="Configuration.ID_NOT_SET"/> for a new one
        /// that takes the next free ID.
        /// </summary>
        public int ID { get; set; } = Configuration.ID_NOT_SET;

        /// <summary>
        /// The position's name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The group the position belongs to, or <see cref="Configuration.ID_NOT_SET"/>.
        /// </summary>
        public int GroupID { get; set; } = Configuration.ID_NOT_SET;

        /// <summary>
        /// The position's safety position, or <see cref="Configuration.ID_NOT_SET"/>.
        /// </summary>
        public int SafetyID { get; set; } = Configuration.ID_NOT_SET;

        /// <summary>
        /// The coordinates, or null for a position without coordinates.
        /// </summary>
        public PositionInfo PositionInfo { get; set; }

        /// <summary>
        /// The kind of position.
        /// </summary>
        public PositionType PositionType { get; set; } = PositionType.Regular;

        /// <summary>
        /// The IDs of the routes that hold the position; computed by the core when read.
        /// </summary>
        public int[] UsedInRouteIDs { get; internal set; } = new int[0];

        /// <summary>
        /// The IDs of the positions that have this one as safety position; computed by the core when read.
        /// </summary>
        public int[] UsedAsSafetyPositionIDs { get; internal set; } = new int[0];
    }
}
