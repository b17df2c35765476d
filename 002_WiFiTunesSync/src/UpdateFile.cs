/*
 * Holds one entry from the update manifest: the path relative to the download URL, the same path
 * with backslashes for placing the file locally, and the expected SHA-1 as hex text, with ToString
 * used in log lines.
 */
namespace WiFiTunesSync
{
    public class UpdateFile
    {
        private string urlPath;
        private string filePath;
        private string sha1;

        public UpdateFile()
        {

        }

        public string UrlPath
        {
            get { return urlPath; }
            set { urlPath = value ; }
        }

        public string FilePath
        {
            get { return filePath; }
            set { filePath = value; }
        }

        public string Sha1
        {
            get { return sha1; }
            set { sha1 = value; }
        }

        public override string ToString()
        {
            return "FilePath : " + FilePath + " : URL_PATH : " + UrlPath +" : SHA1 : " + Sha1;
        }

    }
}
