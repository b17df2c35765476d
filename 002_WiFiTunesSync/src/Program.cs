/*
 * Starts the application by applying downloaded update files first, only logging a failure so that
 * start-up goes on, then showing the window over a new daemon and stopping the daemon once the
 * window closes.
 */
using System;
using System.Windows.Forms;
using WiFiTunesSyncCommon;

namespace WiFiTunesSync
{
    static class Program
    {
        /// <summary>
        /// 更新ファイルを反映してから、デーモンとウィンドウを起動します。
        /// </summary>
        [STAThread]
        static void Main()
        {
            try
            {
                new Updater().UpdateFiles();
            }
            catch (Exception ex)
            {
                Log.Write("更新ファイルの反映に失敗しました。", ex);
            }

            Daemon daemon = new Daemon();
            Form1 form = new Form1(daemon);
            Application.Run(form);
            // デーモンのループを止めて、プロセスを終了させる
            daemon.Stop();
        }
    }
}
