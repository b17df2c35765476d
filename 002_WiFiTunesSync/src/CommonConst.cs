namespace WiFiTunesSync
{
    /// <summary>
    /// The protocol's words that the phone app and the daemon share.
    /// </summary>
    public class CommonConst
    {
        public class Strings
        {
            /// <summary>
            /// Request keys, command names and the markers of a request line stream.
            /// </summary>
            public class CommandKey
            {
                public static readonly string COMMON_REQ_PARAM_COMMAND = "command";
                public static readonly string COMMON_REQ_PARAM_PASSWORD = "password";
                /// <summary>
                /// Ends a request, and every reply.
                /// </summary>
                public static readonly string END_REQUEST_PARAM = "__END__";
                /// <summary>
                /// Asks the daemon to close the connection.
                /// </summary>
                public static readonly string CLOSE_STREAM = "__CLOSE__";

                public static readonly string TEST_REQ_COMMAND = "TEST";
                public static readonly string GET_PLAYLIST_INDEX_REQ_COMMAND = "GET_PLAYLIST_INDEX";
                public static readonly string GET_PLAYLIST_DETAIL_REQ_COMMAND = "GET_PLAYLIST_DETAIL";
                public static readonly string GET_TRACK_REQ_COMMAND = "GET_TRACK";
                public static readonly string GET_BINARY_TRACK_REQ_COMMAND = "GET_BINARY_TRACK";
                public static readonly string TEST_DOWNLOAD_REQ_COMMAND = "TEST_DOWNLOAD";
                public static readonly string STATUS_CHECK_REQ_COMMAND = "STATUS_CHECK";
                public static readonly string STARTUP_ITUNES_REQ_COMMAND = "STARTUP_ITUNES";
                public static readonly string GET_SYSTEM_INFO_COMMAND = "GET_SYSTEM_INFO";
                public static readonly string GET_SYSTEM_LOG_COMMAND = "GET_SYSTEM_LOG";
                public static readonly string GET_SERVER_NAME_COMMAND = "GET_SERVER_NAME";
                public static readonly string GET_DOWNLOADED_ARTWORK = "GET_DOWNLOADED_ARTWORK";
                public static readonly string APPLICATION_UPDATE_COMMAND = "APPLICATION_UPDATE";

                public static readonly string TEST_DOWNLOAD_REQ_PARAM_LENGTH = "length";
            }
        }
    }
}
