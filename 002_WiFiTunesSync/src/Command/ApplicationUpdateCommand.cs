/*
 * Checks for a newer version and downloads its files when the current version code is lower, then
 * replies with OK plus a numeric result code. Each failure stage maps to its own negative code and
 * returns early, while finally still ends the reply. Only after the reply is ended does it start a
 * thread that waits three seconds and restarts the application, so the client gets the result
 * first.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using WiFiTunesSyncCommon;
using System.Threading;

namespace WiFiTunesSync.Command
{
    public class ApplicationUpdateCommand : AbstractTextCommand
    {
        /// <summary>
        /// Result codes: 0 files downloaded, -1 no newer version, -97 update info failed, -98
        /// download failed, -99 any other failure.
        /// </summary>
        private static readonly int RESULT_SUCCESS = 0;
        private static readonly int RESULT_NOT_UPDATED = -1;
        private static readonly int RESULT_ERROR_UPDATE_INFO = -97;
        private static readonly int RESULT_ERROR_DOWNLOAD = -98;
        private static readonly int RESULT_ERROR_UNEXPECTED = -99;

        public override void Execute(Dictionary<string, string> reqParams, StreamWriter writer)
        {
            // Set only after a successful download. It is read after the try block so the restart
            // comes after the reply has been flushed.
            bool updateAndRestart = false;
            try
            {
                DateTime startTime = DateTime.Now;

                // ダウンロード保存先がなければ作成（初期ではこのフォルダはない）
                if (!Directory.Exists(GlobalConsts.COMMON_APP_DATA_DIR))
                {
                    Directory.CreateDirectory(GlobalConsts.COMMON_APP_DATA_DIR);
                }

                UpdateExecutor updateExecutor = new UpdateExecutor();
                
                UpdateInfo updateInfo;
                try
                {
                    updateInfo = updateExecutor.CheckUpdate();
                }
                catch (Exception e)
                {
                    Log.Write("バージョンアップ情報の取得に失敗しました。", e);
                    WriteStatusAndResult(writer, RESULT_ERROR_UPDATE_INFO);
                    return;
                }

                int nowVersionCode = Updater.GetNowVersionCode();
                // Example: current code 5 and remote code 6 gives an update; equal or lower remote
                // codes report -1.
                bool isUpdate = (nowVersionCode < updateInfo.VersionCode);
                Log.Write("バージョンアップ実行フラグ=" + isUpdate);

                Log.Debug("バージョンアップ実行フラグ判定にかかった時間:" + (DateTime.Now - startTime));

                if (isUpdate)
                {
                    // バージョンアップあり
                    try
                    {
                        updateExecutor.DownloadFiles(updateInfo);
                        updateAndRestart = true;
                        WriteStatusAndResult(writer, RESULT_SUCCESS);
                    }
                    catch (Exception e)
                    {
                        Log.Write("バージョンアップファイルのダウンロードに失敗しました。", e);
                        WriteStatusAndResult(writer, RESULT_ERROR_DOWNLOAD);
                        return;
                    }
                }
                else
                {
                    // バージョンアップなし
                    WriteStatusAndResult(writer, RESULT_NOT_UPDATED);
                }
            }
            catch (Exception)
            {
                // Any exception outside the two inner handlers, for example from creating the
                // download folder, yields -99.
                WriteStatusAndResult(writer, RESULT_ERROR_UNEXPECTED);
            }
            finally
            {
                EndCommand(writer);
            }

            // The early returns in the catch blocks skip this, so no restart follows a failed
            // check or download.
            if (updateAndRestart)
            {
                // バージョンアップファイルがダウンロードされていれば、再起動
                Thread thread = new Thread(ExecuteInstaller);
                thread.Start();
            }
        }

        /// <summary>
        /// Even failures are sent under an OK status, so the client must read the code line to
        /// learn the outcome.
        /// </summary>
        private void WriteStatusAndResult(StreamWriter writer, int result)
        {
            Log.Write("バージョンアップ実行結果=" + result);
            WriteOkStatus(writer);
            writer.WriteLine(result);
        }

        private static void ExecuteInstaller()
        {
            // The delay gives the client time to receive the reply before Application.Restart
            // shuts this process down.
            Thread.Sleep(3000);
            Application.Restart();
        }
    }
}
