using System.Windows.Forms;

namespace DC2886A
{
    partial class MainForm
    {
        private void InitializeComponent()
        {
            this.designIdaclowLabel = new Label();
            this.designIdaclow = new NumericUpDown();
            this.designIdachighLabel = new Label();
            this.designIdachigh = new NumericUpDown();
            this.designIsetcurLabel = new Label();
            this.designIsetcur = new NumericUpDown();
            this.readButton = new Button();
            this.statusLabel = new Label();
            ((System.ComponentModel.ISupportInitialize)(this.designIdaclow)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.designIdachigh)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.designIsetcur)).BeginInit();
            this.SuspendLayout();
            //
            // designIdaclowLabel
            //
            this.designIdaclowLabel.Location = new System.Drawing.Point(12, 14);
            this.designIdaclowLabel.Name = "designIdaclowLabel";
            this.designIdaclowLabel.Size = new System.Drawing.Size(150, 20);
            this.designIdaclowLabel.Text = "IDAC low (0x08)";
            //
            // designIdaclow
            //
            this.designIdaclow.Location = new System.Drawing.Point(170, 12);
            this.designIdaclow.Maximum = 63;
            this.designIdaclow.Minimum = -64;
            this.designIdaclow.Name = "designIdaclow";
            this.designIdaclow.Size = new System.Drawing.Size(80, 20);
            this.designIdaclow.Tag = 0x08;
            this.designIdaclow.ValueChanged += new System.EventHandler(this.design_ValueChanged);
            //
            // designIdachighLabel
            //
            this.designIdachighLabel.Location = new System.Drawing.Point(12, 44);
            this.designIdachighLabel.Name = "designIdachighLabel";
            this.designIdachighLabel.Size = new System.Drawing.Size(150, 20);
            this.designIdachighLabel.Text = "IDAC high (0x09)";
            //
            // designIdachigh
            //
            this.designIdachigh.Location = new System.Drawing.Point(170, 42);
            this.designIdachigh.Maximum = 63;
            this.designIdachigh.Minimum = -64;
            this.designIdachigh.Name = "designIdachigh";
            this.designIdachigh.Size = new System.Drawing.Size(80, 20);
            this.designIdachigh.Tag = 0x09;
            this.designIdachigh.ValueChanged += new System.EventHandler(this.design_ValueChanged);
            //
            // designIsetcurLabel
            //
            this.designIsetcurLabel.Location = new System.Drawing.Point(12, 74);
            this.designIsetcurLabel.Name = "designIsetcurLabel";
            this.designIsetcurLabel.Size = new System.Drawing.Size(150, 20);
            this.designIsetcurLabel.Text = "ISET current (0x0A)";
            //
            // designIsetcur
            //
            this.designIsetcur.Location = new System.Drawing.Point(170, 72);
            this.designIsetcur.Maximum = 15;
            this.designIsetcur.Minimum = -16;
            this.designIsetcur.Name = "designIsetcur";
            this.designIsetcur.Size = new System.Drawing.Size(80, 20);
            this.designIsetcur.Tag = 0x0A;
            this.designIsetcur.ValueChanged += new System.EventHandler(this.design_ValueChanged);
            //
            // readButton
            //
            this.readButton.Location = new System.Drawing.Point(170, 104);
            this.readButton.Name = "readButton";
            this.readButton.Size = new System.Drawing.Size(80, 25);
            this.readButton.Text = "Read";
            this.readButton.Click += new System.EventHandler(this.readButton_Click);
            //
            // statusLabel
            //
            this.statusLabel.Location = new System.Drawing.Point(12, 138);
            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Size = new System.Drawing.Size(260, 40);
            //
            // MainForm
            //
            this.ClientSize = new System.Drawing.Size(284, 186);
            this.Controls.Add(this.designIdaclowLabel);
            this.Controls.Add(this.designIdaclow);
            this.Controls.Add(this.designIdachighLabel);
            this.Controls.Add(this.designIdachigh);
            this.Controls.Add(this.designIsetcurLabel);
            this.Controls.Add(this.designIsetcur);
            this.Controls.Add(this.readButton);
            this.Controls.Add(this.statusLabel);
            this.Name = "MainForm";
            this.Text = "DC2886A";
            this.Load += new System.EventHandler(this.MainForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.designIdaclow)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.designIdachigh)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.designIsetcur)).EndInit();
            this.ResumeLayout(false);
        }

        private Label designIdaclowLabel;
        private NumericUpDown designIdaclow;
        private Label designIdachighLabel;
        private NumericUpDown designIdachigh;
        private Label designIsetcurLabel;
        private NumericUpDown designIsetcur;
        private Button readButton;
        private Label statusLabel;
    }
}
