/*
 * Marker attribute, usable only on classes, for commands that stream raw bytes.
 */
using System;

namespace WiFiTunesSync.Attribute
{
    [global::System.AttributeUsage(global::System.AttributeTargets.Class)]
    public class BinaryResponseAttribute : global::System.Attribute
    {
        public BinaryResponseAttribute()
        {
        }
    }
}
