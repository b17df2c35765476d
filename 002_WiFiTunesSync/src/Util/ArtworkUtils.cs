/*
 * Maps an iTunes artwork format to a file extension and to a System.Drawing ImageFormat, and
 * builds file paths in the per-user thumbnails directory. The two format mappings agree case by
 * case, and JPEG is the fallback in both. The directory is created whenever it is missing on a
 * lookup.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using iTunesLib;

namespace WiFiTunesSync.Util
{
    public class ArtworkUtils
    {

        public ArtworkUtils()
        {
        }

        /** この画像形式を返す */
        public static String GetArtworkExtension(IITArtwork artwork)
        {
            String extension;

            // Any format other than JPEG, PNG or BMP falls to the default.
            switch (artwork.Format)
            {
                case ITArtworkFormat.ITArtworkFormatJPEG:
                    extension = ".jpg";
                    break;
                case ITArtworkFormat.ITArtworkFormatPNG:
                    extension = ".png";
                    break;
                case ITArtworkFormat.ITArtworkFormatBMP:
                    extension = ".bmp";
                    break;
                default:
                    //不明な場合は適当だよ
                    extension = ".jpg";
                    break;
            }

            return extension;
        }

        public static ImageFormat GetArtworkImageFormat(IITArtwork artwork)
        {
            ImageFormat imageFormat;

            // Mirrors GetArtworkExtension, so the same artwork gets a matching extension and
            // encoder.
            switch (artwork.Format)
            {
                case ITArtworkFormat.ITArtworkFormatJPEG:
                    imageFormat = ImageFormat.Jpeg;
                    break;
                case ITArtworkFormat.ITArtworkFormatPNG:
                    imageFormat = ImageFormat.Png;
                    break;
                case ITArtworkFormat.ITArtworkFormatBMP:
                    imageFormat = ImageFormat.Bmp;
                    break;
                default:
                    imageFormat = ImageFormat.Jpeg;
                    break;
            }

            return imageFormat;
        }
        
        /// <summary>
        /// Checks for the directory and creates it on every call, so callers can write into the
        /// path at once.
        /// </summary>
        public static String GetThumbnailsDirectoryPath()
        {
            //Thumbnailフォルダがなければ作る とりあえずユーザーのApplication Data
            String thumbnailDirectoryName = System.IO.Path.Combine(WiFiTunesSyncCommon.GlobalConsts.USER_APP_DATA_DIR, Consts.THUMBNAILS_DIR_NAME);

            if (!System.IO.Directory.Exists(thumbnailDirectoryName))
            {
                System.IO.Directory.CreateDirectory(thumbnailDirectoryName);
            }

            return thumbnailDirectoryName;
        }

        /** 一時アートワーク画像置き場 たまる一方なので要管理 */
        public static String GetArtworkTempFilePath(String uniqueId, String artworkExtension)
        {
            String filePath = System.IO.Path.Combine(GetThumbnailsDirectoryPath(),
                uniqueId + ".jpg");

            return filePath;
        }

        /** サムネイル一時保存場所 */
        public static String GetArtworkTempThumbnailFilePath(String uniqueId)
        {
            // The ".tb" suffix keeps a thumbnail apart from the full image with the same id, so
            // "ABC" gives ABC.jpg and ABC.tb in the same directory, and Form1 clears both at
            // start-up.
            String filePath = System.IO.Path.Combine(GetThumbnailsDirectoryPath(),
                uniqueId + ".tb");

            return filePath;
        }

    }
}
