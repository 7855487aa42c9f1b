using Power_Quality_Analyser;
using Xunit;

namespace QUAVOTEC.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void AddCRC_GivesModbusCrcOfAllButTheLastTwoBytes_LowByteFirst()
        {
            // Published Modbus RTU vector: read one holding register at 0 from slave 1.
            Assert.Equal(new byte[] { 0x84, 0x0A }, CRC16.AddCRC(new byte[] { 1, 3, 0, 0, 0, 1, 0, 0 }, 0));
            // The "3200" handshake, as SendDataToSerial frames it.
            Assert.Equal(new byte[] { 0x6B, 0x7C }, CRC16.AddCRC(new byte[] { 1, 3, 0, 1, 0x55, 0x77, 0, 0 }, 0));
        }

        [Fact]
        public void ByteToBits_ElementIIsBitI()
        {
            // Status byte 0x11: high voltage (bit 0) and low battery (bit 4).
            Assert.Equal(new[] { true, false, false, false, true, false, false, false }, Utils.ByteToBits(0x11));
        }
    }
}
