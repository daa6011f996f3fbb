using System;
using System.Windows.Forms;

namespace DC2886A
{
    public partial class MainForm : Form
    {
        private Dc590Wrapper dc590;
        private OBDEREN7871 chip;
        // Set while Read fills the boxes, so the values read are not written back.
        private bool reading;

        public MainForm(Dc590Wrapper dc590, OBDEREN7871 chip)
        {
            this.dc590 = dc590;
            this.chip = chip;
            InitializeComponent();
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            readButton_Click(sender, e);
        }

        private void design_ValueChanged(object sender, EventArgs e)
        {
            if (reading)
                return;
            int value = (int)chip.adjustDecimal(sender);
            int command = chip.writeConvert((int)((NumericUpDown)sender).Tag);
            dc590.TransmitSpiBytes((byte)command, chip.completeWrite(command, value));
        }

        private void readButton_Click(object sender, EventArgs e)
        {
            statusLabel.Text = "";
            foreach (NumericUpDown box in new[] { designIdaclow, designIdachigh, designIsetcur })
            {
                int command = chip.readConvert((int)box.Tag);
                ShowRead(box, command, dc590.ReceiveSpiBytes((byte)command, 2));
            }
        }

        /// <summary>
        /// Shows the signed data byte of a read frame in its box, or names the register in the
        /// status label when the PEC does not match.
        /// </summary>
        public void ShowRead(NumericUpDown box, int command, byte[] data)
        {
            if (chip.readPec(command, data) == data[1])
            {
                reading = true;
                box.Value = (sbyte)data[0];
                reading = false;
            }
            else
            {
                statusLabel.Text += "PEC did not match for register 0x" + ((int)box.Tag).ToString("X2") + ". ";
            }
        }
    }
}
