using System.Text;

namespace WiFiTunesSync
{
    /// <summary>
    /// 定数のクラスです。
    /// </summary>
    public class Consts
    {
        /// <summary>
        /// 設定保存先のファイル名
        /// </summary>
        public static readonly string CONFIG_FILE_NAME = "config.xml";
        /// <summary>
        /// デフォルトポート。
        /// </summary>
        public static readonly int DEFAULT_PORT = 10000;
        /// <summary>
        /// デフォルトパスワード
        /// </summary>
        public static readonly string DEFAULT_PASSWORD = "foobar";
        /// <summary>
        /// サムネイル保存用のディレクトリ。
        /// </summary>
        public static readonly string THUMBNAILS_DIR_NAME = "thumbnails";
        /// <summary>
        /// エンコーディング。
        /// </summary>
        public static readonly System.Text.Encoding ENCODING = System.Text.Encoding.UTF8;
        /// <summary>
        /// 新規バージョンチェック用のパス。
        /// </summary>
        public static readonly string UPDATE_URL_XML_PATH = "app/iphone/tools/wifi_itunes_sync.xml";
        /// <summary>
        /// アップデータダウンロードパス。
        /// </summary>
        public static readonly string UPDATE_URL_DIR_PATH = "app/iphone/tools/wifi_itunes_sync.zip";
        /// <summary>
        /// アップデート確認サーバー。
        /// </summary>
        public static readonly string UPDATE_URL_SERVER = "http://update-server.example/projects/";
        /// <summary>
        /// 更新情報 XML のルートのバージョン名、バージョンコード属性。
        /// </summary>
        public static readonly string UPDATE_XML_ELEMENT_NAME_VERSION_NAME = "versionName";
        /// <summary>
        /// Per the summary above, this and the name above are attributes of the root element.
        /// </summary>
        public static readonly string UPDATE_XML_ELEMENT_NAME_VERSION_CODE = "versionCode";
        /// <summary>
        /// 更新情報 XML のファイル要素と、その URL パス、SHA1 属性。
        /// </summary>
        public static readonly string UPDATE_XML_ELEMENT_NAME_FILELIST = "file";
        /// <summary>
        /// Per the summary above, path and sha1 are attributes of each file element.
        /// </summary>
        public static readonly string UPDATE_XML_ELEMENT_NAME_URLPATH = "path";
        public static readonly string UPDATE_XML_ELEMENT_NAME_SHA1 = "sha1";
    
    }
}
