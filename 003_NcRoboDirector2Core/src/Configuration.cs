namespace NcRoboDirector2.Core
{
    /// <summary>
    /// Constants shared by the core and its callers.
    /// </summary>
    public static class Configuration
    {
        /// <summary>
        /// Marks an ID that is not set: a new item that gets the next free ID, a position
        /// without group or safety position, a free region or a location off any route.
        /// </summary>
        public const int ID_NOT_SET = -1;
    }
}
