/*
 * Sends the log file's content, read as Shift-JIS, line by line after an OK status.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using WiFiTunesSyncCommon;
using WiFiTunesSync.Util;

namespace WiFiTunesSync.Command
{
    public class GetSystemLogCommand : AbstractTextCommand
    {
        public override void Execute(Dictionary<string, string> reqParams, StreamWriter writer)
        {
            // OK is written before the file is opened, so a read failure produces OK, then an
            // error line, then the end marker.
            WriteOkStatus(writer);
            try
            {
                using (StreamReader reader = new StreamReader(Log.LOG_FILE_PATH, Encoding.GetEncoding("shift-jis")))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // ReadLine drops each line ending and WriteLine adds the writer's own, so
                        // line-ending style may change.
                        writer.WriteLine(line);
                    }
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
    }
}
