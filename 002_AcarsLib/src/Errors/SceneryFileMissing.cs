/*
 * Serializable exception that passes its message to Exception and adds nothing else.
 */
using System;

namespace AcarsLib.Errors
{
    [Serializable]
    public class SceneryFileMissing : Exception
    {
        public SceneryFileMissing(string message):base(message)
        {

        }
    }
}
