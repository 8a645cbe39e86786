/*
 * Computes reflected, table-driven CRCs. Init builds the 256-entry table and start value for one
 * code and must run before crctablefast.
 */
namespace ZennoRix.Tools
{
    // table-driven reflected CRCs: CRC-16/ARC and the usual CRC-32
    public class CRCTool
    {
        public enum CRCCode
        {
            CRC16,
            CRC_32
        }

        private readonly ulong[] table = new ulong[256];
        private ulong init;

        public void Init(CRCCode code)
        {
            ulong poly = code == CRCCode.CRC16 ? 0xA001UL : 0xEDB88320UL;
            // The final XOR reuses init, so CRC16 starts and ends with 0 while CRC_32 uses
            // 0xFFFFFFFF for both. The text "123456789" gives 0xBB3D and 0xCBF43926.
            init = code == CRCCode.CRC16 ? 0UL : 0xFFFFFFFFUL;
            for (ulong i = 0; i < 256; i++)
            {
                ulong crc = i;
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ poly : crc >> 1;
                table[i] = crc;
            }
        }

        public ulong crctablefast(byte[] data, int length)
        {
            return crctablefast(data, 0, length);
        }

        public ulong crctablefast(byte[] data, int offset, int length)
        {
            ulong crc = init;
            for (int i = offset; i < offset + length; i++)
                crc = table[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            return crc ^ init;
        }
    }
}
