namespace NcRoboDirector2.Core
{
    /// <summary>
    /// Parameters of a TCP connection: the robot's host name or address.
    /// </summary>
    public class TCPConnectionParameter : ConnectionParameter
    {
        public TCPConnectionParameter(string hostName)
        {
            HostName = hostName;
        }

        public string HostName { get; }

        public override object Clone()
        {
            return new TCPConnectionParameter(HostName);
        }
    }
}
