/*
 * Serializable exception that only carries a caller-supplied message.
 */
using System;

namespace AcarsLib.Errors
{
    [Serializable]
    public class ValidationError : Exception
    {
        public ValidationError(string message) : base(message) { }
    }
}
