/*
 * Installs a staged update by swapping library folders under the per-machine data folder, then
 * makes the pending version in VersionInfo current. UpdateFiles sets the current library folder
 * aside, moves the staged folder into its place, saves the version and deletes the set-aside copy.
 * On failure it restores what it can and throws UpdateFailedException. The static getters fall
 * back to application settings when no version name is recorded.
 */
using System;
using System.Configuration;
using System.IO;


namespace WiFiTunesSyncCommon
{
    public class Updater
    {
        public Updater() { }

        public static string GetNowVersionName()
        {
            VersionInfo versionInfo = VersionInfo.GetInstance();
            if( String.IsNullOrEmpty( versionInfo.Name ) )
                return ConfigurationManager.AppSettings["Version.Name"];
            return versionInfo.Name;
        }

        /// <summary>
        /// The fallback is chosen by an empty Name, not by Code; the chosen text must parse as an
        /// integer or Int32.Parse throws.
        /// </summary>
        public static int GetNowVersionCode()
        {
            VersionInfo versionInfo = VersionInfo.GetInstance();
            if( String.IsNullOrEmpty( versionInfo.Name ) )
                return Int32.Parse( ConfigurationManager.AppSettings["Version.Code"] );
            return Int32.Parse( versionInfo.Code );
        }

        public void UpdateFiles()
        {
            Log.Write( "WiFiTunesSyncCommon.Updater.UpdateFiles()" );

            // Nothing staged means nothing to do, so the current files and version stay untouched.
            if( !Directory.Exists( GlobalConsts.DLL_UPDATE_DIR ) )
            {
                Log.Write( "WiFiTunesSyncCommon.Updater.UpdateFiles() end" );
                return;
            }

            if( Directory.Exists( GlobalConsts.DLL_NEW_DIR ) )
            {
                // Moved aside rather than deleted, so it can be restored if the rest of the update
                // fails.
                Directory.Move( GlobalConsts.DLL_NEW_DIR, GlobalConsts.DLL_OLD_DIR );

                Log.Write( "MOVE:" + GlobalConsts.DLL_NEW_DIR + " -> " + GlobalConsts.DLL_OLD_DIR );
            }

            try
            {
                if( Directory.Exists( GlobalConsts.DLL_UPDATE_DIR ) )
                {
                    Directory.Move( GlobalConsts.DLL_UPDATE_DIR, GlobalConsts.DLL_NEW_DIR );

                    Log.Write( "MOVE:" + GlobalConsts.DLL_UPDATE_DIR + " -> " +
                        GlobalConsts.DLL_NEW_DIR );
                }

                // The pending name and code become current only after the folder move succeeds,
                // and the saved file then holds no pending version.
                VersionInfo versionInfo = VersionInfo.GetInstance();
                versionInfo.Name = versionInfo.TmpName;
                versionInfo.Code = versionInfo.TmpCode;
                versionInfo.TmpName = string.Empty;
                versionInfo.TmpCode = string.Empty;
                VersionInfo.Save();

                Log.Write( "Set VersionInfo : Name=" + versionInfo.Name + ", Code=" + versionInfo.Code );

                if( Directory.Exists( GlobalConsts.DLL_OLD_DIR ) )
                {
                    Directory.Delete( GlobalConsts.DLL_OLD_DIR , true );

                    Log.Write( "DELETE:" + GlobalConsts.DLL_OLD_DIR );
                }

                Log.Write( "Update Files End" );
            }
            catch( Exception ex )
            {
                Log.Write( "Exception", ex );
                try
                {
                    // Rollback: remove the partly installed folder, then put the set-aside folder
                    // back; errors here are only logged so the failure is still reported.
                    if( Directory.Exists( GlobalConsts.DLL_NEW_DIR ) )
                    {
                        Directory.Delete( GlobalConsts.DLL_NEW_DIR , true);

                        Log.Write( "DELETE:" + GlobalConsts.DLL_NEW_DIR );
                    }

                    if( Directory.Exists( GlobalConsts.DLL_OLD_DIR ) )
                    {
                        Directory.Move( GlobalConsts.DLL_OLD_DIR, GlobalConsts.DLL_NEW_DIR );

                        Log.Write( "MOVE:" + GlobalConsts.DLL_OLD_DIR + " -> " +
                            GlobalConsts.DLL_NEW_DIR );
                    }
                }
                catch( Exception e )
                {
                    Log.Write( "Exception", e );
                }
                throw new UpdateFailedException( "Update Files Failed" );
            }
        }
    }
}
