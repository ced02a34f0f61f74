/*
 * Serializable message exception the validators throw when their HTTP request fails.
 */
using System;

namespace AcarsLib.Errors
{
    [Serializable]
    public class LicenseRequestError : Exception
    {
        public LicenseRequestError(string message) : base(message) { }
    }
}
