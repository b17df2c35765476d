/*
 * Streams a track's audio file as raw bytes to the writer's underlying stream, with no status or
 * end lines. The databaseId parameter carries four comma-separated integers that locate the track
 * through the iTunes COM object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using iTunesLib;
using WiFiTunesSync.Util;
using WiFiTunesSync.Attribute;
using System.Drawing.Imaging;
using WiFiTunesSyncCommon;

namespace WiFiTunesSync.Command
{
    [BinaryResponse]
    public class GetBinaryTrackCommand : ICommand
    {
        public void Execute(Dictionary<string, string> reqParams, StreamWriter writer)
        {
            // 曲ID取得
            string databaseId = reqParams["databaseId"];

            // 出力バッファサイズ取得
            string bufferStr = reqParams["buffer"];
            int bufferSize;
            // The buffer key must be present, since the dictionary indexer throws when it is
            // missing; an empty value selects 4000.
            if (String.IsNullOrEmpty(bufferStr))
            {
                bufferSize = 4000;
            }
            else
            {
                bufferSize = int.Parse(bufferStr);
            }

            Log.Write("曲ID=" + databaseId);
            // Example: "1,2,3,4" gives source 1, playlist 2, track 3 and database id 4. Fewer than
            // four parts throws IndexOutOfRangeException.
            string[] ids = databaseId.Split(',');
            int SourceID = int.Parse(ids[0]);
            int PlaylistID = int.Parse(ids[1]);
            int TrackID = int.Parse(ids[2]);
            int trackDatabaseId = int.Parse(ids[3]);
            iTunesApp iTunes = new iTunesAppClass();
            // The cast throws InvalidCastException for tracks that are not file or CD tracks.
            IITFileOrCDTrack track = (IITFileOrCDTrack)iTunes.GetITObjectByID(SourceID, PlaylistID, TrackID, trackDatabaseId);
            Log.Write("曲名=" + track.Name);

            // 開始時刻
            DateTime startTime = DateTime.Now;

            // The file is opened read-only with FileShare.Read, so other readers can keep it open
            // while it is sent.
            using (FileStream fileStream = new FileStream(track.Location, FileMode.Open, FileAccess.Read, FileShare.Read, 800000))
            {
                int size = IOUtils.FileToStream(fileStream, writer.BaseStream, bufferSize);
                Log.Debug("書き込みバイト数=" + size);
            }

            // 終了
            Log.Debug("ファイル読み込み＆出力にかかった時間：" + (DateTime.Now - startTime));
        }
    }
}
