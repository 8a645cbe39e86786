namespace Channels
{
    // a link to a device in bootloader mode: the flasher writes a packet and reads the answer
    interface CommChannel
    {
        /// <summary>
        /// returns whether the link is open after the call.
        /// </summary>
        bool Open();
        void Close();
        void Write(byte[] data);
        /// <summary>
        /// callers treat a null or empty result as no reply.
        /// </summary>
        byte[] Read(int timeout);
    }
}
