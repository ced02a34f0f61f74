/*
 * Serializable exception that only carries a caller-supplied message and adds no state.
 */
using System;

namespace AcarsLib.Errors
{
    [Serializable]
    public class ConfigMapException : Exception
    {
        public ConfigMapException(string message) : base(message) { }
    }
}
