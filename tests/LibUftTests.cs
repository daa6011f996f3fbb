/*
 * Exercises LibUFT's controller search, ID queries, port I/O and SPI calls, and then the wrapper,
 * against the device list given in the FTD2XX_DEVICES variable. Each test sets its own list
 * through Devices before its first call, so no test depends on another's devices. Judging by the
 * assertions, entries are split by ';', and each is a type, a serial and, optionally, a board ID,
 * split by ':'. The chip is used here only for command bytes and PEC values.
 */
using System;
using System.Threading.Tasks;
using DC2886A;
using LibUFT;
using Xunit;

namespace Tests
{
    // Runs LibUFT and the wrapper against the stand-in driver (stubs/ftd2xx on LD_LIBRARY_PATH).
    public class LibUftTests
    {
        /// <summary>
        /// With no device list set, Connect finds a board under this ID, as Wrapper and
        /// MainFormTests rely on.
        /// </summary>
        internal static readonly string BoardId = "OBDEREN7871,Cls,DC2886A,".PadRight(48, '-');
        /// <summary>
        /// No wrapper is needed, since only the framing arithmetic is called on it.
        /// </summary>
        private readonly OBDEREN7871 chip = new OBDEREN7871(null);

        /// <summary>
        /// Passing null removes the variable, which these tests and MainFormTests take to mean the
        /// default devices.
        /// </summary>
        internal static void Devices(string list)
        {
            Environment.SetEnvironmentVariable("FTD2XX_DEVICES", list);
        }

        [Fact]
        public void FindingControllers()
        {
            Devices("dc718:Q1;linduino:L1;dc590:D1;dc890:F1;rs232:R1;other:O1");
            string id, serial;
            int index = 0;
            // The search starts at index 0, skips dc718 at 0, finds the Linduino at 1, and leaves
            // index one past the match, at 2.
            Assert.True(Ftdi.FindController2(ref index, ControllerType.Linduino, out id, out serial));
            Assert.Equal("L1", serial);
            Assert.Equal(2, index);
            // The Linduino answers as a DC590 too; from index 2 on, the plain DC590 is next.
            Assert.True(Ftdi.FindController2(ref index, ControllerType.DC590, out id, out serial));
            Assert.Equal("D1", serial);
            // From index 3, the search returns whichever of these types comes next in the list,
            // and its ID.
            ControllerType[] types = { ControllerType.DC718, ControllerType.DC890, ControllerType.RS232, ControllerType.Unknown };
            Assert.Equal(ControllerType.DC890, Ftdi.FindController2(ref index, types, out id, out serial));
            Assert.Equal("DC890 FastDAACS CNTLR", id);
            Assert.Equal(ControllerType.RS232, Ftdi.FindController2(ref index, types, out id, out serial));
            // The "other" entry counts as Unknown. After it the list is exhausted, and None comes
            // back.
            Assert.Equal(ControllerType.Unknown, Ftdi.FindController2(ref index, types, out id, out serial));
            Assert.Equal("O1", serial);
            Assert.Equal(ControllerType.None, Ftdi.FindController2(ref index, types, out id, out serial));
            index = 0;
            Assert.Equal(ControllerType.DC718, Ftdi.FindController2(ref index, types, out id, out serial));
            Assert.Equal("Q1", serial);
#pragma warning disable 618
            index = 0;
            // The obsolete call also takes the Linduino, at 1, as the first DC590.
            Assert.True(Ftdi.FindController(ref index, ControllerType.DC590, out id, out serial));
            Assert.Equal("L1", serial);
#pragma warning restore 618
            // An empty list finds nothing.
            Devices(";");
            index = 0;
            Assert.Equal(ControllerType.None, Ftdi.FindController2(ref index, types, out id, out serial));
        }

