/*
 * Finds a library playlist by its playlistID and replies with OK, the playlist name, and one
 * tab-separated line per track. Each line holds the id quadruple, compilation flag, artist, track
 * artist, album, size, modification date, file name, track name and an end marker. Optional flags
 * limit output to enabled tracks and choose play order over list order. A track whose details
 * partly fail is still written with the fields gathered so far, while an IOException aborts the
 * whole reply with an error status.
 */
using System;
using System.Collections.Generic;
using iTunesLib;
using WiFiTunesSyncCommon;
using System.IO;
using WiFiTunesSync.Util;

namespace WiFiTunesSync.Command
{
    public class GetPlaylistDetailCommand : AbstractTextCommand
    {
        public override void Execute(Dictionary<string, string> reqParams, StreamWriter writer)
        {
            try
            {
                // プレイリストID取得
                string playlistId = reqParams[Params.PARAM_KEY_PLAYLIST_ID];
                // The id must be numeric; otherwise int.Parse throws, and the outer catch turns
                // that into an error status.
                int iPlaylistId = int.Parse(playlistId);

                // 有効な曲のみか
                bool enabledOnly = false;
                if (reqParams.ContainsKey(Params.PARAM_KEY_IS_ENABLED_ONLY))
                {
                    enabledOnly = bool.Parse(reqParams[Params.PARAM_KEY_IS_ENABLED_ONLY]);
                }

                // シャッフル順序が指定時に使用
                bool isPlayOrder = false;
                if (reqParams.ContainsKey(Params.PARAM_KEY_IS_PLAY_ORDER))
                {
                    isPlayOrder = bool.Parse(reqParams[Params.PARAM_KEY_IS_PLAY_ORDER]);
                }

                // ##### 処理ここまで #####

                iTunesApp iTunes = new iTunesAppClass();
                IITPlaylistCollection collection = iTunes.LibrarySource.Playlists;
                // OK is written before the search, so an id that matches no playlist yields OK
                // followed only by the end marker.
                WriteOkStatus(writer);

                // プレイリストID＝N方式ではうまくいかない
                // => プレイリスト情報を走査して、目的のプレイリストID
                foreach (IITPlaylist item in collection)
                {
                    if (item.playlistID == iPlaylistId)
                    {
                        Log.Write("Found:" + item.playlistID);
                        writer.WriteLine(item.Name);

                        // Tracks is a 1-based COM collection, hence i + 1; a Count of 3 reads
                        // items 1, 2 and 3.
                        for (int i = 0; i < item.Tracks.Count; i++)
                        {
                            IITTrack track;

                            // シャッフル順で取得
                            if (isPlayOrder)
                            {
                                // Play order gives the track at position i + 1 in the playlist's
                                // shuffled sequence rather than its stored position.
                                track = item.Tracks.get_ItemByPlayOrder(i + 1);
                            }
                            else
                            {
                                track = item.Tracks.get_Item(i + 1);
                            }
                            
                            // With enabledOnly false every track passes; with it true, disabled
                            // tracks are skipped.
                            if (track.Enabled || !enabledOnly)
                            {
                                // These defaults are set before the try so the catch block can
                                // still print whatever was filled in before the failure.
                                string track_id = null;
                                int is_compilation = 0;
                                string location_file = null;
                                string artist_name = null;

                                try
                                {
                                    // The four ids form the databaseId string that GetTrackCommand
                                    // and the binary commands split back into integers.
                                    track_id = String.Format("{0},{1},{2},{3}", track.sourceID, track.playlistID, track.trackID, track.TrackDatabaseID);
                                    if (track.Compilation) { is_compilation = 1; } else { is_compilation = 0; }
                                    artist_name = track.Artist;

                                    // IITFileOrCDTrackへのキャストを試みる。IITURLTrack(但し、IITStreamTrack)ではキャストに失敗する。
                                    // キャストに失敗した場合は例外をキャッチしてログに記録しておく。
                                    try
                                    {
                                        IITFileOrCDTrack fileOrCdTrack = (IITFileOrCDTrack) track;
                                        string location = fileOrCdTrack.Location;
                                        if (!string.IsNullOrEmpty(location))
                                        {
                                            // Keeps only the file name; with no directory
                                            // separator, LastIndexOf gives -1 and the whole path is kept.
                                            int last = location.LastIndexOf(Path.DirectorySeparatorChar);
                                            location_file = location.Substring(last + 1);
                                        }
                                        // For file tracks the album artist replaces the track
                                        // artist in the third column; the track artist still goes
                                        // in the fourth.
                                        artist_name = fileOrCdTrack.AlbumArtist;
                                    }
                                    catch (InvalidCastException e)
                                    {
                                        Log.Write(String.Format("音楽「{0}, {1}, {2}」情報取得で{3}を捕捉。",
                                                  track.Artist, track.Album, track.Name, e.GetType()), e);
                                    }

                                    // Ten columns, always closed by Params.PARAM_END so the client
                                    // can tell where a line ends.
                                    writer.WriteLine(StringUtils.RemoveTabAndNewLineFormat(
                                        "{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}\t{8}\t{9}",
                                        track_id, is_compilation, artist_name, track.Artist, track.Album,
                                        track.Size, track.ModificationDate.ToString(Strings.DATETIME_FORMAT), location_file, track.Name, Params.PARAM_END));
                                }
                                catch (IOException exception)
                                {
                                    // An IOException, such as a failed write to the client, is
                                    // rethrown to abort the reply instead of being logged per
                                    // track.
                                    throw exception;
                                }
                                catch (Exception exception)
                                {
                                    // Writing the line again here keeps one line per track. If a
                                    // property read throws a second time, the outer catch ends the
                                    // reply with an error.
                                    Log.Write(String.Format("音楽「{0}, {1}, {2}」情報取得で{3}を捕捉。",
                                              track.Artist, track.Album, track.Name, exception.GetType()), exception);
                                    // 1曲の情報取得に失敗しても処理続行可能にしておく。次の音楽での挑戦へと進む。
                                    writer.WriteLine(StringUtils.RemoveTabAndNewLineFormat(
                                        "{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}\t{8}\t{9}",
                                        track_id, is_compilation, artist_name, track.Artist, track.Album,
                                        track.Size, track.ModificationDate.ToString(Strings.DATETIME_FORMAT), location_file, track.Name, Params.PARAM_END));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // This error status can follow OK and some track lines, so the client must check
                // for it after data lines too.
                WriteErrorStatus(writer, e);
                throw e;
            }
            finally
            {
                EndCommand(writer);
            }
        }
    }
}
