/*
 * Fixed text of command replies: each reply's status line is STATUS:OK, or STATUS:ERROR: followed
 * by details, and the system-info reply gives one NAME=value line per item.
 */
namespace WiFiTunesSync.Command
{
    /// <summary>
    /// The words of the commands' replies.
    /// </summary>
    public class Strings
    {
        public static readonly string STATUS_PREF = "STATUS:";
        public static readonly string STATUS_OK = STATUS_PREF + "OK";
        public static readonly string STATUS_ERROR = STATUS_PREF + "ERROR:";
        public static readonly string STATUS_STACKTRACE = " STACKTRACE:";
        /// <summary>
        /// The same marker the daemon writes after its own error replies.
        /// </summary>
        public static readonly string STATUS_END = CommonConst.Strings.CommandKey.END_REQUEST_PARAM;
        public static readonly string DATETIME_FORMAT = "yyyy-MM-dd HH:mm:ss";

        public static readonly string PARAMNAME_OS = "OS=";
        public static readonly string PARAMNAME_CULTURE = "CULTURE=";
        public static readonly string PARAMNAME_APP = "APP_VERSION=";
        public static readonly string PARAMNAME_IS_START = "PLAYER_RUNNING=";
        public static readonly string PARAMNAME_IT = "PLAYER_VERSION=";

        public static readonly string UNKNOWN = "UNKNOWN";
        /// <summary>
        /// Written after PLAYER_VERSION= when the player version can't be read, which the tests see
        /// when no player library is available.
        /// </summary>
        public static readonly string ACQUISITION_FAILED = "ACQUISITION_FAILED:";
    }
}
