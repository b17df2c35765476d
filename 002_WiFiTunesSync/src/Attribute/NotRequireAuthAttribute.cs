/*
 * Empty marker attribute, usable only on classes, carrying no data of its own.
 */
using System;

namespace WiFiTunesSync.Attribute
{
    [global::System.AttributeUsage(global::System.AttributeTargets.Class)]
    public class NotRequireAuthAttribute : global::System.Attribute
    {
        public NotRequireAuthAttribute()
        {
        }
    }
}
