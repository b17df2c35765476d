/*
 * Sends, as raw bytes, the artwork thumbnail that GetTrackCommand saved for the same databaseId,
 * then deletes that temporary file. Both commands get the path from
 * ArtworkUtils.GetArtworkTempThumbnailFilePath(databaseId), so GetTrackCommand with art requested
 * must run first. Otherwise FileMode.Open throws. With output=false the file is only deleted.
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
    public class GetDownloadedArtworkCommand : ICommand
    {
        public void Execute(Dictionary<string, string> reqParams, StreamWriter writer)
        {
            // 曲ID取得
            string databaseId = reqParams["databaseId"];

            // ジャケット出力を行うか
            bool isOutput = bool.Parse(reqParams["output"]);

            Log.Write("曲ID=" + databaseId);
            Log.Write("ジャケット出力実行フラグ=" + isOutput);
            string[] ids = databaseId.Split(',');
            // Malformed ids fail early with a FormatException that names the received value.
            if (ids.Length != 4)
            {
                throw new FormatException("databaseId=" + databaseId);
            }
            int SourceID = int.Parse(ids[0]);
            int PlaylistID = int.Parse(ids[1]);
            int TrackID = int.Parse(ids[2]);
            int trackDatabaseId = int.Parse(ids[3]);
            iTunesApp iTunes = new iTunesAppClass();
            IITFileOrCDTrack track = (IITFileOrCDTrack)iTunes.GetITObjectByID(SourceID, PlaylistID, TrackID, trackDatabaseId);
            Log.Write("曲名=" + track.Name);

            // ジャケット取得＆出力
            IITArtworkCollection artworkCollection = track.Artwork;
            // A track with no artwork sends nothing, so the response body is empty.
            if (artworkCollection != null && artworkCollection.Count > 0)
            {
                foreach (IITArtwork artwork in artworkCollection)
                {
                    string extension = ArtworkUtils.GetArtworkExtension(artwork);
                    string tempThumbFile = ArtworkUtils.GetArtworkTempThumbnailFilePath(databaseId);
                    // The finally block deletes the thumbnail even when sending fails, so a
                    // repeated request for the same id finds no file.
                    try
                    {
                        if (isOutput)
                        {
                            // 開始時刻
                            DateTime startTime = DateTime.Now;

                            using (FileStream fileStream = new FileStream(tempThumbFile, FileMode.Open, FileAccess.Read, FileShare.Read, 10000))
                            {
                                // The fixed 30000-byte copy buffer differs from the 10000-byte
                                // file-stream buffer; only this one sets the copy chunk size.
                                IOUtils.FileToStream(fileStream, writer.BaseStream, 30000);
                            }

                            // 終了
                            Log.Debug("ファイル読み込み＆出力にかかった時間：" + (DateTime.Now - startTime));
                        }
                        // 現状、複数ジャケットの取得は行わない
                        break;
                    }
                    finally
                    {
                        // テンポラリファイル削除
                        File.Delete(tempThumbFile);
                    }
                }
            }
        }
    }
}
