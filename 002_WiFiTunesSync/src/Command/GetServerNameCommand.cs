/*
 * Replies with OK and the machine name on one line, or Strings.UNKNOWN when reading the name
 * throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WiFiTunesSync.Util;

namespace WiFiTunesSync.Command
{
    public class GetServerNameCommand : AbstractTextCommand
    {
        public override void Execute(Dictionary<string, string> reqParams, StreamWriter writer)
        {
            try
            {
                string servername;
                try
                {
                    servername = System.Environment.MachineName;
                }
                catch (Exception)
                {
                    servername = Strings.UNKNOWN;
                }

                WriteOkStatus(writer);
                writer.WriteLine(StringUtils.RemoveTabAndNewLine(servername));
            }
            catch (Exception e)
            {
                // Only a failure while writing reaches here. The error line is attempted, finally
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
