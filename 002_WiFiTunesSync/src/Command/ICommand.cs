/*
 * Contract for commands that read request parameters and write a response.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace WiFiTunesSync.Command
{
    public interface ICommand
    {
        void Execute(Dictionary<String, String> reqParams, StreamWriter writer);
    }
}
