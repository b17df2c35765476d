/*
 * Answers a download-speed test by writing 2,000,000 random bytes directly to the response's
 * underlying stream, in chunks whose size the client sends. It then traces how many bytes were
 * sent and how long it took.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using WiFiTunesSync.Attribute;
using WiFiTunesSyncCommon;

namespace WiFiTunesSync.Command
{
    /// <summary>
    /// ダウンロードテストを行うコマンドです。
    /// </summary>
    [BinaryResponse]
    public class TestDownloadCommand : ICommand
    {
        #region ICommand メンバ

        public void Execute(System.Collections.Generic.Dictionary<string, string> reqParams, System.IO.StreamWriter writer)
        {
            string len = reqParams[CommonConst.Strings.CommandKey.TEST_DOWNLOAD_REQ_PARAM_LENGTH];
            // A missing parameter throws KeyNotFoundException and a non-numeric one throws from
            // int.Parse; both propagate to the caller.
            int bufferSize = int.Parse(len);
            Log.Write("ダウンロードテスト開始。バッファサイズ = " + bufferSize);
            DateTime start = DateTime.Now;

            int totalLen = 2 * 1000 * 1000;
            if (bufferSize <= 0)
            {
                throw new ArgumentOutOfRangeException(CommonConst.Strings.CommandKey.TEST_DOWNLOAD_REQ_PARAM_LENGTH);
            }
            // Example: a size of 300000 gives six writes of 300000 and a last one of 200000,
            // totalling 2,000,000. Any size above 2,000,000 becomes one write.
            bufferSize = Math.Min(bufferSize, totalLen);

            BufferedStream bs = new BufferedStream(writer.BaseStream, bufferSize);
            int restRequestLength = totalLen;
            int sendLength = 0;
            while (restRequestLength > 0)
            {
                int writeSize = Math.Min(bufferSize, restRequestLength);
                byte[] buf = new byte[writeSize];
                Random tmp = new Random();
                tmp.NextBytes(buf);

                bs.Write(buf, 0, writeSize);
                restRequestLength -= bufferSize;
                sendLength += writeSize;
            }
            bs.Flush();
            Trace.WriteLine("送信したバイナリーデータサイズ : " + sendLength);
            Trace.WriteLine("所要時間 : " + (DateTime.Now - start));
        }

        #endregion
    }
}
