/*
 * Exception carrying only a caller-supplied message, without the Serializable attribute.
 */
using System;

namespace AcarsLib.Errors
{
    public class PrefileError : Exception
    {
        public PrefileError(string message) : base(message) { }
    }
}
