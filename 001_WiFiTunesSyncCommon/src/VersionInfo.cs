/*
 * Holds the installed and pending version names and codes as one shared instance, persisted as XML
 * in the per-machine data folder. The static constructor loads it once; GetInstance hands out that
 * instance, callers change its properties, and Save writes it back. Updater reads it for the
 * current version and promotes the pending values after an update.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace WiFiTunesSyncCommon
{
    public class VersionInfo
    {
        public VersionInfo() { }

        public static VersionInfo GetInstance() { return _inst; }

        public string Name { get; set; }

        public string Code { get; set; }

        public string TmpName { get; set; }

        public string TmpCode { get; set; }

        static VersionInfo()
        {
            Load();
        }

        /// <summary>
        /// Replaces the shared instance, so references taken earlier from GetInstance no longer
        /// reflect the file.
        /// </summary>
        public static void Load()
        {
            string strPath = Path.Combine( GlobalConsts.COMMON_APP_DATA_DIR,
                GlobalConsts.VERSION_FILE_NAME );
            if( File.Exists( strPath ) )
            {
                XmlSerializer serializer = new XmlSerializer( typeof( VersionInfo ) );
                using( FileStream stream = new FileStream( strPath, FileMode.Open ) )
                {
                    _inst = serializer.Deserialize( stream ) as VersionInfo;
                }
                
            }
            else
            {
                // Without a file, every property is set to an empty string rather than left null.
                _inst = new VersionInfo();
                if( String.IsNullOrEmpty( _inst.Name ) )
                    _inst.Name = String.Empty;
                if( String.IsNullOrEmpty( _inst.Code ) )
                    _inst.Code = String.Empty;
                if( String.IsNullOrEmpty( _inst.TmpName ) )
                    _inst.TmpName = String.Empty;
                if( String.IsNullOrEmpty( _inst.TmpCode ) )
                    _inst.TmpCode = String.Empty;
            }
        }

        public static void Save()
        {
            string strPath = Path.Combine( GlobalConsts.COMMON_APP_DATA_DIR,
                GlobalConsts.VERSION_FILE_NAME );

            Save( strPath );
        }

        private static void Save( string strPath )
        {

            if( !Directory.Exists( GlobalConsts.COMMON_APP_DATA_DIR ) )
                Directory.CreateDirectory( GlobalConsts.COMMON_APP_DATA_DIR );

            XmlSerializer serializer = new XmlSerializer( typeof( VersionInfo ) );
            // FileMode.Create overwrites any existing file, so the whole instance is rewritten on
            // each save.
            using( FileStream stream = new FileStream( strPath, FileMode.Create ) )
            {
                serializer.Serialize( stream, _inst );
            }
        }

        private static VersionInfo _inst;
    }
}
