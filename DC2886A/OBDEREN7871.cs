/*
 * Turns register addresses into read or write address bytes and computes an 8-bit packet error
 * code over address and data. readPec and completeWrite both seed the code with 0x41, fold in the
 * address value passed in, then the data byte. completeWrite returns the data byte followed by
 * that code. adjustDecimal separately sets a NumericUpDown's decimal places from its current
 * value.
 */
using System;
using System.Windows.Forms;

namespace DC2886A
{
    public class OBDEREN7871 {
        private Dc590Wrapper dc590;

        public OBDEREN7871(Dc590Wrapper dc590)
        {
            this.dc590 = dc590;
        }

        public int readConvert(int regAddress)
        {
            // For example, register 0x05 gives 0x0B for a read; writeConvert gives 0x0A.
            return (regAddress << 1) | 0x1;
        }

        public byte readPec(int regAddress, byte[] rData)
        {
            int pec = 0x41;
            int pec_cycle = pecCalc8(pec, regAddress);
            return Convert.ToByte(pecCalc8(pec_cycle, rData[0]));
        }

        public int writeConvert(int regAddress)
        {
            return (regAddress << 1);
        }
        
        public byte[] completeWrite(int regAddress, int wData)
        {
            int pec = 0x41;
            int pec_cycle = pecCalc8(pec, regAddress);
            byte complete_pec = Convert.ToByte(pecCalc8(pec_cycle, wData));
            
            // A negative value goes out as its two's complement byte.
            byte[] data = {(byte)wData, complete_pec};

            return data;
        }

        /// <summary>
        /// Bitwise CRC-8 with polynomial 0x07, taking the low eight data bits from most significant
        /// down; when the running top bit differs from the data bit, the shifted value is XORed
        /// with 0x07.
        /// </summary>
        private int pecCalc8(int pecValue, int pData)
        {
            int eor = 0x00;

            for (int i = 0; i <= 7; i++)
            {
                int istate = (pecValue & 0x80);
                int dstate = ((pData << i) & 0x80);
                if((istate ^ dstate) == 0x80)
                {
                    eor = 0x07;
                }
                else
                {
                    eor = 0x00;
                }
                pecValue = ((pecValue << 1) ^ eor);
            }
            // Bits above 0xFF only move upward and never reach the 0x80 test, so masking once at
            // the end is enough.
            pecValue = pecValue & 0xFF;
            return pecValue;
        }

        /* Name: adjustDecimal
         * Summary: Finds decimal value of register values, whether is it .25/.2/.0
         */
        public decimal adjustDecimal(object sender)
        {
            // sender must be a NumericUpDown, or the next line throws on null.
            NumericUpDown thisvalue = sender as NumericUpDown;
            decimal value = thisvalue.Value;

            if (thisvalue.Name == "designIdachigh" || thisvalue.Name == "designIdaclow" || thisvalue.Name == "designIsetcur")
            {
                return Math.Floor(value);
            }
            // For example, 1.25 gives 125 with hundredths 5, so two places; 1.2 gives 120, then 12
            // by integer division, so one place; 3.0 gives 300 and zero places.
            Int32 value_100 = Convert.ToInt32(Math.Truncate(value * 100));
            int hundredths = value_100 % 10;
            if (hundredths != 0)
            {
                thisvalue.DecimalPlaces = 2;
                // Extra digits are dropped, e.g. 1.257 returns 1.25.
                return Math.Floor(value * 100) / 100;
            }
            decimal value_10 = value_100 / 10;
            if (value_10 % 10 != 0)
            {
                thisvalue.DecimalPlaces = 1;
            }
            else
            {
                thisvalue.DecimalPlaces = 0;
            }
            return value;
        }

    }
}
