namespace NcRoboDirector2.Core
{
    /// <summary>
    /// The settings of a robot's intercom server.
    /// </summary>
    public class IntercomSettings
    {
        /// <summary>
        /// Creates the settings.
        /// </summary>
        /// <param name="name">The server name.</param>
        /// <param name="port">The server port.</param>
        public IntercomSettings(string name, int port)
        {
            Name = name;
            Port = port;
        }

        /// <summary>
        /// The server name.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// The server port.
        /// </summary>
        public int Port { get; }
    }
}
