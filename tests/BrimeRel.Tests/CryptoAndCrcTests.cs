using System.Text;
using BrimeRel.Models;
using Xunit;

namespace BrimeRel.Tests
{
    public class CryptoAndCrcTests
    {
        [Fact]
        public void SavedPasswordIsEncryptedAndReadBack()
        {
            string saved = Crypto.DESEncrypt("pässword 12", App.secretkey);

            Assert.DoesNotContain("word", saved);
            Assert.Equal("pässword 12", Crypto.DESDecrypt(saved, App.secretkey));
        }

        [Fact]
        public void FlashCrcsMatchTheExecuteFrameAndTheStandardCheckValue()
        {
            // UpgradeViewModel.SendExeCmd sends the fixed frame { length 1, 0x00, CRC 0xE1F0 }.
            byte[] exe = { 0x01, 0x00, 0xE1, 0xF0 };
            var crc = new MyCRC();

            Assert.Equal(0xE1F0u, crc.GetCRC16CCITFALSE(exe, exe[0], 1));
            Assert.Equal(0x340BC6D9ul, crc.GetCRC32JAM(Encoding.ASCII.GetBytes("123456789"), 9, 0));
        }
    }
}
