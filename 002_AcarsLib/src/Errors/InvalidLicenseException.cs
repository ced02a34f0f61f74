/*
 * Serializable message exception; LicenseService and both validators throw it to reject a license.
 */
using System;

namespace AcarsLib.Errors
{
    [Serializable]
    public class InvalidLicenseException : Exception
    {
        public InvalidLicenseException(string message) : base(message) { }
    }
}
