/*
 * Carries what CheckUpdate parsed: a version name that DownloadFiles stores, an integer code that
 * Form1 compares with the installed code, and the files to download. UpdateFiles stays null until
 * it is assigned.
 */
using System.Collections.Generic;

namespace WiFiTunesSync
{
    public class UpdateInfo
    {
        private string versionName;
        private int versionCode;
        private List<UpdateFile> updateFiles;

        public UpdateInfo()
        {

        }

        public string VersionName
        {
            get { return versionName;}
            set { versionName = value; } 
        }

        public int VersionCode
        {
            get { return versionCode;}
            set { versionCode = value; } 
        }

        public List<UpdateFile> UpdateFiles
        {
            get { return updateFiles; }
            set { updateFiles = value; } 
        }
    }
}
