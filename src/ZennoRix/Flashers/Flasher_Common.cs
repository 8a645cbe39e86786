/*
 * Defines the exception type that the flashing code throws and catches to report failures.
 */
using System;

namespace ZennoRix.Flashers
{
    public class FlasherException : Exception
    {
        public FlasherException(string message)
            : base(message)
        {
        }
    }
}
