namespace NcRoboDirector2.Server.Models.Requests
{
    /// <summary>
    /// The custom description of a robot.
    /// </summary>
    public class DescriptionRequest
    {
        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        public string Description { get; set; }
    }
}
