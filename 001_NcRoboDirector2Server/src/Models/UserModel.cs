namespace NcRoboDirector2.Server.Models
{
    /// <summary>
    /// The credentials of a user.
    /// </summary>
    public class UserModel
    {
        /// <summary>
        /// Gets or sets the user name.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        public string Password { get; set; }
    }
}
