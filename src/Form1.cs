/*
 * A WinForms front panel for a PCI68XX CAN card that turns text-box input into calls on Module1
 * and shows each call's outcome in lblStatus. The constructor builds every control into one flow
 * panel and binds each button to a job returning an int. Open must succeed before Send or Receive
 * can work. Device and CAN are re-read from their boxes on every call, so edits take effect at the
 * next click.
 */
using System;
using System.Globalization;
using System.Windows.Forms;

namespace WindowsApplication1
{
    internal class Form1 : Form
    {
        internal TextBox txtDevice, txtCAN, txtAccCode, txtAccMask, txtFilter, txtTiming0, txtTiming1, txtMode;
        internal TextBox txtID, txtSendType, txtData;
        internal CheckBox chkExtern = new CheckBox { Text = "Extern", Width = 70 };
        internal CheckBox chkRemote = new CheckBox { Text = "Remote", Width = 70 };
        internal Button cmdOpen, cmdSend, cmdReceive, cmdClear, cmdReset, cmdClose;
        internal ListBox lstReceive = new ListBox { Width = 560, Height = 200 };
        internal Label lblStatus = new Label { Width = 560 };
        /// <summary>
        /// Controls flow left to right in the order they are added, and SetFlowBreak starts a new
        /// row after Open and after Send.
        /// </summary>
        private FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill };

        [STAThread]
        private static void Main()
        {
            Application.Run(new Form1());
        }

        public Form1()
        {
            Text = "PCI68XX";
            Width = 600;
            Height = 480;
            Controls.Add(panel);
            txtDevice = Field("Device", "0");
            txtCAN = Field("CAN", "0");
            txtAccCode = Field("AccCode", "00000000");
            txtAccMask = Field("AccMask", "FFFFFFFF");
            txtFilter = Field("Filter", "0");
            txtTiming0 = Field("Timing0", "0");
            txtTiming1 = Field("Timing1", "0");
            txtMode = Field("Mode", "0");
            cmdOpen = Command("Open", Open);
            panel.SetFlowBreak(cmdOpen, true);
            txtID = Field("ID", "0");
            txtSendType = Field("SendType", "0");
            panel.Controls.Add(chkExtern);
            panel.Controls.Add(chkRemote);
            txtData = Field("Data", "");
            txtData.Width = 200;
            cmdSend = Command("Send", Send);
            panel.SetFlowBreak(cmdSend, true);
            cmdReceive = Command("Receive", Receive);
            cmdClear = Command("Clear", () => Module1.PCI68XX_ClearBuffer(Device, CAN));
            cmdReset = Command("Reset", () => Module1.PCI68XX_ResetCan(Device, CAN));
            cmdClose = Command("Close", () => Module1.PCI68XX_CloseDevice(Device));
            panel.Controls.Add(lstReceive);
            panel.Controls.Add(lblStatus);
        }

        /// <summary>
        /// Parsed as decimal at each use, so text like "A" throws FormatException inside the click
        /// handler.
        /// </summary>
        private int Device => int.Parse(txtDevice.Text);

        private int CAN => int.Parse(txtCAN.Text);

        /// <summary>
        /// Reads hex digits, so "1C" gives 28 and "FF" gives 255.
        /// </summary>
        private static byte HexByte(string text) => byte.Parse(text, NumberStyles.HexNumber);

        private TextBox Field(string name, string text)
        {
            TextBox txt = new TextBox { Text = text, Width = 70 };
            panel.Controls.Add(new Label { Text = name, AutoSize = true });
            panel.Controls.Add(txt);
            return txt;
        }

        // The driver returns 1 when a job is done.
        private Button Command(string name, Func<int> job)
        {
            Button cmd = new Button { Text = name };
            // The job runs only on click, and only a return of exactly 1 counts as OK.
            cmd.Click += (sender, e) => lblStatus.Text = name + (job() == 1 ? " OK" : " failed");
            panel.Controls.Add(cmd);
            return cmd;
        }

        private int Open()
        {
            Module1.PCI68XX_INIT_CONFIG InitConfig = new Module1.PCI68XX_INIT_CONFIG();
            // A hex parse into int wraps the top bit, so the default "FFFFFFFF" gives -1.
            InitConfig.AccCode = int.Parse(txtAccCode.Text, NumberStyles.HexNumber);
            InitConfig.AccMask = int.Parse(txtAccMask.Text, NumberStyles.HexNumber);
            InitConfig.Filter = HexByte(txtFilter.Text);
            InitConfig.Timing0 = HexByte(txtTiming0.Text);
            InitConfig.Timing1 = HexByte(txtTiming1.Text);
            InitConfig.Mode = HexByte(txtMode.Text);
            // InitCan runs only after a successful OpenDevice; otherwise 0 is returned and the
            // button shows "failed".
            if (Module1.PCI68XX_OpenDevice(Device) != 1)
                return 0;
            return Module1.PCI68XX_InitCan(Device, CAN, ref InitConfig);
        }

        private int Send()
        {
            Module1.PCI68XX_CAN_OBJ[] Sendbuf = new Module1.PCI68XX_CAN_OBJ[1];
            // Empty entries are dropped, so "0A  FF" yields two items and an empty box yields
            // none, giving DataLen 0.
            string[] data = txtData.Text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Initialize runs before data is indexed in the loop below.
            Sendbuf[0].Initialize();
            // ID is read as hex ("123" is 0x123 = 291), while SendType on the next line is
            // decimal.
            Sendbuf[0].ID = int.Parse(txtID.Text, NumberStyles.HexNumber);
            Sendbuf[0].SendType = byte.Parse(txtSendType.Text);
            Sendbuf[0].ExternFlag = (byte)(chkExtern.Checked ? 1 : 0);
            Sendbuf[0].RemoteFlag = (byte)(chkRemote.Checked ? 1 : 0);
            Sendbuf[0].DataLen = (byte)data.Length;
            for (int i = 0; i < data.Length; i++)
                Sendbuf[0].data[i] = HexByte(data[i]);
            return Module1.Transmit(Device, CAN, ref Sendbuf);
        }

        private int Receive()
        {
            // n is the count of frames waiting; the array is sized to it and n is then replaced by
            // the count Receive reports.
            int n = Module1.PCI68XX_GetReceiveNum(Device, CAN);
            if (n > 0)
            {
                Module1.PCI68XX_CAN_OBJ[] Rec = new Module1.PCI68XX_CAN_OBJ[n];
                for (int i = 0; i < n; i++)
                    Rec[i].Initialize();
                n = Module1.Receive(Device, CAN, ref Rec, n, 0);
                for (int i = 0; i < n; i++)
                    lstReceive.Items.Add(string.Format("ID {0:X} Extern {1} Remote {2} DataLen {3} Data {4}", Rec[i].ID,
                        Rec[i].ExternFlag, Rec[i].RemoteFlag, Rec[i].DataLen, BitConverter.ToString(Rec[i].data, 0, Rec[i].DataLen).Replace('-', ' ')));
            }
            // No waiting frame still counts as OK with nothing listed; only a negative count is
            // reported as failed.
            return n < 0 ? 0 : 1;
        }
    }
}
