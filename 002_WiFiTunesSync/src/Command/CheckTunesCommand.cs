/*
 * Replies with OK and True or False for whether iTunes is running, as reported by SystemInfoUtils.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using WiFiTunesSync.Util;

namespace WiFiTunesSync.Command
{
    public class CheckTunesCommand : AbstractTextCommand
    {
        public override void Execute(Dictionary<string, string> reqParams, StreamWriter writer)
        {
            try
            {
                bool isTunesStart;
                try
                {
                    Process[] ie = Process.GetProcessesByName("IEXPLORER");
                    foreach (Process process in ie)
                    {
                        process.Dispose();
                    }
                    isTunesStart = SystemInfoUtils.isiTunesStart();
                }
                catch (Exception)
                {
                    // Any failure in the check is reported as False rather than as an error
                    // status.
                    isTunesStart = false;
                }

                WriteOkStatus(writer);
                writer.WriteLine(isTunesStart);
            }
            catch (Exception e)
            {
                // Reached only if writing the reply fails. The error line is attempted, finally
                // writes the end marker, and then the exception propagates.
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
