using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Threading;

namespace LibUFT
{
    /// <summary>
    /// Exception for UFT hardware errors
    /// </summary>
    public class HardwareException : ApplicationException
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public HardwareException()
            : base()
        { }

        /// <summary>
        /// Constructor with error message
        /// </summary>
        /// <param name="msg">Error message</param>
        public HardwareException(string msg)
            : base(msg)
        { }

        /// <summary>
        /// Constructor with error message and inner exception.
        /// </summary>
        /// <param name="msg">Error message</param>
        /// <param name="inner">Inner exception</param>
        public HardwareException(string msg, Exception inner)
            : base(msg, inner)
        { }
    }

    /// <summary>
    /// Class for reading and writing from hardware devices.
    /// </summary>
    public class Ftdi : IDisposable
    {
        /// <summary>
        /// Set to true when the GC finalizes the port
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// The handle to the open port
        /// </summary>
        private IntPtr handle;

        /// <summary>
        /// Saves the last read timeout set in microseconds
        /// </summary>
        private uint readTimeOut;

        /// <summary>
        /// Saves the last write timeout set in microseconds
        /// </summary>
        private uint writeTimeOut;

        /// <summary>
        /// The available baud rates for FTDI par
        /// </summary>
        private const uint FT_BAUD_300 = 300;
        private const uint FT_BAUD_600 = 600;
        private const uint FT_BAUD_1200 = 1200;
        private const uint FT_BAUD_2400 = 2400;
        private const uint FT_BAUD_4800 = 4800;
        private const uint FT_BAUD_9600 = 9600;
        private const uint FT_BAUD_14400 = 14400;
        private const uint FT_BAUD_19200 = 19200;
        private const uint FT_BAUD_38400 = 38400;
        private const uint FT_BAUD_57600 = 57600;
        private const uint FT_BAUD_115200 = 115200;
        private const uint FT_BAUD_230400 = 230400;
        private const uint FT_BAUD_460800 = 460800;
        private const uint FT_BAUD_921600 = 921600;

        /// <summary>
        /// Possible data bit length
        /// </summary>
        private const byte FT_BITS_8 = 8;
        private const byte FT_BITS_7 = 7;

        /// <summary>
        /// Possible stop bit length
        /// </summary>
        private const byte FT_STOP_BITS_1 = 0;
        private const byte FT_STOP_BITS_2 = 2;

        /// <summary>
        /// Possible parity modes
        /// </summary>
        private const byte FT_PARITY_NONE = 0;
        private const byte FT_PARITY_ODD = 1;
        private const byte FT_PARITY_EVEN = 2;
        private const byte FT_PARITY_MARK = 3;
        private const byte FT_PARITY_SPACE = 4;

        /// <summary>
        /// Possible flow control types
        /// </summary>
        private const ushort FT_FLOW_NONE = 0;
        private const ushort FT_FLOW_RTS_CTS = 0x0100;
        private const ushort FT_FLOW_DTR_DSR = 0x0200;
        private const ushort FT_FLOW_XON_XOFF = 0x0400;

        /// <summary>
        /// Values passed to FT_ListDevices
        /// </summary>
        private const uint FT_LIST_NUMBER_ONLY = 0x80000000;
        private const uint FT_LIST_BY_INDEX = 0x40000000;

        /// <summary>
        /// Flags checked against in FT_OpenEx
        /// </summary>
        private const uint FT_OPEN_BY_DESCRIPTION = 2;
        private const uint FT_OPEN_BY_SERIAL_NUMBER = 1;

        /// <summary>
        /// IDs of the USB interface on DC890/DC590 etc.
        /// </summary>
        private const String CTLID590 = "USB SERIAL CONTROLLER";
        /// <summary>
        /// Both controller kinds report the same USB description, so only the reply to the 'i'
        /// command can tell them apart.
        /// </summary>
        private const String CTLID718 = "USB SERIAL CONTROLLER";
        private const String CTLID890 = "DC890 FastDAACS CNTLR";
        private const String CTLIDRS232 = "OBDEREN ONBOARD RS232 CNTLR";

        /// <summary>
        /// Purge flags
        /// </summary>
        private const uint FT_PURGE_RX = 1;
        private const uint FT_PURGE_TX = 2;

        /// <summary>
        /// Max controller ID size (atmega168 controllers)
        /// </summary>
        private const int MAXID = 50;

        /// <summary>
        /// Controller ID buffer size
        /// </summary>
        private const int IDBUFF = 20;

        /// <summary>
        /// Buffer size for serial number found via FT_ListDevices
        /// </summary>
        private const int SNBUFF = 12;
        /// <summary>
        /// Twelve is the length of the user-area string compared in FindController2.
        /// </summary>
        private const int LINDUINO_UA_BUFF = 12;

        /// <summary>
        /// Provides access to the list of available devices
        /// </summary>
        /// <param name="NDev">Number of devices</param>
        /// <param name="Arg2"></param>
        /// <param name="Flags"></param>
        [DllImport("ftd2xx.dll")]
        private static extern int FT_ListDevices(ref int NDev, IntPtr Arg2, uint Flags);

        /// <summary>
        /// Provides access to the list of available devices
        /// </summary>
        /// <param name="DevIdx">Device index</param>
        /// <param name="ID">Result</param>
        /// <param name="Flags"></param>
        [DllImport("ftd2xx.dll")]
        private static extern int FT_ListDevices(IntPtr DevIdx, StringBuilder ID, uint Flags);

        /// <summary>
        /// Opens the port by index
        /// </summary>
        /// <param name="Index">The index of the port to open</param>
        /// <param name="Handle">The returned handle</param>
        /// <returns>Error code, 0 if successful</returns>
        [DllImport("ftd2xx.dll")]
        private static extern int FT_Open(UInt32 Index, ref System.IntPtr Handle);

        /// <summary>
        /// Open based on a hardware description
        /// </summary>
        /// <param name="DevString"></param>
        /// <param name="Flags"></param>
        /// <param name="Handle"></param>
        /// <returns></returns>
        [DllImport("ftd2xx.dll")]
        private static extern int FT_OpenEx(string DevString, UInt32 Flags, ref IntPtr Handle);

        /// <summary>
        /// Set event and error characters
        /// </summary>
        /// <param name="Handle">The port handle</param>
        /// <param name="EventCh">The event character</param>
        /// <param name="EventChEn">Enable event character</param>
        /// <param name="ErrorCh">The error character</param>
        /// <param name="ErrorChEn">Enable error character.</param>
        /// <returns></returns>
        [DllImport("ftd2xx.dll")]
        private static extern int FT_SetChars(IntPtr Handle, byte EventCh, byte EventChEn, byte ErrorCh, byte ErrorChEn);

        /// <summary>
        /// Set read and write timeout
        /// </summary>
        /// <param name="Handle">The port handle</param>
        /// <param name="ReadTimeout">The read timeout in microseconds</param>
        /// <param name="WriteTimeout">The write timeout in microseconds</param>
        /// <returns></returns>
        [DllImport("ftd2xx.dll")]
        private static extern int FT_SetTimeouts(IntPtr Handle, UInt32 ReadTimeout, UInt32 WriteTimeout);

        /// <summary>
        /// Resets ports during failed serial number read
        /// </summary>
        /// <param name="Handle"></param>
        /// <param name="Mask"></param>
        /// <returns></returns>
        [DllImport("ftd2xx.dll")]
        private static extern int FT_Purge(IntPtr Handle, UInt32 Mask);

        /// <summary>
        /// Read from the port
        /// </summary>
        /// <param name="Handle">The port handle</param>
        /// <param name="Buffer">Array to which data is written</param>
        /// <param name="BytesToRead">The number of bytes to read</param>
        /// <param name="BytesReturned">The number of bytes read</param>
        /// <returns></returns>
        [DllImport("ftd2xx.dll")]
        private static extern int FT_Read(IntPtr Handle, byte[] Buffer, UInt32 BytesToRead, ref UInt32 BytesReturned);

        /// <summary>
        /// Write to the port
        /// </summary>
        /// <param name="Handle">The port handle</param>
        /// <param name="Buffer">Array with data to write</param>
        /// <param name="BytesToWrite">The number of bytes to write</param>
        /// <param name="BytesWritten">The number of bytes written</param>
        /// <returns></returns>
        [DllImport("ftd2xx.dll")]
        private static extern int FT_Write(IntPtr Handle, byte[] Buffer, UInt32 BytesToWrite, ref UInt32 BytesWritten);

        /// <summary>
        /// Close the port
        /// </summary>
        /// <param name="Handle">The port handle</param>
        /// <returns></returns>
        [DllImport("ftd2xx.dll")]
        private static extern int FT_Close(IntPtr Handle);

        /// <summary>
        /// Determines the amount of data in the input buffer.
        /// </summary>
        /// <param name="Handle">The port handle</param>
        /// <param name="AmountInRxQueue"></param>
        /// <param name="AmountInTxQueue"></param>
        /// <param name="EventStatus"></param>
        /// <returns></returns>
        [DllImport("ftd2xx.dll")]
        private static extern int FT_GetStatus(IntPtr Handle, ref UInt32 AmountInRxQueue, ref UInt32 AmountInTxQueue, ref UInt32 EventStatus);

        /// <summary>
        /// Sets the port baud rate
        /// </summary>
        /// <param name="Handle">The port handle</param>
        /// <param name="BaudRate">The new baud rate</param>
        /// <returns></returns>
        [DllImport("ftd2xx.dll")]
        private static extern int FT_SetBaudRate(IntPtr Handle, UInt32 BaudRate);

        /// <summary>
        /// Set port data characteristics (word length, stop bits, parity)
        /// </summary>
        /// <param name="Handle">The port handle</param>
        /// <param name="WordLength">Word length in bits</param>
        /// <param name="StopBits">Stop bits</param>
        /// <param name="Parity">Parity</param>
        /// <returns></returns>
        [DllImport("ftd2xx.dll")]
        private static extern int FT_SetDataCharacteristics(IntPtr Handle, byte WordLength, byte StopBits, byte Parity);

        /// <summary>
        /// Set the port flow control
        /// </summary>
        /// <param name="Handle">The port handle</param>
        /// <param name="FlowControl">The flow control type</param>
        /// <param name="XonChar">Xon character</param>
        /// <param name="XoffChar">Xoff character</param>
        /// <returns></returns>
        [DllImport("ftd2xx.dll")]
        private static extern int FT_SetFlowControl(IntPtr Handle, ushort FlowControl, byte XonChar, byte XoffChar);

        /// <summary>
        /// Cycle USB port. 
        /// </summary>
        /// <param name="Handle">The port handle</param>
        /// <returns></returns>
        [DllImport("ftd2xx.dll")]
        private static extern int FT_CyclePort(IntPtr Handle);

        /// <summary>
        /// Read user area in eeprom
        /// </summary>
        /// <param name="Handle"></param>
        /// <param name="Data"></param>
        /// <param name="DataLen"></param>
        /// <param name="BytesRead"></param>
        /// <returns></returns>
        [DllImport("ftd2xx.dll")]
        private static extern int FT_EE_UARead(IntPtr Handle, StringBuilder Data, UInt32 DataLen, ref uint BytesRead);

        /// <summary>
        /// Set DTR
        /// </summary>
        /// <param name="Handle"></param>
        /// <returns></returns>
        [DllImport("ftd2xx.dll")]
        private static extern int FT_SetDtr(IntPtr Handle);

        /// <summary>
        /// Clear DTR
        /// </summary>
        /// <param name="Handle"></param>
        /// <returns></returns>
        [DllImport("ftd2xx.dll")]
        private static extern int FT_ClrDtr(IntPtr Handle);

        /// <summary>
        /// Standard FTDI error strings. Index corresponds to enum in FTD2XX.h
        /// </summary>
        private static readonly String[] errors = 
        { 
			"OK",
			"Invalid handle",
			"Device not found",
			"Device not opened",
			"IO error",
			"Insufficient resources",
			"Invalid parameter",
			"Invalid baud rate",
			"Device not opened for erase",
			"Device not opened for write",
			"Failed to write device",
			"EEPROM read failed",
			"EEPROM write failed",
			"EEPROM erase failed",
			"EEPROM not present",
			"EEPROM not programmed",
			"Invalid arguments",
			"Not supported",
			"Unknown error"
		};

        /// <summary>
        /// Closes the port during garbage collection
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // The port is already closed, so finalization has nothing left to do.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Destructor calls Dispose
        /// </summary>
        ~Ftdi()
        {
            // The handle is unmanaged, so the finalizer also closes the port.
            Dispose(false);
        }

        /// <summary>
        /// Internal dispose method. Closes the port.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // Guards against closing twice when both Dispose and the finalizer run.
            if (disposed) return;
            Close();
            disposed = true;
        }

        /// <summary>
        /// Searches for specified controller type
        /// </summary>
        /// <param name="index">Start search at this index</param>
        /// <param name="type">The controller type desired</param>
        /// <param name="id">Controller id string, valid only when we find a controller</param>
        /// <param name="serialNum">Valid only when we find a controller</param>
        /// <returns>True if found</returns>
        [Obsolete("For new development use FindController2")]
        public static bool FindController(ref int index, ControllerType type, out string id, out string serialNum)
        {
            // True only when the single requested type is the one found.
            ControllerType ct = FindController(ref index, new ControllerType[] { type }, out id, out serialNum);
            return (type == ct);
        }

        /// <summary>
        /// Returns the first listed device from index on that matches one of the types, or None.
        /// </summary>
        [Obsolete("For new development use FindController2")]
        public static ControllerType FindController(ref int index, ControllerType[] types, out string id, out string serialNum)
        {

            id = "";
            serialNum = "";

            int count = 0;

            // Get the number of devices
            if (FT_ListDevices(ref count, IntPtr.Zero, FT_LIST_NUMBER_ONLY) != 0 || count == 0)
                return ControllerType.None;   // call failed or no connected devices

            // Search for the controller
            for (int i = index; i < count; i++)
            {
                // Get the controller ID
                IntPtr pId = new IntPtr(i);
                StringBuilder sb = new StringBuilder(MAXID);
                // With FT_LIST_BY_INDEX, the second flag picks what is written: the description
                // here, the serial number below.
                if (FT_ListDevices(pId, sb, FT_LIST_BY_INDEX | FT_OPEN_BY_DESCRIPTION) == 0)
                {
                    id = sb.ToString();

                    // Get the device serial number. Used to open later
                    StringBuilder sbser = new StringBuilder(SNBUFF);
                    FT_ListDevices(pId, sbser, FT_LIST_BY_INDEX | FT_OPEN_BY_SERIAL_NUMBER);
                    serialNum = sbser.ToString();

                    if (hasType(types, ControllerType.DC590) && id == CTLID590)
                    {
                        // Check for DC590 controller
                        IntPtr pHandle = System.IntPtr.Zero;
                        FT_Open((UInt32)i, ref pHandle);
                        FT_SetBaudRate(pHandle, FT_BAUD_115200);
                        // Configures 115200 baud, 8 data bits, one stop bit, no parity and no flow
                        // control. The port is then closed so getID can reopen it by serial
                        // number.
                        FT_SetDataCharacteristics(pHandle, FT_BITS_8, FT_STOP_BITS_1, FT_PARITY_NONE);
                        FT_SetFlowControl(pHandle, FT_FLOW_NONE, 0, 0);
                        FT_Close(pHandle);
                        string ctlid = getID(serialNum, false, true);
                        // getID returns non-null only after reading all MAXID (50) bytes, so
                        // Substring(0, 6) is always in range.
                        if (ctlid != null && ctlid.Substring(0, 6) == "USBSPI")
                        {
                            return ControllerType.DC590;
                        }
                    }
                    if (hasType(types, ControllerType.DC718) && id == CTLID718)
                    {
                        // Check for DC718 controller
                        string ctlid = getID(serialNum, false, true);
                        if (ctlid != null && ctlid.Substring(0, 6) == "QUDATS")
                        {
                            return ControllerType.DC718;
                        }
                    }
                    if (hasType(types, ControllerType.DC890) && id == CTLID890)
                    {
                        return ControllerType.DC890;
                    }
                    if (hasType(types, ControllerType.RS232) && id == CTLIDRS232)
                    {
                        return ControllerType.RS232;
                    }
                    if (hasType(types, ControllerType.Unknown))
                    {
                        return ControllerType.Unknown;
                    }
                }
            }
            return ControllerType.None;
        }

        /// <summary>
        /// Searches for specified controller type
        /// </summary>
        /// <param name="index">Start search at this index</param>
        /// <param name="type">The controller type desired</param>
        /// <param name="id">Controller id string, valid only when we find a controller</param>
        /// <param name="serialNum">Valid only when we find a controller</param>
        /// <returns>True if found</returns>
        public static bool FindController2(ref int index, ControllerType type, out string id, out string serialNum)
        {
            ControllerType ct =
                FindController2(ref index, new ControllerType[] { type }, out id, out serialNum);
            return type == ct;
        }

        /// <summary>
        /// index is the first device to examine. On return it is one past the last device examined,
        /// for iteration across calls.
        /// </summary>
        public static ControllerType FindController2(ref int index,
            ControllerType[] types, out string id, out string serialNum)
        {
            // Pre-determine if any types needed
            bool wantsDc590, wantsDc718, wantsDc890, wantsRs232, wantsLinduino;
            // Unknown and None set no flag; Unknown is checked separately with hasType.
            wantsTypes(types, out wantsDc590, out wantsDc718, out wantsDc890, out wantsRs232, out wantsLinduino);
            
            ControllerType foundController = ControllerType.None;  // Return value

            id = "";
            serialNum = "";

            int count = 0;

            // Get the number of devices
            if (FT_ListDevices(ref count, IntPtr.Zero, FT_LIST_NUMBER_ONLY) != 0 || count <= index)
                return foundController;   // call failed or nothing new

            // Search for the controller
            for (; index < count; index++)
            {
                // Get the controller ID
                IntPtr pId = new IntPtr(index);
                StringBuilder sb = new StringBuilder(MAXID);
                if (FT_ListDevices(pId, sb, FT_LIST_BY_INDEX | FT_OPEN_BY_DESCRIPTION) == 0)
                {
                    id = sb.ToString();

                    // Get the device serial number. Used to open later
                    StringBuilder sbser = new StringBuilder(SNBUFF);
                    FT_ListDevices(pId, sbser, FT_LIST_BY_INDEX | FT_OPEN_BY_SERIAL_NUMBER);
                    serialNum = sbser.ToString();
                    // Linduino One check: USB ID is same as a DC590. However, it has
                    // a user string 1.1.XXXX ("Lin One XXXX") stored in the EEPROM.
                    if ((wantsDc590 || wantsLinduino) && id == CTLID590)
                    {
                        // Open port and check user area in eeprom
                        IntPtr pHandle = System.IntPtr.Zero;
                        // The return code is not checked. If the open fails, the following calls
                        // receive a zero handle.
                        FT_Open((UInt32)index, ref pHandle);
                        StringBuilder ua = new StringBuilder();
                        uint dont_care = 0;

                        // The user area is read into a builder of default capacity, with at most
                        // LINDUINO_UA_BUFF characters requested.
                        FT_EE_UARead(pHandle, ua, LINDUINO_UA_BUFF, ref dont_care);
                        // Setting Length forces exactly twelve characters. Extra characters are
                        // cut, and a short read is padded with '\0'. This lets the exact
                        // comparison below match only a full twelve-character user string.
                        ua.Length = LINDUINO_UA_BUFF; // Truncate 'lost' characters

                        if (ua.ToString() == "Lin One 0201")
                        { // Found Linduino-specific user area string. 
                            FT_SetBaudRate(pHandle, FT_BAUD_115200);
                            FT_SetDataCharacteristics(pHandle, FT_BITS_8, FT_STOP_BITS_1, FT_PARITY_NONE);
                            FT_SetFlowControl(pHandle, FT_FLOW_NONE, 0, 0);
                            // The port is closed before getID because getID opens the same device
                            // again by serial number.
                            FT_Close(pHandle);
                            // If wanting a DC590, check the controller ID, since both have
                            //  the same USB ID.
                            // Otherwise return Linduino.
                            if (wantsDc590)
                            {
                                string ctlid = getID(serialNum, false, true);
                                if (ctlid != null && ctlid.Substring(0, 6) == "USBSPI")
                                {
                                    foundController = ControllerType.DC590;
                                    break;
                                }
                            }
                            else
                            { // wants linduino
                                foundController = ControllerType.Linduino;
                                break;
                            }
                        }
                        // The port was closed above when the user string matched, and is closed
                        // here when it did not. When a DC590 was wanted but its ID check failed,
                        // the DC590 check below still runs, and its getID call may reset the
                        // controller.
                        else
                            FT_Close(pHandle);
                    }
                    // End Linduino One check
                    if (wantsDc590 && id == CTLID590)
                    {
                        // Check for DC590 controller
                        string ctlid = getID(serialNum, false, true);   // Calls FT_Open again
                        if (ctlid != null && ctlid.Substring(0, 6) == "USBSPI")
                        {
                            foundController = ControllerType.DC590;
                            break;
                        }
                    }
                    if (wantsDc718 && id == CTLID718)
                    {
                        // Check for DC718 controller
                        string ctlid = getID(serialNum, false, true);
                        if (ctlid != null && ctlid.Substring(0, 6) == "QUDATS")
                        {
                            foundController = ControllerType.DC718;
                            break;
                        }
                    }
                    if (wantsDc890 && id == CTLID890)
                    {
                        foundController = ControllerType.DC890;
                        break;
                    }
                    if (wantsRs232 && id == CTLIDRS232)
                    {
                        foundController = ControllerType.RS232;
                        break;
                    }
                    // Any listed device not matched above is returned as Unknown, including a
                    // same-description device whose ID check failed.
                    if (hasType(types, ControllerType.Unknown))
                    {
                        foundController = ControllerType.Unknown;
                        break;
                    }
                }
            }
            // Whether the loop broke on a match or ran out, index is advanced past the last device
            // examined. The next call then resumes after it. When nothing matched, index ends at
            // count + 1, so a repeat call returns None at the early count check.
            index++;
            return foundController;
        }
        /// <summary>
        /// Gets the controller ID for a DC590, DC718, DC890, or RS232
        /// </summary>
        /// <param name="serialNum">The serial number of the controller</param>
        /// <returns>The controller ID if it exists, null otherwise</returns>
        public static string GetControllerID(string serialNum)
        {
            return getID(serialNum, false, true);
        }

        /// <summary>
        /// Gets the controller ID for a demo board
        /// </summary>
        /// <param name="serialNum">The serial number of the controller</param>
        /// <returns>The demo board ID if it exists, null otherwise</returns>
        public static string GetDemoBoardID(string serialNum)
        {
            // Board IDs use the 'I' command; controller IDs use 'i'.
            return getID(serialNum, true, true);
        }

        public static string GetClassID(string serialNum)
        {
            string boardid = GetDemoBoardID(serialNum);
            if (boardid == null)
                return null;
            string[] pieces = boardid.Split(',');
            // Fewer than three comma-separated fields throws rather than returning null. Null is
            // returned only when no board ID could be read.
            if (pieces.Length < 3)
                throw new HardwareException("Demo board ID string invalid");
            // The class is the third field when the second is "Cls", otherwise the second field.
            // For example, "A,Cls,B" gives "B" and "A,B,C" gives "B".
            return (pieces[1] == "Cls") ? pieces[2] : pieces[1];
        }

        /// <summary>
        /// Open commport by serial number
        /// </summary>
        /// <param name="serialNum">Controller serial number</param>
        /// <param name="readTimeOut">Read timeout in milliseconds</param>
        /// <param name="writeTimeOut">Write timeout in milliseconds</param>
        /// <returns>An open Ftdi object if successful, null otherwise</returns>
        public static Ftdi Open(string serialNum, UInt32 readTimeOut = 100, UInt32 writeTimeOut = 50)
        {
            Ftdi f = new Ftdi();
            f.readTimeOut = readTimeOut;
            f.writeTimeOut = writeTimeOut;
            // Failure to open or to set timeouts returns null rather than throwing.
            if (FT_OpenEx(serialNum, FT_OPEN_BY_SERIAL_NUMBER, ref f.handle) != 0)
                return null;

            if (FT_SetTimeouts(f.handle, readTimeOut, writeTimeOut) != 0)
            {
                f.Dispose();
                return null;
            }
            return f;
        }

        /// <summary>
        /// Sets the next read event character. The controller will return all available \
        /// characters after this character occurs.
        /// </summary>
        /// <param name="b">The event character, usually EOL</param>
        public void SetEvent(byte b = (byte)'\n')
        {
            // Enables the event character and disables the error character.
            if (FT_SetChars(handle, b, 1, 0, 0) != 0)
                throw new HardwareException("Error occurred during set event char");
        }

        /// <summary>
        /// Returns the controller to normal operation
        /// </summary>
        public void ClearEvent()
        {
            // All zeros turn off both the event and the error characters.
            if (FT_SetChars(handle, 0, 0, 0, 0) != 0)
                throw new HardwareException("Error occurred during set event char");
        }

        /// <summary>
        /// Sends a read request to the controller
        /// </summary>
        /// <param name="data">The buffer to hold the data</param>
        /// <returns>The number of characters read</returns>
        public int Read(byte[] data)
        {
            uint bytesToRead = (uint)data.Length;
            uint bytesReturned = 0;

            if (FT_Read(handle, data, bytesToRead, ref bytesReturned) != 0)
                throw new HardwareException("IO error occurred during read");
            return (int)bytesReturned;
        }

        /// <summary>
        /// Issues a write request to the controller
        /// </summary>
        /// <param name="data">The byte array to write</param>
        /// <returns>The number of bytes written</returns>
        public int Write(byte[] data)
        {
            uint bytesToWrite = (uint)data.Length;
            uint bytesWritten = 0;

            int result = FT_Write(handle, data, bytesToWrite, ref bytesWritten);
            if (result != 0)
                throw new HardwareException("IO error (" + result + ") occurred during write");
            return (int)bytesWritten;
        }

        /// <summary>
        /// Issues a write request to the controller from a string
        /// </summary>
        /// <param name="data">The string to write</param>
        /// <returns>The number of bytes written</returns>
        public int SendString(string data)
        {
            byte[] chars = Encoding.ASCII.GetBytes(data);
            return Write(chars);
        }

        /// <summary>
        /// Changes the read and write timeouts
        /// </summary>
        /// <param name="timeout">The new timeout in milliseconds</param>
        public void SetTimeout(int timeout)
        {
            readTimeOut = writeTimeOut = (UInt32)timeout;
            FT_SetTimeouts(handle, (UInt32)timeout, (UInt32)timeout);
        }

        /// <summary>
        /// Turns an array of byte into TPP-bytecode-string and sends it to controller
        /// </summary>
        /// <param name="data">List of bytes to send</param>
        /// <returns> Number of bytes transferred</returns>
        public int SendTPPBytesSPI(byte[] data)
        {
            // A frame is 'x', then "S" plus two hex digits per byte, then 'X'.
            StringBuilder tpp = new StringBuilder("x");
            foreach (byte b in data)
            {
                tpp.Append("S" + b.ToString("X2"));
            }
            tpp.Append('X');
            // Subtract the two framing characters and divide by three characters per byte. For
            // example, four bytes give "x" + 12 + "X" = 14 characters, and (14 - 2) / 3 = 4.
            return (SendString(tpp.ToString()) - 2) / 3;
        }

        /// <summary>
        /// Read response from controller
        /// </summary>
        /// <param name="n">Amount of bytes to read</param>
        /// <returns>String read from FTDI</returns>
        public string ReceiveString(int n)
        {
            byte[] reply = new byte[n];
            int read = Read(reply);
            byte[] trimmed;
            // Read may return fewer than n bytes on timeout. The string is cut to the bytes
            // actually received.
            if (read != n)
            {
                trimmed = new byte[read];
                Array.Copy(reply, trimmed, read);
            }
            else
            {
                trimmed = reply;
            }
            return Encoding.ASCII.GetString(trimmed);
        }

        /// <summary>
        /// Send a read request and get the response
        /// </summary>
        /// <param name="bytes">Array to read into</param>
        /// <returns>Amount of bytes read</returns>
        public int ReadTPPBytesSPI(byte[] bytes)
        {
            int n = bytes.Length;
            StringBuilder tpp = new StringBuilder("x");
            for (int i = 0; i < n; i++)
                tpp.Append('R');
            tpp.Append("X");
            SendString(tpp.ToString());
            // The reply is two hex characters per requested byte. A timeout may return fewer.
            string answer = ReceiveString(2 * n);
            for (int i = 0; i < answer.Length / 2; i++)
                bytes[i] = byte.Parse(answer.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber);
            // This can be less than bytes.Length; entries past it keep their previous contents.
            return answer.Length / 2;
        }

        /// <summary>
        /// Write bytes to a particular SPI address
        /// </summary>
        /// <param name="address">Address</param>
        /// <param name="data">Data</param>
        /// <returns>Amount of bytes written to FTDI</returns>
        public int WriteSPIAtAddress(byte address, byte[] data)
        {
            StringBuilder tpp = new StringBuilder("x");
            // Write form of the address: shifted left one with the low bit 0. For example, address
            // 0x34 is sent as "S68".
            tpp.Append("S" + (address << 1).ToString("X2"));
            foreach (byte b in data)
            {
                tpp.Append("S" + b.ToString("X2"));
            }
            tpp.Append('X');
            string tppStr = tpp.ToString();
            byte[] tppData = Encoding.ASCII.GetBytes(tppStr);
            // The five framing characters are 'x', 'X' and the three-character address token. For
            // example, two data bytes give 11 characters, and (11 - 5) / 3 = 2.
            return (Write(tppData) - 5) / 3;
        }

        /// <summary>
        /// Read a particular SPI address
        /// </summary>
        /// <param name="address">Address</param>
        /// <param name="numBytes"></param>
        /// <returns></returns>
        public byte[] ReadSPIAtAddress(byte address, ref int numBytes, bool readBitIsMsb = false)
        {
            // The capacity is only a hint; the builder grows as needed.
            StringBuilder tpp = new StringBuilder("x", numBytes + 5);
            if (readBitIsMsb)
                tpp.Append("S" + (address | 0x80).ToString("X2"));
            else
                tpp.Append("S" + ((address << 1) + 1).ToString("X2"));
            tpp.Append(new String('R', numBytes));
            tpp.Append('X');
            string tppStr = tpp.ToString();
            byte[] tppData = Encoding.ASCII.GetBytes(tppStr);
            Write(tppData);
            // Gives the controller time to answer before the single Read below. Whatever has not
            // arrived by then is not read.
            Thread.Sleep(200);
            // Controller responds this way:
            // - returns 2 bytes which are the ascii of the hex address of SPI device after
            //   command transmission was completed
            // - returns 2 bytes which are the ascii of the first reply hex byte etc.
            tppData = new byte[numBytes * 2];
            // Each byte comes back as two hex characters, so numBytes is updated to the number of
            // whole bytes received. An odd trailing character is dropped.
            numBytes = Read(tppData) / 2;
            byte[] bytes = new byte[numBytes];
            for (int i = 0; i < numBytes; i++)
            {
                bytes[i] = FromHexBytes(tppData[i * 2], tppData[(i * 2) + 1]);
            }
            return bytes;
        }

        /// <summary>
        /// Clear the rx and tx buffers of the port
        /// </summary>
        public void Flush()
        {
            // 'Z' Responseless: TPP command is to clear rx- and tx-buffer. 
            // 'Z' 'Ã–' Response: "hi\n", which takes 50 ms to transmit @ 9600 baud
            // Here we actually read the 'Z' response which is preceded by 2 characters
            uint bytesWritten = 0;
            // Flush sets short timeouts for itself, then restores the values saved by Open or
            // SetTimeout at the end.
            if (FT_SetTimeouts(handle, 50, 50) != 0)
                throw new HardwareException("Error setting timeouts during flush");

            if (FT_Write(handle, new byte[] { (byte)'Z' }, 1, ref bytesWritten) != 0)
                throw new HardwareException("Error writing 'Z' during flush");

            byte[] dead = new byte[54];
            uint bytesRead = 0;
            uint amtInRx = 0;
            uint amtInTx = 0;
            uint evStatus = 0;
            // Polls every 10 ms until at least one byte of the reply has arrived, for at most 30
            // polls; a controller that does not answer leaves nothing to read.
            int polls = 0;
            do
            {
                FT_GetStatus(handle, ref amtInRx, ref amtInTx, ref evStatus);
                if (amtInRx == 0)
                    Thread.Sleep(10);
            } while (amtInRx == 0 && ++polls < 30);
            do
            {

                // Reads in 50-byte chunks and stops at the first short read. That means the queue
                // was emptied within the read timeout.
                if (FT_Read(handle, dead, 50, ref bytesRead) != 0)
                    throw new HardwareException("Error reading buffer during flush");
            } while (bytesRead == 50);
            if (FT_SetTimeouts(handle, readTimeOut, writeTimeOut) != 0)
                throw new HardwareException("Error re-setting timeouts during flush");
        }

        /// <summary>
        /// Closes the port
        /// </summary>
        public void Close()
        {
            // Exceptions from the native call, such as a missing DLL, are swallowed so Dispose
            // cannot throw.
            try { FT_Close(handle); }
            catch (Exception) { }
            // After Close, the object holds a zero handle; further reads and writes go to that
            // handle.
            handle = IntPtr.Zero;
        }

        public void CyclePort()
        {
            FT_CyclePort(handle);
            // Cycling the port makes the device re-enumerate, so the handle is closed. Use Open
            // again to talk to it.
            Close();

        }

        /// <summary>
        /// Reads the controller ID
        /// </summary>
        /// <param name="serialNum">The serial number of the controller to read from.</param>
        /// <param name="useBigI">when true, use the 'I' command. When false use the 'i' command.</param>
        /// <param name="recurse">when true, reset the controller and retry once upon failure</param>
        /// <returns>The Controller ID as a string or null</returns>
        private static string getID(string serialNum, bool useBigI, bool recurse = true)
        {
            byte[] idBuff = new byte[MAXID];

            // Feeds an 'I\n' or 'i\n' request to the controller and gets the response
            using (Ftdi f = Open(serialNum, 50, 50))
            {
                if (f == null) return null;
                // The request is a single command letter followed by newline.
                byte[] req = new byte[] { (byte)(useBigI ? 'I' : 'i'), (byte)'\n' };
                f.Write(req);
                // Only a full MAXID-byte reply counts as an ID. A shorter read within the 50 ms
                // timeout leads to one reset and one retry. The retry passes recurse = false, so
                // there is at most one reset per call.
                if (f.Read(idBuff) != MAXID)
                {
                    // The port is closed before Reset, which opens the device again by serial
                    // number.
                    f.Close();
                    // There is a bug in the Controller firmware we work around by
                    // resetting the controller once upon failure
                    if (recurse)
                    {
                        if (Reset(serialNum))
                            return getID(serialNum, useBigI, false);
                        else
                            return null;
                    }
                    else
                        return null;
                }
                else
                    return Encoding.ASCII.GetString(idBuff);
            }
        }

        /// <summary>
        /// Resets and synchronizes controller
        /// </summary>
        /// <param name="serialNum">Serial number of controller</param>
        /// <returns>True if controller was successfully resynchronized</returns>
        public static bool Reset(string serialNum)
        {
            Ftdi f = Open(serialNum, 100, 50);
            if (f == null) return false;
            try { f.Flush(); }
            catch (Exception) { f.Dispose(); throw; }
            IntPtr pHandle = f.handle;

            // For the rest of Reset the read timeout is 300 and the write timeout is 50.
            FT_SetTimeouts(pHandle, 300, 50);
            uint bytesWritten = 0;

            for (int tries = 0; tries < 3; tries++)
            {
                // Attempt to write full 32 chars to line to guarantee frame alignment, 
                // 8 at a time at 300 baud
                {
                    // The first try sends one block of eight bytes. Later tries send 33 blocks,
                    // which is 264 bytes.
                    int maxAttempts = (tries == 0) ? 1 : 33;
                    for (int attempts = 0; attempts < maxAttempts; attempts++)
                    {
                        byte[] sevens = new byte[] { 0x80, 0x80, 0x80, 0x80, 0x80, 0x80, 0x80, 0x80 };
                        FT_Write(pHandle, sevens, 8, ref bytesWritten);
                    }
                }

                // Send ONE character to FT_Purge out current command
                FT_Purge(pHandle, FT_PURGE_RX | FT_PURGE_TX);
                FT_Write(pHandle, new byte[] { 0x81 }, 1, ref bytesWritten);

                // Wait up to one second for the controller to respond "hello\n"
                // We need to wait a whole second (or near to it) to accommodate the 255 threads 
                // that the Atmega topples over
                Thread.Sleep(300);
                // The total wait is 300 ms plus up to three 100 ms polls, 600 ms at most, ending
                // early once six bytes are queued.
                uint amtInRx = 0;
                // bytesWritten only serves as scratch for the TX count and event status; its value
                // is not used.
                FT_GetStatus(pHandle, ref amtInRx, ref bytesWritten, ref bytesWritten);
                for (int i = 0; i < 3 && amtInRx < "hello\n".Length; i++)
                {
                    Thread.Sleep(100);
                    FT_GetStatus(pHandle, ref amtInRx, ref bytesWritten, ref bytesWritten);
                }

                byte[] hello = new byte[6];
                // A short read leaves trailing zeros, so the comparison below fails unless all six
                // bytes arrive.
                hello[0] = 0x00;
                FT_Read(pHandle, hello, 6, ref bytesWritten);
                if (Encoding.ASCII.GetString(hello) == "hello\n")
                {
                    f.Dispose();
                    return true;
                }
            }
            f.Dispose();
            return false;
        }

        /// <summary>
        /// Reads all data in the buffer and returns it
        /// </summary>
        /// <returns>A list of bytes read from the controller.</returns>
        public byte[] ReadAll()
        {
            uint numInRxBytes = 0, numInTxBytes = 0, eventStatus = 0;

            if (FT_GetStatus(handle, ref numInRxBytes, ref numInTxBytes, ref eventStatus) != 0)
                throw new HardwareException("Error getting number of bytes in rx queue");

            // The buffer is sized from a snapshot of the queue. If Read returns fewer bytes, the
            // tail stays zero. An empty queue gives an empty array.
            byte[] buffer = new byte[(int)numInRxBytes];
            Read(buffer);
            return buffer;
        }

        /// <summary>
        /// Reads all data in the buffer and returns it
        /// </summary>
        /// <returns>Returns the response of the controller as a string</returns>
        public string ReadAllAsString()
        {
            uint numInRxBytes = 0, numInTxBytes = 0, eventStatus = 0;

            if (FT_GetStatus(handle, ref numInRxBytes, ref numInTxBytes, ref eventStatus) != 0)
                throw new HardwareException("Error getting number of bytes in rx queue");

            // An empty queue gives an empty string.
            return ReceiveString((int)numInRxBytes);
        }

        /// <summary>
        /// Set DTR or clear DTR
        /// </summary>
        /// <param name="set">When true sets DTR else clears DTR</param>
        public void SetDtr(bool set = true)
        {
            if ((set ? FT_SetDtr(handle) : FT_ClrDtr(handle)) != 0)
                throw new HardwareException("Error setting or clearing DTR");
        }

        /// <summary>
        /// Quick check for existence of type in type list
        /// </summary>
        /// <param name="types"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        private static bool hasType(
            ControllerType[] types,
            ControllerType type)
        {
            foreach (ControllerType t in types)
            {
                if (t == type) return true;
            }
            return false;
        }

        // Pre-determines types of interest present in typelist
        // Warning: cannot "mixed/compound" receive from Ftdi.FindController2(), e.g. 
        //   if receive type DC718, check if types contained DC718, 
        //   if receive type None, check if types contained nothing
        private static void wantsTypes(ControllerType[] types, out bool wantsDc590,
            out bool wantsDc718, out bool wantsDc890, out bool wantsRs232, out bool wantsLinduino)
        {
            wantsDc590 = false;
            wantsDc718 = false;
            wantsDc890 = false;
            wantsRs232 = false;
            wantsLinduino = false;
            foreach (ControllerType ct in types)
            {
                // Values without a case, such as None and Unknown, leave every flag false.
                switch (ct)
                {
                    case ControllerType.DC590:
                        wantsDc590 = true;
                        break;
                    case ControllerType.DC718:
                        wantsDc718 = true;
                        break;
                    case ControllerType.DC890:
                        wantsDc890 = true;
                        break;
                    case ControllerType.Linduino:
                        wantsLinduino = true;
                        break;
                    case ControllerType.RS232:
                        wantsRs232 = true;
                        break;
                }
            }
        }

        /// <summary>
        /// Create one byte out of two ascii-encoded characters
        /// </summary>
        /// <param name="msByte">High-nybble asci char</param>
        /// <param name="lsByte">Low nyibble of byte as ascii</param>
        /// <returns>Created byte</returns>
        public static byte FromHexBytes(byte msByte, byte lsByte)
        {
            // Converts two characters representing a hex digit to a single byte
            return (byte)((fromHexNybble(msByte) << 4) | fromHexNybble(lsByte));
        }

        /// <summary>
        /// Take one character from ascii coded char
        /// </summary>
        /// <param name="nybble">ASCII character</param>
        /// <returns>Nybble of representing byte</returns>
        private static byte fromHexNybble(byte nybble)
        {
            // converts one characters representing a hex digit to the numeric
            // value of that hex digit
            if (nybble >= 'a' && nybble <= 'f')
                return (byte)(nybble - 'a' + 10);
            // Upper- and lower-case hex digits are both accepted.
            if (nybble >= 'A' && nybble <= 'F')
                return (byte)(nybble - 'A' + 10);
            if (nybble >= '0' && nybble <= '9')
                return (byte)(nybble - '0');
            // Any non-hex character counts as 0. For example, '1' and 'G' combine to 0x10.
            return 0;
        }
    }

    /// <summary>
    /// Controller types that may be discovered
    /// </summary>
    public enum ControllerType
    {
        /// <summary>
        /// None means nothing matched. Unknown, when requested, matches any listed device not
        /// recognised as another type.
        /// </summary>
        None,
        Unknown,
        DC590,
        DC718,
        DC890,
        RS232,
        Linduino
    };
}
