/*
 * An Exception subclass offering only the parameterless and message constructors.
 */
using System;

namespace RimWorldRemoteStoryteller.Net
{
    public class HandlerException : Exception
    {
        public HandlerException() { }

        public HandlerException(string message) : base(message) { }
    }
}
