/*
 * Exception that SimManager catches around sim client calls; Message returns the string passed in,
 * or null from the parameterless constructor.
 */
using System;

namespace Acars.SimClient
{
    [Serializable]
    public class SimClientError : Exception
    {
        public SimClientError()
        {
        }

        public SimClientError(string message)
        {
            Message = message;
        }

        public SimClientError(string message, Exception innerException) : base(message, innerException)
        {
            Message = message;
        }

        public override string Message { get; }
    }
}
