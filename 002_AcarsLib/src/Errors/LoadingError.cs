/*
 * Exception that only carries a caller-supplied message; it is not marked Serializable.
 */
using System;

namespace AcarsLib.Errors
{
    public class LoadingError : Exception
    {
        public LoadingError(string message) : base(message) { }
    }
}
