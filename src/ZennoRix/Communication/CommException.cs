/*
 * Declares the communication errors, with timeouts as a CommException subtype so that catching
 * CommException also catches them, plus a packet-checker interface.
 */
using System;

namespace ZennoRix.Communication
{
    public interface IPacketChecker
    {
        byte[] parse(byte[] packet);
        byte[] prepare(byte[] packet);
    }

    public class CommException : Exception
    {
        public CommException(string message)
            : base(message)
        {
        }
    }

    public class CommTimeoutException : CommException
    {
        public CommTimeoutException()
            : base("Timed out")
        {
        }
    }
}
