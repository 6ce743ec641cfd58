using System;

namespace NcRoboDirector2.Core
{
    /// <summary>
    /// Parameters of a connection to a robot.
    /// </summary>
    public abstract class ConnectionParameter : ICloneable
    {
        public abstract object Clone();
    }
}
