namespace NcRoboDirector2.Server.Models.Requests
{
    /// <summary>
    /// The request to set the relative speed of a robot.
    /// </summary>
    public class RelativeSpeedRequest
    {
        /// <summary>
        /// Gets or sets the relative speed.
        /// </summary>
        public int RelativeSpeed { get; set; }
    }
}
