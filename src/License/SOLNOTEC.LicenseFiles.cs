/*
 * Reads what a driver assembly tells of itself.
 */
using System.Reflection;

namespace SOLNOTEC.License {
    public static class SOLNOTECLicenseFiles {
        /// <summary>
        /// Returns the assembly's version, or an empty string when it has none.
        /// </summary>
        public static string driverVersion(Assembly assembly) {
            return assembly?.GetName().Version?.ToString() ?? string.Empty;
        }
    }
}
