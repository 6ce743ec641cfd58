namespace NcRoboDirector2.Server.Models.Requests
{
    /// <summary>
    /// The request to move a robot to a saved position.
    /// </summary>
    public class MoveToPositionRequest
    {
        /// <summary>
        /// Gets or sets the position identifier.
        /// </summary>
        public int? PositionID { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether safety positions are used.
        /// </summary>
        public bool UseSafetyPosition { get; set; }
    }
}
