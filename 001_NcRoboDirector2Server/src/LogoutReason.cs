namespace NcRoboDirector2.Server
{
    /// <summary>
    /// The reason a user's session was ended.
    /// </summary>
    public enum LogoutReason
    {
        /// <summary>
        /// The same user signed in from another client.
        /// </summary>
        ConcurrentLogin,
        /// <summary>
        /// The remote control was locked.
        /// </summary>
        Lock,
    }
}
