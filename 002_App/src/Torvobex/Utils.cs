using System;
using System.IO;

namespace Torvobex
{
    internal static class Utils
    {
        /// <summary>
        /// True when the site has no terms of service, or its terms ("TOS_" + type) were accepted.
        /// </summary>
        public static bool AreTermsAccepted(string type, string tosLink)
        {
            return string.IsNullOrEmpty(tosLink) || TheConfig.Instance.Config.GetBool("TOS_" + type, false);
        }

        /// <summary>
        /// Creates the config folder and the incoming folder when they are missing.
        /// </summary>
        public static void CreateFolders()
        {
            Directory.CreateDirectory(TheConfig.Instance.Config.ConfigDirectory);
            Directory.CreateDirectory(TheConfig.Instance.Config.GetString("IncomingFolder"));
        }

        /// <summary>
        /// The state as saved in the list.
        /// </summary>
        public static string StateToString(DownloadState state)
        {
            return state.ToString();
        }

        /// <summary>
        /// The saved state read back. A state that was running comes back Queued, so an
        /// interrupted download goes on at the next start.
        /// </summary>
        public static DownloadState ParseState(string state)
        {
            DownloadState value = (DownloadState)Enum.Parse(typeof(DownloadState), state);
            if (value == DownloadState.Downloading || value == DownloadState.Waiting || value == DownloadState.GettingLink)
            {
                return DownloadState.Queued;
            }
            return value;
        }
    }
}
