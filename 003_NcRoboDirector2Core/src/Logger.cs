using System;

namespace NcRoboDirector2.Core
{
    /// <summary>
    /// The core's log. Errors and warnings go to the standard error stream, information to the
    /// standard output; debug and diagnostics entries go to the debugger's output only.
    /// </summary>
    public static class Logger
    {
        private static readonly object m_Lock = new object();

        /// <summary>
        /// Writes one entry.
        /// </summary>
        /// <param name="level">The level of the entry.</param>
        /// <param name="message">The message.</param>
        public static void AddEntry(LoggingLevelInfo level, string message)
        {
            string line = string.Format("{0:O} [{1}] {2}", DateTime.UtcNow, level, message);
            switch (level)
            {
                case LoggingLevelInfo.Error:
                case LoggingLevelInfo.Warn:
                    lock (m_Lock) Console.Error.WriteLine(line);
                    break;
                case LoggingLevelInfo.Information:
                    lock (m_Lock) Console.WriteLine(line);
                    break;
                default:
                    System.Diagnostics.Debug.WriteLine(line);
                    break;
            }
        }
    }
}
