/*
 * Packs a version into one uint and extracts the first dotted version found in text.
 */
using System.Text.RegularExpressions;

namespace ZennoRix.Tools
{
    // a bootloader version: major << 24 | minor << 16 | build
    public class FlashVer
    {
        public uint VerInt;

        public FlashVer(uint verInt)
        {
            VerInt = verInt;
        }

        // the first "major.minor[.build]" in the text
        public static FlashVer Find(string text)
        {
            Match m = Regex.Match(text, @"(\d+)\.(\d+)(?:\.(\d+))?");
            if (!m.Success)
                return new FlashVer(0);
            // A missing build counts as 0, and text without a match gives 0. "v2.5.17" gives 2 <<
            // 24 | 5 << 16 | 17, which is 0x02050011.
            uint build = m.Groups[3].Success ? uint.Parse(m.Groups[3].Value) : 0;
            return new FlashVer(uint.Parse(m.Groups[1].Value) << 24 | uint.Parse(m.Groups[2].Value) << 16 | build);
        }
    }
}
