/*
 * Copies bytes from inStream into stream through a BufferedStream, in chunks no bigger than
 * writeBufferSize, and returns the number of bytes written.
 */
using System;
using System.Linq;
using System.IO;
using System.Diagnostics;
using WiFiTunesSyncCommon;

namespace WiFiTunesSync.Util
{
    public class IOUtils
    {

        public IOUtils()
        {
        }

        public static int FileToStream(Stream inStream, Stream stream, int writeBufferSize)
        {
            BufferedStream bstream = new BufferedStream(stream, writeBufferSize);

            // Reading Length requires a stream that supports it, and the value is cast to int.
            // With a Length of 10000 and a buffer of 4096, the chunks are 4096, 4096 and 1808.
            int toBeSent = (int)inStream.Length;
            int read;
            int remains = toBeSent;
            TimeSpan copy = new TimeSpan(0);
            int writes = 0;

            while (remains > 0)
            {
                int toBeReadSize = Math.Min(writeBufferSize, remains);

                byte[] bytes = new Byte[toBeReadSize];

                read = inStream.Read(bytes, 0, toBeReadSize);
                bstream.Write(bytes, 0, read);

                remains -= read;
                writes += read;
            }


            // The BufferedStream is flushed but not disposed, so the target stream stays open for
            // the caller.
            bstream.Flush();

            Log.Debug("ストリーム処理時間 : " + copy);

            return writes;
        }
    }
}
