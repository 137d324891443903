using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Settings = PhotoInsightCore.Properties.Settings;

namespace PhotoInsightCore.Extensions
{
    public static class DirectoryHelper
    {
        /// <summary>
        /// False, with the shares of the settings that cannot be listed.
        /// </summary>
        public static bool TryInitAccess(out List<string> invalids)
        {
            invalids = Settings.Default.NetworkShares.Cast<string>().Where(x => !IsReachable(x)).ToList();
            return !invalids.Any();
        }

        public static bool IsReachable(string folder)
        {
            try
            {
                Directory.EnumerateFileSystemEntries(folder).Any();
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
            {
                return false;
            }
        }
    }
}
