using System.Text;
using tormetra;
using Xunit;

namespace ElectronicFundTransfer.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void CalcCRC_WritesCrc16ArcHighByteFirstAtTheCheckPosition()
        {
            // A leading byte outside the range and two check slots after it: CRC-16/ARC of
            // "123456789" is 0xBB3D.
            byte[] frame = Encoding.ASCII.GetBytes("\u0002123456789\0\0");

            // Index 1 skips the leading byte, and the CRC lands high byte first in the two slots
            // after the nine digits.
            Assert.Equal(0, utils.iCTRL_CalcCRC(ref frame, 1, 10));

            Assert.Equal(0xBB, frame[10]);
            Assert.Equal(0x3D, frame[11]);
        }

        [Fact]
        public void TextToHex_GivesTwoDigitsACharacter()
        {
            Assert.Equal("41 62 20", utils.ConvertToHex("Ab "));
            Assert.Equal("41-62", utils.StrToHex("Ab", '-'));
            Assert.Equal("4162", utils.StrToHex("Ab", (char)0));
            // Padded with spaces to the length, or cut to it.
            Assert.Equal("416220", utils.CharToHex("Ab", 3));
            Assert.Equal("41", utils.CharToHex("Ab", 1));
        }

        [Fact]
        public void HexToText_ReadsPairs()
        {
            // Spaces between pairs are skipped, and either letter case is read.
            Assert.Equal(new byte[] { 0x0A, 0x1B, 0xFF }, utils.HexStringToByteArray("0A 1Bff"));
            // Exactly 16 pairs are read, and pairs outside the printable range give nothing.
            Assert.Equal("JOHN DOE 1234567", utils.HexToChar("4A4F484E20444F4520313233343536370A"));
            // Fourteen "00" pairs give nothing, leaving 41 and 42 as the first and sixteenth
            // pairs.
            Assert.Equal("AB", utils.HexToChar("41" + new string('0', 28) + "42"));
        }

        [Fact]
        public void HexToDec_ReadsUnsignedHex()
        {
            Assert.Equal("31", utils.HexToDec("1F"));
            Assert.Equal("65535", utils.HexToDec("ffff"));
            // Eight digits are read unsigned, and empty input gives "0".
            Assert.Equal("4294967295", utils.HexToDec("FFFFFFFF"));
            Assert.Equal("0", utils.HexToDec(""));
        }

        [Fact]
        public void SplitString_DropsEmptyPieces()
        {
            // The double comma and the outer spaces would otherwise leave empty pieces.
            Assert.Equal(new[] { "a", "b", "c" }, utils.SplitString(" a,,b c ", new[] { ',', ' ' }));
        }

        [Fact]
        public void ExecuteCommand_ReturnsTheOutputOrTheFailure()
        {
            utils u = new utils();

            Assert.Equal("hello EDC\n", u.ExecuteCommand(new utils.CommandObject("echo", "hello EDC", "")));
            // The third argument is the working directory, which pwd prints.
            Assert.Equal("/\n", u.ExecuteCommand(new utils.CommandObject("pwd", "", "/")));

            // A program that cannot be started yields failure text instead of an exception.
            string failure = u.ExecuteCommand(new utils.CommandObject("no-such-program-edc", "", ""));
            Assert.NotEqual("", failure.Trim());
        }
    }
}
