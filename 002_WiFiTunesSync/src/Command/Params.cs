namespace WiFiTunesSync.Command
{
    /// <summary>
    /// The commands' request keys, and the last column of each reply line.
    /// </summary>
    public class Params
    {
        public static readonly string PARAM_KEY_DATABASE_ID = "databaseId";
        public static readonly string PARAM_KEY_PLAYLIST_ID = "playlistId";
        public static readonly string PARAM_KEY_PLAYLISTNAME = "playlistName";
        public static readonly string PARAM_KEY_IS_ENABLED_ONLY = "enabledOnly";
        public static readonly string PARAM_KEY_IS_PLAY_ORDER = "playOrder";
        public static readonly string PARAM_KEY_GET_ART = "art";
        public static readonly string PARAM_KEY_GET_LYRICS = "lyrics";

        public static readonly string PARAM_END = "EOL";
    }
}
