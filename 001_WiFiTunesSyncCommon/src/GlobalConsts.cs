/*
 * Holds the application's fixed folder and file names and the paths built from them. These include
 * per-machine and per-user data folders named after the application, and update, new and old
 * library folders inside the per-machine one. Updater, Log and VersionInfo all read these paths.
 */
using System;
using System.IO;

namespace WiFiTunesSyncCommon
{
    public class GlobalConsts
    {
        public GlobalConsts() { }

        public static readonly string APPL_NAME = "WiFiTunesSync";
        public static readonly string DLL_DIR_NAME = "Bin";
        public static readonly string UPDATE_DIR_NAME = "Update";
        public static readonly string DLL_OLD_DIR_NAME = "BinOld";
        public static readonly string COMMON_APP_DATA_DIR =
            Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), APPL_NAME);
        public static readonly string USER_APP_DATA_DIR =
            Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), APPL_NAME);
        /// <summary>
        /// This path is resolved from the process working directory when the class is first
        /// initialized, not from the executable's location.
        /// </summary>
        public static readonly string DLL_DEFAULT_DIR =
            Path.Combine(
            System.Environment.CurrentDirectory, DLL_DIR_NAME);
        public static readonly string DLL_UPDATE_DIR =
            Path.Combine(
            COMMON_APP_DATA_DIR, UPDATE_DIR_NAME);
        public static readonly string DLL_NEW_DIR =
            Path.Combine(
            COMMON_APP_DATA_DIR, DLL_DIR_NAME);
        public static readonly string DLL_OLD_DIR =
            Path.Combine(
            COMMON_APP_DATA_DIR, DLL_OLD_DIR_NAME);
        public static readonly string VERSION_FILE_NAME = "Version.xml";
    }
}
