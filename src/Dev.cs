/*
 * Sends debug text to the plugin's info log only in TESTTOOLS builds.
 */
using System.Diagnostics;

namespace Birdheim
{
    internal static class Dev
    {
        /// <summary>
        /// Callers compiled without TESTTOOLS drop the call, argument evaluation included.
        /// </summary>
        [Conditional("TESTTOOLS")]
        public static void Log(string text)
        {
            BirdheimPlugin.Log.LogInfo(text);
        }
    }
}
