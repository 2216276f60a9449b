/*
 * Exception type that only forwards a message and an optional inner exception to Exception.
 */
using System;

namespace Melradex.Shared.MelradexException
{
    public class MelradexBaseException : Exception
    {
        public MelradexBaseException(string message) : base(message)
        {
        }

        public MelradexBaseException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
