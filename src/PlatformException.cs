/*
 * Exception that carries a numeric status together with its message.
 */
using System;

namespace Talvenix.Agent
{
    public class PlatformException : Exception
    {
        public int Status;
        public PlatformException(int status, string message) : base(message) { Status = status; }
    }
}
