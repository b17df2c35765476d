/*
 * Looks up one track by its four-part databaseId and replies with OK, one tab-separated line of
 * track and artwork details, and, if asked, a line of lyrics. When art is requested and the first
 * artwork is downloaded artwork, it is saved to a temporary file and shrunk so its longer side is
 * 200 pixels if larger. The result is left at the thumbnail path for GetDownloadedArtworkCommand
 * to send, and only the thumbnail's size is reported. Failures other than reading
 * IsDownloadedArtwork produce an error status instead of the details.
 */
using System;
using System.Collections.Generic;
using iTunesLib;
using System.IO;
using WiFiTunesSyncCommon;
using WiFiTunesSync.Util;
using System.Drawing;
using System.Drawing.Imaging;

namespace WiFiTunesSync.Command
{
    public class GetTrackCommand : AbstractTextCommand
    {
        public override void Execute(Dictionary<string, string> reqParams, StreamWriter writer)
        {
            try
            {
                // 曲ID取得
                string databaseId = reqParams[Params.PARAM_KEY_DATABASE_ID];

                // 歌詞取得フラグ取得
                bool isGetLyrics = false;
                if (reqParams.ContainsKey(Params.PARAM_KEY_GET_LYRICS))
                {
                    isGetLyrics = bool.Parse(reqParams[Params.PARAM_KEY_GET_LYRICS]);
                }

                // ジャケット取得フラグ取得
                bool isGetArt = false;
                if (reqParams.ContainsKey(Params.PARAM_KEY_GET_ART))
                {
                    isGetArt = bool.Parse(reqParams[Params.PARAM_KEY_GET_ART]);
                }

                Log.Write("曲ID=" + databaseId);
                Log.Write("歌詞取得実行フラグ=" + isGetLyrics);
                Log.Write("ジャケット取得実行フラグ=" + isGetArt);
                string[] ids = databaseId.Split(',');
                // Ids must have exactly four parts; anything else fails with a FormatException
                // naming the received value.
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

                // ジャケット取得可フラグ初期化
                long originalArtworkSize = 0;
                // hasArtwork stays false when art is not requested, no artwork exists, or the
                // first artwork is not downloaded; the client then sees False and a size of 0.
                bool hasArtwork = false;
                string artworkImageFormat = string.Empty;
                long artworkImageSize = 0;

                // ジャケット取得（FLAC非対応の為、常にサムネイル形式で返す）
                if (isGetArt)
                {
                    DateTime startTime = DateTime.Now;

                    IITArtworkCollection artworkCollection = track.Artwork;
                    if (artworkCollection != null && artworkCollection.Count > 0)
                    {
                        // ##### ダウンロードされたジャケット #####
                        // アートワーク取得がクラッシュする場合の対応
                        foreach (IITArtwork artwork in artworkCollection)
                        {
                            try
                            {
                                // A COMException here is treated as no artwork so the reply can
                                // still succeed.
                                hasArtwork = artwork.IsDownloadedArtwork;
                            }
                            catch (System.Runtime.InteropServices.COMException exception)
                            {
                                Log.Write("アートワーク取得に失敗しました。", exception);
                                // ジャケットの取得は強制スキップ
                                hasArtwork = false;
                            }
                            if (hasArtwork)
                            {
                                // ##### ダウンロードされたジャケットの場合 #####
                                artworkImageFormat = ArtworkUtils.GetArtworkExtension(artwork);
                                // The original goes to a format-specific temp path. The thumbnail
                                // path depends only on databaseId, matching the path
                                // GetDownloadedArtworkCommand opens.
                                string tempFile = ArtworkUtils.GetArtworkTempFilePath(databaseId, artworkImageFormat);
                                string tempThumbFile = ArtworkUtils.GetArtworkTempThumbnailFilePath(databaseId);
                                try
                                {
                                    artwork.SaveArtworkToFile(tempFile);

                                    bool isOutputThumb = false;
                                    // Image.FromStream needs its stream kept open while the image
                                    // is used, so both images are used and disposed inside this
                                    // using block.
                                    using (FileStream fileStream = new FileStream(tempFile, FileMode.Open, FileAccess.Read, FileShare.Read, 30000))
                                    {
                                        Image original = Image.FromStream(fileStream);
                                        var originalWidth = original.Width; //オリジナル画像の幅
                                        var originalHeight = original.Height; //オリジナル画像の高さ

                                        // サムネイルサイズ決定
                                        if (originalWidth > 200 || originalHeight > 200)
                                        {
                                            //変換画像の幅を計算
                                            var thumbWidth = 0;
                                            var thumbHeight = 0;
                                            // The longer side becomes 200 and the other side
                                            // scales with integer division: 600x400 gives 200x133,
                                            // and 300x500 gives 120x200.
                                            if (originalWidth > originalHeight)
                                            {
                                                thumbWidth = 200;
                                                thumbHeight = originalHeight * thumbWidth / originalWidth;
                                            }
                                            else
                                            {
                                                thumbHeight = 200;
                                                thumbWidth = originalWidth * thumbHeight / originalHeight;
                                            }

                                            // サムネイル作成＆ファイル保存
                                            Image thumbnail = original.GetThumbnailImage(thumbWidth, thumbHeight,
                                                                                         new Image.GetThumbnailImageAbort(ThumbnailCallback), IntPtr.Zero);
                                            // The thumbnail is saved in the artwork's own image
                                            // format, so its type matches the format reported to
                                            // the client.
                                            thumbnail.Save(tempThumbFile, ArtworkUtils.GetArtworkImageFormat(artwork));
                                            thumbnail.Dispose();
                                            isOutputThumb = true;
                                        }
                                        original.Dispose();
                                    }

                                    // Images 200 pixels or smaller on both sides are moved
                                    // unchanged. The thumbnail path must not already hold a file,
                                    // since File.Move throws in that case.
                                    if (!isOutputThumb)
                                    {
                                        // 200pix以下の画像は、そのまま移動
                                        File.Move(tempFile, tempThumbFile);
                                    }
                                }
                                finally
                                {
                                    // テンポラリファイル削除
                                    File.Delete(tempFile);
                                }

                                // ファイルサイズ取得
                                FileInfo tempThumbFileInfo = new FileInfo(tempThumbFile);
                                // The reported size is the thumbnail's, which is the byte count
                                // GetDownloadedArtworkCommand will send.
                                artworkImageSize = tempThumbFileInfo.Length;
                            }

                            // 現状、複数ジャケットの取得は行わない
                            break;
                        }
                    }

                    Log.Debug("ファイル書込みにかかった時間：" + (DateTime.Now - startTime));
                }

                // ##### 処理ここまで #####

                WriteOkStatus(writer);

                // 戻り値の引き渡し
                writer.WriteLine(StringUtils.RemoveTabAndNewLineFormat(
                        "{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}\t{8}\t{9}\t{10}",
                        databaseId, track.Name, track.Artist, track.Album, track.Size,
                        track.ModificationDate.ToString(Strings.DATETIME_FORMAT),
                        originalArtworkSize, hasArtwork, artworkImageFormat, artworkImageSize,
                        Params.PARAM_END));

                // Lyrics go on one extra line with each lyric line followed by a tab. Tabs inside
                // the lyrics first pass through ReplaceTab2Spaces.
                if (isGetLyrics)
                {
                    // 歌詞取得
                    string lyricStr = track.Lyrics;
                    if (lyricStr.Length > 0)
                    {
                        lyricStr = StringUtils.ReplaceTab2Spaces(lyricStr);
                        // All three newline styles split lines; for example, "a\r\nb" is written
                        // as a, tab, b, tab.
                        string[] lyricStrs = lyricStr.Split(new string[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
                        foreach (string l in lyricStrs)
                        {
                            writer.Write(l);
                            writer.Write('\t');
                        }
                    }
                    // Empty lyrics still produce an empty line, so a client that asked for lyrics
                    // can always read one lyrics line.
                    writer.WriteLine(string.Empty);
                }
            }
            catch (Exception e)
            {
                WriteErrorStatus(writer, e);
                throw e;
            }
            finally
            {
                EndCommand(writer);
            }
        }

        /// <summary>
        /// GetThumbnailImage requires this abort callback; returning false never cancels thumbnail
        /// creation.
        /// </summary>
        private static bool ThumbnailCallback()
        {
            return false;
        }
    }
}
