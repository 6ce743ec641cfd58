namespace NcRoboDirector2.Server
{
    /// <summary>
    /// The axes of the tool center point.
    /// </summary>
    public enum TcpAxis
    {
        /// <summary>
        /// Translation along X.
        /// </summary>
        X,
        /// <summary>
        /// Translation along Y.
        /// </summary>
        Y,
        /// <summary>
        /// Translation along Z.
        /// </summary>
        Z,
        /// <summary>
        /// Rotation around X.
        /// </summary>
        RX,
        /// <summary>
        /// Rotation around Y.
        /// </summary>
        RY,
        /// <summary>
        /// Rotation around Z.
        /// </summary>
        RZ,
    }
}
