/*
 * Replies with OK and one tab-separated line per library playlist: id, name, total size, track
 * count and an end marker. An optional tab-separated list of names limits which playlists are
 * listed. The enabled-only flag makes size and count come from enabled tracks alone.
 */
using System;
using System.Collections.Generic;
using iTunesLib;
using System.IO;
using WiFiTunesSync.Util;

namespace WiFiTunesSync.Command
{
    public class GetPlaylistsCommand : AbstractTextCommand
    {
        public override void Execute(Dictionary<string, string> reqParams, StreamWriter writer)
        {
            try
            {
                // プレイリスト名取得
                string playlistNameCsv = null;
                if (reqParams.ContainsKey(Params.PARAM_KEY_PLAYLISTNAME))
                {
                    playlistNameCsv = reqParams[Params.PARAM_KEY_PLAYLISTNAME];
                }
                
                // 有効な曲のみか
                bool enabledOnly = false;
                if (reqParams.ContainsKey(Params.PARAM_KEY_IS_ENABLED_ONLY))
                {
                    enabledOnly = bool.Parse(reqParams[Params.PARAM_KEY_IS_ENABLED_ONLY]);
                }

                // ##### 処理ここまで #####

                // 対象プレイリスト名のリストを作る。
                List<string> playlistNames = null;
                // Names are split on tabs, not commas, so a name may contain commas; null means
                // every playlist is listed.
                if (playlistNameCsv != null)
                {
                    playlistNames = new List<string>();
                    string[] splitedPlaylistNames = playlistNameCsv.Split('\t');
                    foreach (string playlistName in splitedPlaylistNames)
                    {
                        playlistNames.Add(playlistName);
                    }
                }

                // iTunes内の、対象プレイリストのIDと名前とサイズと曲数を返す
                iTunesApp iTunes = new iTunesAppClass();
                IITPlaylistCollection collection = iTunes.LibrarySource.Playlists;
                WriteOkStatus(writer);
                foreach (IITPlaylist item in collection)
                {
                    int playlistID = item.playlistID;
                    string name = item.Name;

                    // List.IndexOf needs an exact, case-sensitive match of the whole name.
                    if (playlistNames == null || playlistNames.IndexOf(name) >= 0)
                    {

                        // 有効な曲の件数取得
                        double size;
                        int nowTrackCount;
                        // 有効な曲「のみ」にチェックが入っている場合、サイズ等をチェック
                        if (!enabledOnly)
                        {
                            // Without the flag, the playlist's own totals are used as they are.
                            size = item.Size;
                            nowTrackCount = item.Tracks.Count;
                        }
                        else
                        {
                        
                            size = 0;
                            nowTrackCount = 0;
                            foreach (IITTrack itTrack in item.Tracks)
                            {

                                // Each track must be a file or CD track here; any other kind makes
                                // the cast throw and ends the reply with an error status.
                                IITFileOrCDTrack track = (IITFileOrCDTrack) itTrack;
                                if (track.Enabled)
                                {
                                    // Example: enabled tracks of 3 MB and 5 MB plus one disabled
                                    // track give size 8 MB and count 2.
                                    size += itTrack.Size;
                                    nowTrackCount++;
                                }
                            }
                        }

                        writer.WriteLine(StringUtils.RemoveTabAndNewLineFormat("{0}\t{1}\t{2}\t{3}\t{4}", playlistID, name,
                                                                               size, nowTrackCount, Params.PARAM_END));
                    }
                }
            }
            catch (Exception e)
            {
                // Lines already written stay in the reply, so this error status can follow several
                // playlist lines.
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
