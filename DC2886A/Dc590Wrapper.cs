/*
 * Finds a DC590 controller whose demo board ID matches a given string, opens it, and exchanges SPI
 * bytes with it as hex-text command strings. Connect walks the controllers by index and returns
 * the first match, or null when the search ends without one. Transmit and receive both start with
 * the address as two hex digits and end the command with 'X'.
 */
using LibUFT;
using System;
using System.Text;

namespace DC2886A
{
    public class Dc590Wrapper : IDisposable
    {
        private Ftdi ftdi;

        private Dc590Wrapper(Ftdi ftdi)
        {
            this.ftdi = ftdi;
        }
        
        public static Dc590Wrapper Connect(string demoId)
        {
            int index = 0;
            string description = "";
            string serialNum = "";
            while (Ftdi.FindController2(ref index, ControllerType.DC590, out description, out serialNum))
            {
                try
                {
                    // If an ID is shorter than 48 characters, Substring throws, and the empty
                    // catch skips that controller.
                    if (Ftdi.GetDemoBoardID(serialNum).Substring(0, 48) == demoId)
                        return new Dc590Wrapper(Ftdi.Open(serialNum, 100, 50));
                }
                catch { }
            }
            return null;
        }

        public void Dispose()
        {
            ftdi.Dispose();
        }

        public void SetReadTimeout(int timeout)
        {
            ftdi.SetTimeout(timeout);
        }

        public byte[] ReceiveSpiBytes(byte address, int numBytes)
        {
            // SPI and Address and Set Data to Read and End
            ftdi.SendString("MSxS" + address.ToString("X2") + new string('R', numBytes) + "X");
            // Two hex characters come back per requested byte, e.g. numBytes 2 expects "1A03",
            // which parses to {0x1A, 0x03}.
            string result = ftdi.ReceiveString(numBytes * 2);

            byte[] bytes = new byte[numBytes];
            // The loop is bounded by the reply length, so a short reply leaves the trailing bytes
            // zero.
            for (int i = 0; i < result.Length / 2; i++)
            {
                bytes[i] = byte.Parse(result.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber);
            }
            return bytes;
        }

        public void TransmitSpiBytes(byte address, byte[] data)
        {
            // For example, address 0x12 with data {0xAB} sends "MSxS12SABX".
            StringBuilder str = new StringBuilder("MSxS" + address.ToString("X2"));
            foreach(byte b in data)
            {
                str.Append("S" + b.ToString("X2"));
            }
            str.Append("X");
            ftdi.SendString(str.ToString());
        }
    }
}
