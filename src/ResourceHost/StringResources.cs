/*
 * Maps integer ids to fixed message texts and fragments in a static dictionary that GetString
 * reads.
 */
using System.Collections.Generic;

namespace ResourceHost
{
    // the library's strings, by the ids its code asks for
    public static class StringResources
    {
        /// <summary>
        /// Ids are sparse and their order says nothing about meaning. 1334, 1492 and 1700 share one
        /// text, and some entries are bare fragments such as line endings and parentheses that
        /// callers join into messages.
        /// </summary>
        private static readonly Dictionary<int, string> strings = new Dictionary<int, string>
        {
            { 0, "Preparing the device for writing failed" },
            { 84, "Writing the firmware failed" },
            { 812, "+++" },
            { 984, "\r" },
            { 1218, "\n" },
            { 1224, " (" },
            { 1232, ")" },
            { 1238, "Setting the FTDI timeouts failed" },
            { 1290, "Closing the FTDI device failed" },
            { 1334, "FTDI device is not open" },
            { 1388, "Reading the FTDI queue status failed" },
            { 1432, "Purging the FTDI receive buffer failed" },
            { 1492, "FTDI device is not open" },
            { 1548, "Reading from the FTDI device failed" },
            { 1572, "Reading from the FTDI device timed out" },
            { 1608, "No answer line from the device" },
            { 1700, "FTDI device is not open" },
            { 1752, "Writing to the FTDI device failed" },
            { 1812, "AT" },
            { 1956, "Command " },
            { 2008, " failed with status " },
            { 2016, " (value " },
            { 2022, "Unexpected answer from the device" },
            { 2096, "No bootloader version in the answer \"" },
            { 2188, "\"" },
        };

        public static string GetString(int id)
        {
            // An id missing from the table throws KeyNotFoundException rather than returning null.
            return strings[id];
        }
    }
}
