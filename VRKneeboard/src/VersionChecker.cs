using System.Reflection;

namespace VRKneeboard {
    public static class VersionChecker {
        /// <summary>
        /// The version of the running application, e.g. "1.0.0.0".
        /// </summary>
        public static string GetRunningVersionString() {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
    }
}
