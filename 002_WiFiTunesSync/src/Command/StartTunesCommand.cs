/*
 * Replies OK once the iTunes COM application object has been created. If creation throws, the
 * reply carries an error status and the exception is rethrown after the end marker.
 */
using System;
using System.Collections.Generic;
using iTunesLib;
using System.IO;

namespace WiFiTunesSync.Command
{
    public class StartTunesCommand : AbstractTextCommand
    {
        public override void Execute(Dictionary<string, string> reqParams, StreamWriter writer)
        {
            try
            {
                // iTunesアプリケーションのインスタンスを生成
                iTunesApp iTunes = new iTunesAppClass();

                WriteOkStatus(writer);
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
