/*
 * Serializable exception with no message or data; its type alone signals the condition.
 */
using System;

namespace AcarsLib.Errors
{
    [Serializable]
    public class NoItemsInQueue : Exception
    {
        public NoItemsInQueue()
        {
            
        }
    }
}
