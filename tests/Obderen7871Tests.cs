using System.Windows.Forms;
using DC2886A;
using LibUFT;
using Xunit;

// The tests share the stand-in driver's device state, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class Obderen7871Tests
    {
        private readonly OBDEREN7871 chip = new OBDEREN7871(null);

        [Fact]
        public void CommandsAndPec()
        {
            Assert.Equal(0x11, chip.readConvert(0x08));
            Assert.Equal(0x10, chip.writeConvert(0x08));
            // CRC-8, x^8+x^2+x+1, seed 0x41, over 0x10 then 0x05, worked by hand: 0xB0, then 0x02.
            Assert.Equal(new byte[] { 0x05, 0x02 }, chip.completeWrite(0x10, 5));
            Assert.Equal(0x02, chip.readPec(0x10, new byte[] { 0x05 }));
            Assert.Equal(0x0B, chip.readPec(0x10, new byte[] { 0x06 }));
            // A negative value goes out as its two's complement byte, with the PEC of that byte.
            Assert.Equal(new byte[] { 0xFB, chip.readPec(0x10, new byte[] { 0xFB }) }, chip.completeWrite(0x10, -5));
            Assert.Equal(new byte[] { 0xC8, chip.readPec(0x10, new byte[] { 0xC8 }) }, chip.completeWrite(0x10, 200));
        }

        [Theory]
        [InlineData("designIdachigh", -2.5, -3, 0)]
        [InlineData("other", 1.25, 1.25, 2)]
        [InlineData("other", 1.2, 1.2, 1)]
        [InlineData("other", 3, 3, 0)]
        public void AdjustDecimal(string name, double value, double expected, int places)
        {
            using (NumericUpDown box = new NumericUpDown { Name = name, Minimum = -100, Maximum = 100, DecimalPlaces = 0 })
            {
                box.Value = (decimal)value;
                Assert.Equal((decimal)expected, chip.adjustDecimal(box));
                Assert.Equal(places, box.DecimalPlaces);
            }
        }

        [Fact]
        public void FromHexBytes()
        {
            Assert.Equal(0xAF, Ftdi.FromHexBytes((byte)'A', (byte)'f'));
            Assert.Equal(0x10, Ftdi.FromHexBytes((byte)'1', (byte)'G'));
        }
    }
}
