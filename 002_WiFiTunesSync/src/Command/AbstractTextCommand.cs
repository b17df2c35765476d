/*
 * Base for text-response commands: a reply is a status line, then data lines, closed by
 * EndCommand's end marker. Subclasses call these helpers in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WiFiTunesSync.Util;

namespace WiFiTunesSync.Command
{
    public abstract class AbstractTextCommand : ICommand
    {
        public abstract void Execute(Dictionary<string, string> reqParams, StreamWriter writer);

        protected void WriteStatus(StreamWriter writer, string status)
        {
            writer.WriteLine(Strings.STATUS_PREF + status);
        }

        protected void WriteOkStatus(StreamWriter writer)
        {
            writer.WriteLine(Strings.STATUS_OK);
        }

        /// <summary>
        /// Newlines are stripped from the exception text and the stack trace so the error stays on
        /// one status line.
        /// </summary>
        protected void WriteErrorStatus(StreamWriter writer, Exception e)
        {
            writer.WriteLine(Strings.STATUS_ERROR
                + StringUtils.RemoveNewLine(e.ToString())
                + Strings.STATUS_STACKTRACE
                + StringUtils.RemoveNewLine(e.StackTrace));
        }

        /// <summary>
        /// Call once per reply, usually from finally. The flush pushes buffered lines to the
        /// client.
        /// </summary>
        protected void EndCommand(StreamWriter writer)
        {
            writer.WriteLine(Strings.STATUS_END);
            writer.Flush();
        }
    }
}
