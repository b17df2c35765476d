/*
 * Static helpers that report the application's version strings, detect a running iTunes process,
 * and map the runtime's platform and version numbers to a readable OS name. Each method works on
 * its own with no shared state. Both version strings come from Updater and are converted with
 * ToString.
 */
using System;
using System.Diagnostics;
using WiFiTunesSyncCommon;

namespace WiFiTunesSync.Util
{
    public class SystemInfoUtils
    {
        public static string getApplicationVersionName()
        {
            // Returns the current version name reported by Updater, as a string.
            return Updater.GetNowVersionName().ToString();
        }

        public static string getApplicationVersionCode()
        {
            // Same as the version name, but for the version code.
            return Updater.GetNowVersionCode().ToString();
        }

        public static bool isiTunesStart()
        {
            // Looks up processes named iTunes; the array is empty when none is running.
            Process[] myProcesses = Process.GetProcessesByName("iTunes");
            bool ret = false;
            // Only the first match is logged and counted: the loop breaks right after setting the
            // flag, so any match yields true.
            foreach (Process myProcess in myProcesses)
            {
                Log.Debug(myProcess.MainModule.FileName);
                ret = true;
                break;
            }
            // Every returned Process is disposed before returning, including the ones the first
            // loop skipped.
            foreach (Process myProcess in myProcesses)
            {
                myProcess.Dispose();
            }

            return ret;
        }

        public static string getOsInformation()
        {
            // Platform picks the family, and Version's Major and Minor pick the release; each
            // level starts with a generic name that stays when no inner case matches.
            OperatingSystem os = System.Environment.OSVersion;

            string result = "";
            switch (os.Platform)
            {
                case PlatformID.Win32Windows:
                    result = "Windows 95";
                    // With Major 4, Minor 10 gives Windows 98 SE and Minor 90 gives Windows ME;
                    // any other minor keeps Windows 95.
                    if (os.Version.Major >= 4)
                    {
                        switch (os.Version.Minor)
                        {
                            case 0:
                                result = "Windows 95";
                                break;
                            case 10:
                                result = "Windows 98 SE";
                                break;
                            case 90:
                                result = "Windows ME";
                                break;
                        }
                    }
                    break;
                case PlatformID.Win32NT:
                    result = "Windows NT";
                    // Example: Win32NT with Version 6.1 goes to case 6, then Minor 1, giving
                    // Windows 7; Version 6.2 or 10.0 matches no case and stays Windows NT.
                    switch (os.Version.Major)
                    {
                        case 3:
                            switch (os.Version.Minor)
                            {
                                case 0:
                                    result = "Windows NT 3.0";
                                    break;
                                case 1:
                                    result = "Windows NT 3.1";
                                    break;
                                case 5:
                                    result = "Windows NT 3.5";
                                    break;
                                case 51:
                                    result = "Windows NT 3.51";
                                    break;
                            }
                            break;
                        case 4:
                            // Only 4.0 gets a name; NT 4 with any other minor stays Windows NT.
                            if (os.Version.Minor == 0)
                            {
                                result = "Windows NT 4.0";
                            }
                            break;
                        case 5:
                            switch (os.Version.Minor)
                            {
                                case 0:
                                    result = "Windows 2000";
                                    break;
                                case 1:
                                    result = "Windows XP";
                                    break;
                                case 2:
                                    result = "Windows Server 2003";
                                    break;
                            }
                            break;
                        case 6:
                            switch (os.Version.Minor)
                            {
                                case 0:
                                    result = "Windows Vista";
                                    break;
                                case 1:
                                    result = "Windows 7";
                                    break;
                            }
                            break;
                    }
                    break;
                case PlatformID.Win32S:
                    result = "Win32s";
                    break;
                case PlatformID.WinCE:
                    result = "Windows CE";
                    break;
                case PlatformID.Unix:
                    result = "UNIX";
                    break;
                case PlatformID.Xbox:
                    result = "Xbox";
                    break;
                case PlatformID.MacOSX:
                    result = "Mac OSX";
                    break;
                // Any other platform returns a fixed fallback text.
                default:
                    result = "不明なOSです";
                    break;
            }
            return result;
        }
    }
}
