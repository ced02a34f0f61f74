/*
 * Serializable exception with only a parameterless constructor, so it keeps the default message.
 */
using System;

namespace AcarsLib.Errors
{
    [Serializable]
    public class ServerErrorException : Exception
    {
        public ServerErrorException()
        {
            
        }
    }
}
