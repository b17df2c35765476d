/*
 * Keeps a per-user text log that is emptied once per run; Write appends timestamped lines, with
 * exception details when given.
 */
using System;
using System.IO;
using System.Text;

namespace WiFiTunesSyncCommon
{
    public class Log
    {
        public static readonly string LOG_FILE_PATH;

        /// <summary>
        /// Runs once per process, before the first use of any member; the user data folder must
        /// exist before any append.
        /// </summary>
        static Log()
        {
            if( !Directory.Exists( GlobalConsts.USER_APP_DATA_DIR ) )
                Directory.CreateDirectory( GlobalConsts.USER_APP_DATA_DIR );
            LOG_FILE_PATH = Path.Combine(
                GlobalConsts.USER_APP_DATA_DIR, "WiFiTunesSync.log" );
            File.Delete( LOG_FILE_PATH );
        }

        public Log() { }

        public static void Debug( Object obj )
        {
            Debug( obj, null );
        }

        public static void Debug( Object obj, Exception ex )
        {
            string strOutput = DateTime.UtcNow.ToString(
                "yyyy-MM-dd HH:mm:ss.fff UTC" );
            strOutput += " : ";
            strOutput += ( obj == null ) ? "NULL" : obj.ToString();
            strOutput += (( ex == null ) ? String.Empty : "\n" );
            if( ex != null )
                strOutput += ex.ToString() + "\n" + ex.StackTrace;
        }

        public static void Write( Object obj )
        {
            Write( obj, null );
        }

        public static void Write( Object obj, Exception ex )
        {
            string strOutput = DateTime.UtcNow.ToString(
                "yyyy-MM-dd HH:mm:ss.fff UTC" );
            strOutput += " : ";
            strOutput += ( obj == null ) ? "NULL" : obj.ToString();
            strOutput += (( ex == null ) ? String.Empty : "\n" );
            // An exception adds its text and stack trace on the following lines, so one entry can
            // span several lines.
            if( ex != null )
                strOutput += ex.ToString() + "\n" + ex.StackTrace;

            // Locking on the type serializes appends from threads in this process so lines don't
            // interleave; the file is written as Shift-JIS text.
            lock( typeof( Log ) )
            {                
                System.IO.File.AppendAllText(
                    LOG_FILE_PATH,
                    strOutput + "\n",
                    Encoding.GetEncoding( "shift-jis" )
                );
            }
        }
    }
}
