namespace BrimeRel.Models
{
    /// <summary>The CRCs of the BLE module's bootloader (firmware upload, UpgradeViewModel).</summary>
    public class MyCRC
    {
        /// <summary>CRC-16/CCITT-FALSE (polynomial 0x1021, initial 0xFFFF, no reflection, no final xor) of length bytes from offset.</summary>
        public uint GetCRC16CCITFALSE(byte[] data, int length, int offset)
        {
            uint crc = 0xFFFF;
            for (int i = offset; i < offset + length; i++)
            {
                crc ^= (uint)data[i] << 8;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x8000) != 0 ? ((crc << 1) ^ 0x1021) & 0xFFFF : (crc << 1) & 0xFFFF;
                }
            }
            return crc;
        }

        /// <summary>CRC-32/JAMCRC (reflected polynomial 0xEDB88320, initial 0xFFFFFFFF, no final xor) of length bytes from offset.</summary>
        public ulong GetCRC32JAM(byte[] data, int length, int offset)
        {
            uint crc = 0xFFFFFFFF;
            for (int i = offset; i < offset + length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                }
            }
            return crc;
        }
    }
}
