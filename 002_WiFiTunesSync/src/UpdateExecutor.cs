/*
 * Fetches an update manifest from the server named by the "UpdateUrl" app setting, or from
 * Consts.UPDATE_URL_SERVER when that setting is empty, and parses it into an UpdateInfo.
 * DownloadFiles takes that result and recreates the staging directory, downloads each listed file
 * beneath it, rejects any path that resolves outside it and checks each file's SHA-1. When a path
 * or a hash check fails, the whole staging directory is deleted and UpdateFailedException is
 * thrown. Only after every file passes is the pending version written to VersionInfo, so
 * CheckUpdate has to be called first and its result passed in.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.Net;
using System.IO;
using System.Configuration;
using WiFiTunesSyncCommon;

namespace WiFiTunesSync
{
    public class UpdateExecutor
    {
        public UpdateExecutor()
        {
        }

        /// <summary>
        /// The version name and code are attributes of the root element. A missing attribute fails
        /// at .Value with NullReferenceException, a non-numeric code throws FormatException, and
        /// network errors come from DownloadString, while the caller catches all of these.
        /// </summary>
        public UpdateInfo CheckUpdate()
        {
            Log.Write("Check Update Start");

            WebClient webClient = new System.Net.WebClient();

            String updateUrlServer = ConfigurationManager.AppSettings["UpdateUrl"];
            if (string.IsNullOrEmpty(updateUrlServer))
            {
                updateUrlServer = Consts.UPDATE_URL_SERVER;
            }

            String updateUrl = updateUrlServer + Consts.UPDATE_URL_XML_PATH;
            Log.Debug("Update URL : " + updateUrl);
            String xml = webClient.DownloadString(updateUrl);
            webClient.Dispose();

            Log.Write("Update XML : " + xml);

            Log.Write("XML PARSE START");
            var xe = XElement.Parse(xml);

            var versionName = xe.Attribute(Consts.UPDATE_XML_ELEMENT_NAME_VERSION_NAME).Value;
            var versionCode = xe.Attribute(Consts.UPDATE_XML_ELEMENT_NAME_VERSION_CODE).Value;

            Log.Write("VERSION NAME : " + versionName);
            Log.Write("VERSION CODE : " + versionCode);

            UpdateInfo updateInfo = new UpdateInfo();
            updateInfo.VersionName = versionName;
            updateInfo.VersionCode = int.Parse(versionCode);

            // Descendants matches elements at any depth, and each match becomes one UpdateFile.
            // When nothing matches, the list is empty and DownloadFiles writes only the version
            // record.
            var filelistData = from ss in xe.Descendants(Consts.UPDATE_XML_ELEMENT_NAME_FILELIST) select ss;
            List<UpdateFile> updateFileList = new List<UpdateFile>();

            foreach (var f in filelistData)
            {

                String urlPath = f.Attribute(Consts.UPDATE_XML_ELEMENT_NAME_URLPATH).Value;
                // The URL form keeps forward slashes and the local form uses backslashes, so
                // "lib/a.dll" becomes "lib\a.dll".
                String filePath = urlPath.Replace('/', '\\');
                String sha1 = f.Attribute(Consts.UPDATE_XML_ELEMENT_NAME_SHA1).Value;

                UpdateFile updateFile = new UpdateFile();
                updateFile.UrlPath = urlPath;
                updateFile.FilePath = filePath;
                updateFile.Sha1 = sha1;

                updateFileList.Add(updateFile);
                Log.Write("Update File: " + updateFile);
            }

            updateInfo.UpdateFiles = updateFileList;

            Log.Write("XML PARSE END");

            return updateInfo;
        }

        public void DownloadFiles(UpdateInfo updateInfo)
        {
            Log.Write("File Download Start");

            //フォルダが存在するなら消去
            if (Directory.Exists(GlobalConsts.DLL_UPDATE_DIR))
            {
                // Files from an earlier attempt are removed, so the staging directory holds only
                // this version's files.
                Directory.Delete(GlobalConsts.DLL_UPDATE_DIR, true);
                Log.Write("Delete Old Update Dir");
            }

            //フォルダを作成
            Directory.CreateDirectory(GlobalConsts.DLL_UPDATE_DIR);
            Log.Write("Create Download Dir");

            String updateUrlServer = ConfigurationManager.AppSettings["UpdateUrl"];
            if (string.IsNullOrEmpty(updateUrlServer))
            {
                updateUrlServer = Consts.UPDATE_URL_SERVER;
            }

            //ファイルのダウンロード
            List<UpdateFile> updateFiles = updateInfo.UpdateFiles;
            foreach (UpdateFile updateFile in updateFiles)
            {
                //subdirもあるので．
                String downloadFilePath = GlobalConsts.DLL_UPDATE_DIR + updateFile.FilePath;
                // IsInsideDirectory resolves ".." segments, so a FilePath such as "..\x.dll" that
                // points above the staging directory is rejected before anything is written.
                if (!IsInsideDirectory(GlobalConsts.DLL_UPDATE_DIR, downloadFilePath))
                {
                    string pathError = "INVALID FILE PATH :" + updateFile.FilePath;

                    Log.Write(pathError);
                    Log.Write("Delete Old Update Dir");

                    if (Directory.Exists(GlobalConsts.DLL_UPDATE_DIR))
                    {
                        Directory.Delete(GlobalConsts.DLL_UPDATE_DIR, true);
                    }

                    throw new UpdateFailedException(pathError);
                }
                // Everything before the last backslash is the file's folder, and CreateDirectory
                // builds any missing subfolders for nested paths.
                String downloadFileDir = downloadFilePath.Substring(0, downloadFilePath.LastIndexOf('\\'));
                System.IO.Directory.CreateDirectory(downloadFileDir);

                Log.Write("Donwload : " + updateFile.UrlPath);

                //URLからパスをリモートダウンロードファイルに展開
                WebClient webClient = new System.Net.WebClient();
                // The remote address is built from the server, the update directory path and the
                // forward-slash UrlPath.
                System.Uri updataFileUri = new System.Uri(updateUrlServer + Consts.UPDATE_URL_DIR_PATH + updateFile.UrlPath);
                webClient.DownloadFile(updataFileUri, downloadFilePath);
                webClient.Dispose();

                Log.Write("Download Complete : " + updateFile.FilePath);
                Log.Write("CHECK HASH START : " + updateFile.FilePath);

                SHA1CryptoServiceProvider sha1Provider = new SHA1CryptoServiceProvider();
                StringBuilder sb = new StringBuilder();
                using (FileStream fileStream = File.Open(downloadFilePath, FileMode.Open))
                {
                    byte[] hash = sha1Provider.ComputeHash(fileStream);
                    // BitConverter gives uppercase hex pairs joined by dashes, and the dashes are
                    // removed: the bytes 0x0A and 0xFF give "0A-FF" and then "0AFF". The ==
                    // comparison that follows is case-sensitive, so the manifest value must also
                    // be uppercase hex.
                    sb.Append(System.BitConverter.ToString(hash).Replace("-", string.Empty));
                }
                sha1Provider.Dispose();

                //ハッシュが一緒かどうかチェック
                if (updateFile.Sha1 == sb.ToString())
                {
                    //一緒
                    Log.Write("CHECK HASH COMPLETE :" + updateFile.FilePath + " LOCAL " + updateFile.Sha1);
                }
                else
                {
                    //違うのでダウンロード失敗
                    string error = "CHECK HASH FAIL :" + updateFile.FilePath + " LOCAL " + updateFile.Sha1 + " REMOTE " + sb.ToString();

                    Log.Write(error);
                    Log.Write("DELETE UPDATE DIR");
                    Log.Write("Delete Old Update Dir");

                    // A failure deletes the whole directory, including files from earlier in the
                    // list that already passed, so no partial update is left behind.
                    if (Directory.Exists(GlobalConsts.DLL_UPDATE_DIR))
                    {
                        Directory.Delete(GlobalConsts.DLL_UPDATE_DIR, true);
                    }

                    throw new UpdateFailedException(error);
                }
            }

            Log.Write("File Download Succeeded.");

            //アップデート通知XML用

            VersionInfo versionInfo = VersionInfo.GetInstance();
            // The new version is written to the Tmp fields and saved only after every file has
            // passed its check.
            versionInfo.TmpName = updateInfo.VersionName;
            versionInfo.TmpCode = updateInfo.VersionCode.ToString();
            VersionInfo.Save();
            Log.Write("Update XML Saving Complete");

        }

        private static bool IsInsideDirectory(string baseDir, string path)
        {
            string fullBase = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }
    }
}
