/*
 * Exception raised by Updater.UpdateFiles when applying an update fails and a rollback was
 * attempted.
 */
using System;

namespace WiFiTunesSyncCommon
{
    public class UpdateFailedException : Exception
    {
        public UpdateFailedException( string message ) : base( message ) { }
        public UpdateFailedException( string message, Exception innerException ) :
            base( message, innerException ) { }
    }
}
