/*
 * Replies with OK and five labeled lines: OS information, current culture name, application
 * version, whether iTunes is running, and the iTunes version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using WiFiTunesSync.Util;
using iTunesLib;

namespace WiFiTunesSync.Command
{
    public class GetSystemInfoCommand : AbstractTextCommand
    {
        public override void Execute(Dictionary<string, string> reqParams, StreamWriter writer)
        {
            try
            {
                string os = StringUtils.RemoveTabAndNewLine(SystemInfoUtils.getOsInformation());
                string culture = StringUtils.RemoveTabAndNewLine(Thread.CurrentThread.CurrentCulture.Name);
                string appVersion = StringUtils.RemoveTabAndNewLine(SystemInfoUtils.getApplicationVersionName());
                bool isStart = SystemInfoUtils.isiTunesStart();
                string itVersion = null;
                // Only the iTunes version read is guarded. If the COM object cannot be created,
                // that line carries a failure prefix plus the exception message instead of
                // aborting the reply.
                try
                {
                    iTunesApp iTunes = new iTunesAppClass();
                    itVersion = StringUtils.RemoveTabAndNewLine(iTunes.Version);
                }
                catch (Exception e)
                {
                    itVersion = Strings.ACQUISITION_FAILED + StringUtils.RemoveTabAndNewLine(e.Message);
                }

                // All values are gathered before OK is written, so a failure in an unguarded call
                // yields only an error status and the end marker.
                WriteOkStatus(writer);
                writer.WriteLine(Strings.PARAMNAME_OS + os);
                writer.WriteLine(Strings.PARAMNAME_CULTURE + culture);
                writer.WriteLine(Strings.PARAMNAME_APP + appVersion);
                writer.WriteLine(Strings.PARAMNAME_IS_START + isStart);
                writer.WriteLine(Strings.PARAMNAME_IT + itVersion);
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
