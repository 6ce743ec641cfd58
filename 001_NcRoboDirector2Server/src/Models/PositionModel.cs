namespace NcRoboDirector2.Server.Models
{
    /// <summary>
    /// A saved position of a robot.
    /// </summary>
    public class PositionModel
    {
        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        public int? ID { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the kind of the position.
        /// </summary>
        public PositionType? Type { get; set; }

        /// <summary>
        /// Gets or sets the identifier of the group of the position.
        /// </summary>
        public int? GroupID { get; set; }

        /// <summary>
        /// Gets or sets the identifier of the safety position of the position.
        /// </summary>
        public int? SafetyPositionID { get; set; }

        /// <summary>
        /// Gets or sets the coordinates.
        /// </summary>
        public CoordinateModel Coordinates { get; set; }

        /// <summary>
        /// Gets or sets the identifiers of the routes that use the position.
        /// </summary>
        public int[] RouteReferenceIDs { get; set; }

        /// <summary>
        /// Gets or sets the identifiers of the positions that use the position as their safety position.
        /// </summary>
        public int[] SafetyReferenceIDs { get; set; }
    }
}