        [Fact]
        public void Ids()
        {
            Devices("dc590:D1:A,Cls,B,;dc590:D2:A,B,C;dc590:D3:AB;dc590:D4");
            string controllerId = Ftdi.GetControllerID("D1");
            // The controller ID is 50 characters. The board ID is padded with '-', as BoardId is.
            Assert.StartsWith("USBSPI", controllerId);
            Assert.Equal(50, controllerId.Length);
            Assert.StartsWith("A,Cls,B,--", Ftdi.GetDemoBoardID("D1"));
            // Both IDs give "B", the second comma-separated field. "AB", with no comma, throws.
            Assert.Equal("B", Ftdi.GetClassID("D1"));
            Assert.Equal("B", Ftdi.GetClassID("D2"));
            Assert.Throws<HardwareException>(() => Ftdi.GetClassID("D3"));
            // No board: the one reset and retry of getID also fail, and there is no ID.
            Assert.Null(Ftdi.GetClassID("D4"));
        }

        [Fact]
        public void Port()
        {
            Devices("dc590:P1");
            // Opening an unknown serial returns null, not an exception.
            Assert.Null(Ftdi.Open("P2"));
            Assert.True(Ftdi.Reset("P1"));
            Ftdi port = Ftdi.Open("P1");
            // The port takes the value of the handle Reset closed; Reset's object must not close it
            // again.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // The 'i' command answers with the controller ID.
            port.SendString("i");
            Assert.StartsWith("USBSPI", System.Text.Encoding.ASCII.GetString(port.ReadAll()));
            port.SendString("Z");
            Assert.Equal("\n", port.ReadAllAsString());
            port.SendString("i");
            // Flush drops the reply still waiting, so ReadAll finds nothing.
            port.Flush();
            Assert.Empty(port.ReadAll());
            port.Close();
            // After Close, a read throws instead of returning no bytes.
            Assert.Throws<HardwareException>(() => port.Read(new byte[1]));
            // A device that does not answer 'Z' does not hold Flush.
            Devices("other:O1");
            using (Ftdi other = Ftdi.Open("O1"))
                Assert.True(Task.Run(() => other.Flush()).Wait(5000));
        }

        [Fact]
        public void Spi()
        {
            Devices("dc590:S1");
            Ftdi port = Ftdi.Open("S1");
            byte[] frame = chip.completeWrite(chip.writeConvert(0x08), 5);
            // The frame is the data byte and the PEC, and both bytes are reported as written.
            Assert.Equal(2, port.WriteSPIAtAddress(0x08, frame));
            int count = 2;
            // A 2-byte read returns the data and a PEC computed over the read command, not the
            // write command.
            Assert.Equal(new byte[] { 5, chip.readPec(chip.readConvert(0x08), new byte[] { 5 }) }, port.ReadSPIAtAddress(0x08, ref count));
            // The data byte 7 goes out with the PEC of 5, so the register keeps 5.
            port.WriteSPIAtAddress(0x08, new byte[] { 7, frame[1] });
            count = 1;
            Assert.Equal(new byte[] { 5 }, port.ReadSPIAtAddress(0x08, ref count));
            byte[] data = chip.completeWrite(chip.writeConvert(0x08), 6);
            // The raw form carries the command byte itself: 3 bytes, and the register becomes 6.
            Assert.Equal(3, port.SendTPPBytesSPI(new byte[] { (byte)chip.writeConvert(0x08), data[0], data[1] }));
            count = 1;
            Assert.Equal(new byte[] { 6 }, port.ReadSPIAtAddress(0x08, ref count));
            Assert.Equal(3, port.ReadTPPBytesSPI(new byte[3]));
        }

        [Fact]
        public void Wrapper()
        {
            Devices(null);
            // An unknown board ID makes Connect return null.
            Assert.Null(Dc590Wrapper.Connect("OBDEREN7871,Cls,DC9999A,".PadRight(48, '-')));
            using (Dc590Wrapper wrapper = Dc590Wrapper.Connect(BoardId))
            {
                int command = chip.writeConvert(0x09);
                // Writes 0x21 to register 0x09 through the wrapper, then reads it back with a
                // matching PEC.
                wrapper.TransmitSpiBytes((byte)command, chip.completeWrite(command, 0x21));
                command = chip.readConvert(0x09);
                byte[] data = wrapper.ReceiveSpiBytes((byte)command, 2);
                Assert.Equal(new byte[] { 0x21, chip.readPec(command, data) }, data);
            }
        }
    }
}
