// Licence service stand-in. The real licence service of the product is not part of this
// repository; this stand-in answers every licence question with "not licensed": it always refuses.

namespace NcRoboDirector2.Core
{
    /// <summary>
    /// Stand-in for the licence service: it always refuses.
    /// </summary>
    internal static class License
    {
        /// <summary>
        /// Whether a valid licence is present; always false here.
        /// </summary>
        public static bool IsValid()
        {
            return false;
        }
    }
}
