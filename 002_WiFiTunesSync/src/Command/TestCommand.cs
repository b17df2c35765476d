/*
 * Replies with OK and one tab-separated line holding the application's version name and version
 * code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WiFiTunesSync.Util;

namespace WiFiTunesSync.Command
{
    public class TestCommand : AbstractTextCommand
    {
        public override void Execute(Dictionary<string, string> reqParams, StreamWriter writer)
        {
            try
            {
                // プロダクトバージョン取得
                string appVersionName = SystemInfoUtils.getApplicationVersionName();
                // バージョンコード取得
                string appVersionCode = SystemInfoUtils.getApplicationVersionCode();

                // Both values are read before OK is written, so a failure yields only an error
                // status and the end marker.
                WriteOkStatus(writer);

                // 処理結果を返却
                writer.WriteLine(StringUtils.RemoveTabAndNewLineFormat("{0}\t{1}", appVersionName, appVersionCode));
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
    }
}
