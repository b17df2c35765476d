// Stand-in for the media player's COM library (iTunesLib), which can't be had here.
// It holds only the members WiFiTunesSync calls. Playlists and tracks come from a small XML
// library file named by the ITUNES_LIBRARY environment variable (see stubs/sample-library);
// a track's size and date come from its real file, its artwork is a real image file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace iTunesLib
{
    public enum ITArtworkFormat
    {
        ITArtworkFormatUnknown,
        ITArtworkFormatJPEG,
        ITArtworkFormatPNG,
        ITArtworkFormatBMP
    }

    public interface iTunesApp
    {
        IITSource LibrarySource { get; }
        string Version { get; }
        object GetITObjectByID(int sourceID, int playlistID, int trackID, int databaseID);
    }

    /// <summary>
    /// Reads the library file on creation; with no library it throws, as the COM object does when
    /// the player is missing.
    /// </summary>
    public class iTunesAppClass : iTunesApp
    {
        private readonly IITSource librarySource = new IITSource();
        private readonly string version;

        public iTunesAppClass()
        {
            string path = Environment.GetEnvironmentVariable("ITUNES_LIBRARY");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                throw new COMException("The media player is not available: no library file in ITUNES_LIBRARY.");
            }
            XElement root = XElement.Load(path);
            string libraryDir = Path.GetDirectoryName(Path.GetFullPath(path));
            // In this stub the version is the library file's version attribute, not the version of
            // an installed player.
            version = (string)root.Attribute("version");
            Dictionary<int, XElement> tracks = root.Elements("track").ToDictionary(t => (int)t.Attribute("id"));
            foreach (XElement p in root.Elements("playlist"))
            {
                IITPlaylist playlist = new IITPlaylist((int)p.Attribute("id"), (string)p.Attribute("name"));
                foreach (string id in ((string)p.Attribute("tracks")).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    playlist.Tracks.items.Add(new IITFileOrCDTrack(tracks[int.Parse(id)], playlist.playlistID, libraryDir));
                }
                librarySource.Playlists.items.Add(playlist);
            }
        }

        public IITSource LibrarySource { get { return librarySource; } }

        public string Version { get { return version; } }

        /// <summary>
        /// Returns null when no track has these ids.
        /// </summary>
        public object GetITObjectByID(int sourceID, int playlistID, int trackID, int databaseID)
        {
            // This stub searches only tracks, so ids that name a source or a playlist give null,
            // while the public GetITObjectByID can also return those objects.
            foreach (IITPlaylist playlist in librarySource.Playlists)
            {
                foreach (IITTrack track in playlist.Tracks)
                {
                    if (track.sourceID == sourceID && track.playlistID == playlistID
                        && track.trackID == trackID && track.TrackDatabaseID == databaseID)
                    {
                        return track;
                    }
                }
            }
            return null;
        }
    }

    public class IITSource
    {
        private readonly IITPlaylistCollection playlists = new IITPlaylistCollection();

        public IITPlaylistCollection Playlists { get { return playlists; } }
    }

    public class ItemCollection<T> : IEnumerable
    {
        internal readonly List<T> items = new List<T>();

        public int Count { get { return items.Count; } }

        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public class IITPlaylistCollection : ItemCollection<IITPlaylist> { }

    public class IITArtworkCollection : ItemCollection<IITArtwork> { }

    /// <summary>
    /// 1-based, as the COM collection is.
    /// </summary>
    public class IITTrackCollection : ItemCollection<IITTrack>
    {
        public IITTrack get_Item(int index) { return items[index - 1]; }

        /// <summary>
        /// The stand-in never shuffles, so play order is the playlist's own order.
        /// </summary>
        public IITTrack get_ItemByPlayOrder(int index) { return items[index - 1]; }
    }

    public class IITPlaylist
    {
        private readonly IITTrackCollection tracks = new IITTrackCollection();

        internal IITPlaylist(int playlistID, string name)
        {
            this.playlistID = playlistID;
            Name = name;
        }

        public int playlistID { get; private set; }

        public string Name { get; private set; }

        public IITTrackCollection Tracks { get { return tracks; } }

        /// <summary>
        /// Total bytes of the playlist's track files.
        /// </summary>
        public double Size { get { return tracks.items.Sum(t => (double)t.Size); } }
    }

    public class IITTrack
    {
        protected readonly XElement element;
        protected readonly string location;
        private readonly IITArtworkCollection artwork = new IITArtworkCollection();

        internal IITTrack(XElement element, int playlistID, string libraryDir)
        {
            this.element = element;
            this.playlistID = playlistID;
            location = Path.Combine(libraryDir, (string)element.Attribute("file"));
            if (element.Attribute("artwork") != null)
            {
                artwork.items.Add(new IITArtwork(Path.Combine(libraryDir, (string)element.Attribute("artwork"))));
            }
        }

        /// <summary>
        /// Every track belongs to the one library source.
        /// </summary>
        public int sourceID { get { return 1; } }

        public int playlistID { get; private set; }

        public int trackID { get { return (int)element.Attribute("id"); } }

        /// <summary>
        /// This stub returns the track id as the database id, so a four-part id such as 1,2,11,11
        /// repeats 11. The player keeps these two ids apart.
        /// </summary>
        public int TrackDatabaseID { get { return trackID; } }

        public string Name { get { return (string)element.Attribute("name"); } }

        public string Artist { get { return (string)element.Attribute("artist"); } }

        public string Album { get { return (string)element.Attribute("album"); } }

        public bool Compilation { get { return (bool?)element.Attribute("compilation") ?? false; } }

        public bool Enabled { get { return (bool?)element.Attribute("enabled") ?? true; } }

        public int Size { get { return (int)new FileInfo(location).Length; } }

        /// <summary>
        /// This stub takes the file's last write time, not a date kept in the player's library.
        /// </summary>
        public DateTime ModificationDate { get { return File.GetLastWriteTime(location); } }

        public IITArtworkCollection Artwork { get { return artwork; } }
    }

    public class IITFileOrCDTrack : IITTrack
    {
        internal IITFileOrCDTrack(XElement element, int playlistID, string libraryDir)
            : base(element, playlistID, libraryDir) { }

        public string Location { get { return location; } }

        public string AlbumArtist { get { return (string)element.Attribute("albumArtist"); } }

        public string Lyrics { get { return (string)element.Attribute("lyrics") ?? string.Empty; } }
    }

    public class IITArtwork
    {
        private readonly string file;

        internal IITArtwork(string file)
        {
            this.file = file;
        }

        public ITArtworkFormat Format
        {
            get
            {
                switch (Path.GetExtension(file).ToLowerInvariant())
                {
                    case ".jpg":
                    case ".jpeg":
                        return ITArtworkFormat.ITArtworkFormatJPEG;
                    case ".png":
                        return ITArtworkFormat.ITArtworkFormatPNG;
                    case ".bmp":
                        return ITArtworkFormat.ITArtworkFormatBMP;
                    default:
                        return ITArtworkFormat.ITArtworkFormatUnknown;
                }
            }
        }

        /// <summary>
        /// Artwork kept beside the library, not inside the track file, counts as downloaded.
        /// </summary>
        public bool IsDownloadedArtwork { get { return true; } }

        public void SaveArtworkToFile(string filePath)
        {
            File.Copy(file, filePath, true);
        }
    }
}
