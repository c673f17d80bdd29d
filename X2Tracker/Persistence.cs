/*
 * Defines the shared folder path where tracker data is stored for all users.
 */
using System;
using System.IO;

namespace X2Tracker
{
    public class Persistence
    {
        /// <summary>
        /// Built once, when the type is first used, under the common application data directory.
        /// </summary>
        public static string DataFolder = Path.Combine(System.Environment.GetFolderPath(
            System.Environment.SpecialFolder.CommonApplicationData), "SPAA05 X2 Tracker");
    }
}
