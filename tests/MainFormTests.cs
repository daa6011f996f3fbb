/*
 * Runs the real form on a fresh wrapper for each test, with the device list cleared, and Dispose
 * releases the wrapper. Write and Read frame register access as the form does, so tests can set
 * the chip before the form loads and check it afterwards. Show raises Load, which performs the
 * initial read into the boxes.
 */
using System;
using System.Windows.Forms;
using DC2886A;
using Xunit;

namespace Tests
{
    // The main form on the wrapper from Connect, on the stand-in's default DC590 and board.
    public class MainFormTests : IDisposable
    {
        private readonly Dc590Wrapper dc590;
        private readonly OBDEREN7871 chip;

        public MainFormTests()
        {
            LibUftTests.Devices(null);
            dc590 = Dc590Wrapper.Connect(LibUftTests.BoardId);
            chip = new OBDEREN7871(dc590);
        }

        public void Dispose()
        {
            dc590.Dispose();
        }

        private static NumericUpDown Box(Form form, string name)
        {
            return (NumericUpDown)form.Controls[name];
        }

        private void Write(int register, int value)
        {
            int command = chip.writeConvert(register);
            dc590.TransmitSpiBytes((byte)command, chip.completeWrite(command, value));
        }

        private byte Read(int register)
        {
            return dc590.ReceiveSpiBytes((byte)chip.readConvert(register), 2)[0];
        }

        [Fact]
        public void ShowsWhatTheChipHolds()
        {
            // These values are set before Show, so the boxes can only match by reading the chip.
            Write(0x08, 10);
            Write(0x09, -20);
            Write(0x0A, 5);
            using (MainForm form = new MainForm(dc590, chip))
            {
                form.Show();
                Assert.Equal(10, Box(form, "designIdaclow").Value);
                Assert.Equal(-20, Box(form, "designIdachigh").Value);
                Assert.Equal(5, Box(form, "designIsetcur").Value);
                // The box keeps 5 until Read is clicked.
                Write(0x0A, -16);
                ((Button)form.Controls["readButton"]).PerformClick();
                Assert.Equal(-16, Box(form, "designIsetcur").Value);
            }
        }

        [Fact]
        public void ValuesSetLandInTheChip()
        {
            using (MainForm form = new MainForm(dc590, chip))
            {
                form.Show();
                Box(form, "designIdaclow").Value = -64;
                Box(form, "designIdachigh").Value = 63;
                // Each set raises ValueChanged, which writes at once. -64 lands as 0xC0, 63 as
                // 0x3F, and 7.5 as 0x07.
                Box(form, "designIsetcur").Value = 7.5m;
            }
            // These reads come after the form is disposed, so the writes happened when the values
            // were set.
            Assert.Equal(new byte[] { 0xC0, 0x3F, 0x07 }, new[] { Read(0x08), Read(0x09), Read(0x0A) });
        }

        [Fact]
        public void PecMismatchIsReported()
        {
            using (MainForm form = new MainForm(dc590, chip))
            {
                form.Show();
                NumericUpDown box = Box(form, "designIdachigh");
                decimal shown = box.Value;
                int command = chip.readConvert(0x09);
                byte[] data = dc590.ReceiveSpiBytes((byte)command, 2);
                // The changed data byte no longer matches its PEC, so ShowRead must leave the box
                // as it was and name 0x09 instead.
                data[0]++;
                form.ShowRead(box, command, data);
                Assert.Equal(shown, box.Value);
                Assert.Contains("0x09", form.Controls["statusLabel"].Text);
            }
        }
    }
}
