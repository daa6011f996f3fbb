using System;
using System.Windows.Forms;

namespace DC2886A
{
    static class Program
    {
        /// <summary>
        /// The board's ID as its DC590 reports it: the first 48 characters, padded with '-'.
        /// </summary>
        public static readonly string DemoBoardId = "OBDEREN7871,Cls,DC2886A,".PadRight(48, '-');

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Dc590Wrapper dc590 = Dc590Wrapper.Connect(DemoBoardId);
            if (dc590 == null)
            {
                MessageBox.Show("No DC590 with a DC2886A board was found.", "DC2886A");
                return;
            }
            using (dc590)
            {
                Application.Run(new MainForm(dc590, new OBDEREN7871(dc590)));
            }
        }
    }
}
