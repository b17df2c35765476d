/*
 * Holds the program's port and password as one shared instance, read from an XML file in the user
 * app-data folder and written back there. The static constructor runs Load, so GetInstance already
 * has a value on first use of the type. Save writes whatever that instance currently holds.
 */
using System;
using System.Xml.Serialization;
using System.IO;
using WiFiTunesSyncCommon;

namespace WiFiTunesSync
{
    public class AppSettings
    {
        /// <summary>
        /// Shared object returned by GetInstance; Load replaces it and Save serializes it.
        /// </summary>
        private static AppSettings instance;
        private string port;
        private string password;

        static AppSettings()
        {
            Load();
        }

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to create the object while
        /// deserializing.
        /// </summary>
        public AppSettings()
        {
        }

        public static AppSettings GetInstance()
        {
            return AppSettings.instance;
        }

        public String Port
        {
            get { return port; }
            set { this.port = value; }
        }
        public String Password
        {
            get { return password; }
            set { this.password = value; }
        }
        
        public static void Load()
        {
            string settingFilePath = Path.Combine(GlobalConsts.USER_APP_DATA_DIR, Consts.CONFIG_FILE_NAME);

            // The defaults below apply only when no file exists; a saved file that lacks an
            // element leaves that property null.
            if (File.Exists(settingFilePath))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(AppSettings));
                using (FileStream stream = new FileStream(settingFilePath, FileMode.Open))
                {
                    // The `as` cast turns a result of another type into null rather than throwing.
                    instance = serializer.Deserialize(stream) as AppSettings;
                }
            }
            else
            {
                instance = new AppSettings();
                if (string.IsNullOrEmpty(instance.Port))
                {
                    instance.Port = Consts.DEFAULT_PORT.ToString();
                }
                if (string.IsNullOrEmpty(instance.Password))
                {
                    instance.Password = Consts.DEFAULT_PASSWORD;
                }
            }
        }

        public static void Save()
        {
            // The folder is created here because Save may run before anything else has made it.
            if (!Directory.Exists(GlobalConsts.USER_APP_DATA_DIR))
            {
                Directory.CreateDirectory(GlobalConsts.USER_APP_DATA_DIR);
            }

            string settingFilePath = Path.Combine(GlobalConsts.USER_APP_DATA_DIR, Consts.CONFIG_FILE_NAME);

            XmlSerializer serializer = new XmlSerializer(typeof(AppSettings));
            // FileMode.Create truncates an existing file, so each save replaces the whole file.
            using (FileStream stream = new FileStream(settingFilePath, FileMode.Create))
            {
                serializer.Serialize(stream, AppSettings.instance);
            }
        }
    }
}
