using Xunit;

namespace CurtainController.Tests
{
    public class CurtainConnectTests
    {
        /// <summary>
        /// Byte addition wraps at 256, so this checks that the last byte makes the packet total 0
        /// mod 256.
        /// </summary>
        static void AssertSumsToZero(byte[] packet)
        {
            byte sum = 0;
            foreach (byte b in packet)
                sum += b;
            Assert.Equal(0, sum);
        }

        [Fact]
        public void SinglePacketsSetOneChannelBitOrAllChannels()
        {
            var connect = new CurtainConnect();
            byte[] top2 = connect.CreateCtrlSingle(CurtainConnect.CryptCmd.cCtrlTop, 2);
            // Channel n sets bit n−1, so channel 2 gives 0x02, and 1 + 1 + 0x02 + 0xFC = 0x100
            // wraps to 0.
            Assert.Equal(new byte[] { 1, 1, 0x02, 0xFC }, top2);
            byte[] bottom4 = connect.CreateCtrlSingle(CurtainConnect.CryptCmd.cCtrlBottom, 4);
            Assert.Equal(new byte[] { 3, 1, 0x08 }, bottom4[..3]);
            AssertSumsToZero(bottom4);
            byte[] stopAll = connect.CreateCtrlSingle(CurtainConnect.CryptCmd.cCtrlStop, 0);
            // Channel 0 selects every channel, encoded as 255.
            Assert.Equal(new byte[] { 2, 1, 255 }, stopAll[..3]);
            AssertSumsToZero(stopAll);
        }

        [Fact]
        public void MultiPortPacketsCarryTheCombinedMask()
        {
            byte[] packet = new CurtainConnect().CreateCtrlMult(CurtainConnect.CryptCmd.cCtrlStop, 0x05);
            // The mask is passed through unchanged: 0x05 selects channels 1 and 3.
            Assert.Equal(new byte[] { 2, 1, 0x05 }, packet[..3]);
            AssertSumsToZero(packet);
        }

        [Theory]
        [InlineData(CurtainConnect.CryptCmd.cNone)]
        [InlineData(CurtainConnect.CryptCmd.cSaveCfg)]
        [InlineData(CurtainConnect.CryptCmd.cSchedule)]
        public void CommandsOtherThanMovesAreRefused(CurtainConnect.CryptCmd cmd)
        {
            var connect = new CurtainConnect();
            Assert.Null(connect.CreateCtrlSingle(cmd, 1));
            Assert.Null(connect.CreateCtrlMult(cmd, 1));
        }
    }
}
