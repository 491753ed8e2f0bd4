using System;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Microsoft.Win32;

namespace GW_7433D_Utility
{
    /// <summary>
    /// The main window. It holds the connection to the gateway that the dialogs share, sends the
    /// session, read and save requests, and shows what the reads got.
    /// </summary>
    public class Form_Main : Form
    {
        public TcpClient MyTcpClient;
        public IAsyncResult MyResult;
        public IPEndPoint ipe;
        public IPAddress ipAddress;
        public int tcpPort;
        public UInt16 ModbusID;
        /// <summary>0 until the first connect succeeds; Form_PassWord logs in while it is 0.</summary>
        public UInt16 GWIDSave;
        public string IPSave;
        /// <summary>1 while a session with the gateway is open, 0 after EndConnectGW7433D.</summary>
        public int ConnectState;
        /// <summary>Set by a save; Form_Test then waits for the gateway's restart.</summary>
        public bool IsSave;
        public bool Password_Enable;
        public bool Password_Correct;
        public bool Password_NeedReBoot;
        public bool Password_SaveSet;
        /// <summary>The last password known to be right, zero padded to 8 bytes.</summary>
        public Byte[] Password_New = new Byte[8];

        public Form_Connect ConnectForm;
        public GW7433D_Tree tree_GW7433D;

        private MenuStrip Menu_Main;
        public ToolStripMenuItem Connect_Main;
        public ToolStripMenuItem Password_Main;
        public ToolStripMenuItem Test_Main;
        public ToolStripMenuItem Save_Main;

        private TextBox Text_IP;
        private TextBox Text_Mask;
        private TextBox Text_Gateway;
        private TextBox Text_ModbusID;
        private TextBox Text_NodeCount;

        public Form_Main()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.Menu_Main = new System.Windows.Forms.MenuStrip();
            this.Connect_Main = new System.Windows.Forms.ToolStripMenuItem("Connect", null, new EventHandler(this.Connect_Main_Click));
            this.Password_Main = new System.Windows.Forms.ToolStripMenuItem("Password", null, new EventHandler(this.Password_Main_Click));
            this.Test_Main = new System.Windows.Forms.ToolStripMenuItem("Test", null, new EventHandler(this.Test_Main_Click));
            this.Save_Main = new System.Windows.Forms.ToolStripMenuItem("Save", null, new EventHandler(this.Save_Main_Click));
            this.tree_GW7433D = new GW7433D_Tree();
            this.SuspendLayout();

            this.Password_Main.Enabled = false;
            this.Test_Main.Enabled = false;
            this.Save_Main.Enabled = false;
            this.Menu_Main.Items.AddRange(new ToolStripItem[] { this.Connect_Main, this.Password_Main, this.Test_Main, this.Save_Main });

            this.Text_IP = AddCaptioned(this, "IP Address", new TextBox(), 12, 30, 115, 22);
            this.Text_Mask = AddCaptioned(this, "Subnet Mask", new TextBox(), 137, 30, 115, 22);
            this.Text_Gateway = AddCaptioned(this, "Default Gateway", new TextBox(), 262, 30, 115, 22);
            this.Text_ModbusID = AddCaptioned(this, "Modbus ID", new TextBox(), 387, 30, 115, 22);
            this.Text_NodeCount = AddCaptioned(this, "Nodes", new TextBox(), 512, 30, 115, 22);
            this.Text_IP.ReadOnly = this.Text_Mask.ReadOnly = this.Text_Gateway.ReadOnly = true;
            this.Text_ModbusID.ReadOnly = this.Text_NodeCount.ReadOnly = true;

            this.tree_GW7433D.Location = new Point(12, 84);
            this.tree_GW7433D.Size = new Size(640, 240);

            this.ClientSize = new Size(664, 336);
            this.Controls.Add(this.tree_GW7433D);
            this.Controls.Add(this.Menu_Main);
            this.MainMenuStrip = this.Menu_Main;
            this.MaximizeBox = false;
            this.Name = "Form_Main";
            this.Text = "GW-7433D Utility";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Adds a caption at X, Y and the given box under it to Parent.
        /// </summary>
        internal static T AddCaptioned<T>(Control Parent, string Caption, T Box, int X, int Y, int Width, int Height) where T : Control
        {
            Label Lab = new Label();
            Lab.AutoSize = true;
            Lab.Location = new Point(X, Y);
            Lab.Text = Caption;
            Box.Location = new Point(X, Y + 18);
            Box.Size = new Size(Width, Height);
            Parent.Controls.Add(Lab);
            Parent.Controls.Add(Box);
            return Box;
        }

        private void Connect_Main_Click(object sender, EventArgs e)
        {
            ConnectForm = new Form_Connect(this);
            // Offers the IP and Station ID of the last successful connect.
            RegistryKey software = Registry.CurrentUser.OpenSubKey("SOFTWARE\\LANNOTRA\\GW-7433D");
            if (software != null)
            {
                ConnectForm.Text_IP.Text = (string)software.GetValue("IP", ConnectForm.Text_IP.Text);
                ConnectForm.Text_GWID.Text = (string)software.GetValue("Modbus ID", ConnectForm.Text_GWID.Text);
                software.Close();
            }
            ConnectForm.ShowDialog();
        }

        private void Password_Main_Click(object sender, EventArgs e)
        {
            new Form_PassWord(this).ShowDialog();
        }

        private void Test_Main_Click(object sender, EventArgs e)
        {
            new Form_Test(this).ShowDialog();
        }

        /// <summary>
        /// A 17-byte request (2 registers, byte count 4) for command Cmd with one parameter byte.
        /// </summary>
        private static Byte[] Command(Byte Cmd, Byte Param)
        {
            return new Byte[] { 0x01, 0x02, 0x00, 0x00, 0x00, 0x06, 0x01, 0x10,
                                0x00, 0x00, 0x00, 0x02, 0x04, 0x23, Cmd, 0x44, Param };
        }

        /// <summary>
        /// Sends Wcmd with byte 6 set to ModbusID and reads the reply into RecvCmd. False with no
        /// client, on a socket error, or when bytes 6-9 of the reply are not 19 75 04 01.
        /// </summary>
        private bool SendCommand(Byte[] Wcmd, Byte[] RecvCmd)
        {
            if (MyTcpClient == null)
                return false;
            try
            {
                Wcmd[6] = (Byte)ModbusID;
                MyTcpClient.Client.SendTo(Wcmd, ipe);
                EndPoint Remote = ipe;
                MyTcpClient.Client.ReceiveFrom(RecvCmd, ref Remote);
            }
            catch (SocketException ex)
            {
                Console.WriteLine(ex.Message);
                return false;
            }
            return (RecvCmd[6] == 0x19) && (RecvCmd[7] == 0x75) && (RecvCmd[8] == 0x04) && (RecvCmd[9] == 0x01);
        }

        /// <summary>
        /// Logs in with Password_New. When the gateway refuses it, the login dialog asks for the
        /// password; it finishes the connect itself, or closes the connection on a refusal.
        /// </summary>
        public bool StartConnectGW7433D()
        {
            Byte[] RecvCmd = new Byte[100];
            Byte[] Wcmd = { 0x01, 0x02, 0x00, 0x00, 0x00, 0x06, 0x01, 0x10,
                            0x00, 0x00, 0x00, 0x06, 0x0C, 0x23, 0x6D, 0x44,
                            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            Array.Copy(Password_New, 0, Wcmd, 16, 8);
            if (!SendCommand(Wcmd, RecvCmd))
                return false;
            if (RecvCmd[12] == 0x02)
            {
                Password_Enable = (RecvCmd[13] == 0x01);
                Password_Correct = Password_Enable;
                ConnectState = 1;
            }
            else
            {
                Password_Enable = true;
                Password_Correct = false;
                new Form_PassWord(this).ShowDialog();
                if (!Password_Correct)
                    return false;
            }
            IsSave = false;
            Password_Main.Enabled = true;
            Test_Main.Enabled = true;
            Save_Main.Enabled = true;
            return true;
        }

        public bool EndConnectGW7433D()
        {
            bool Result = SendCommand(Command(0x65, 0x00), new Byte[100]);
            ConnectState = 0;
            Password_Main.Enabled = false;
            Save_Main.Enabled = false;
            return Result;
        }

        public bool ReadIPAddress()
        {
            Byte[] RecvCmd = new Byte[100];
            if (!SendCommand(Command(0x49, 0x00), RecvCmd))
                return false;
            Text_IP.Text = IPText(RecvCmd, 12);
            Text_Mask.Text = IPText(RecvCmd, 16);
            Text_Gateway.Text = IPText(RecvCmd, 20);
            return true;
        }

        private static string IPText(Byte[] Data, int Index)
        {
            return Data[Index] + "." + Data[Index + 1] + "." + Data[Index + 2] + "." + Data[Index + 3];
        }

        /// <summary>
        /// The reply Form_Test_Load parses: node count at 12, Modbus ID at 13, and 23-byte node
        /// entries from 19 whose first byte is the node ID.
        /// </summary>
        public bool ReadGW7433DMainSetting()
        {
            Byte[] RecvCmd = new Byte[300];
            if (!SendCommand(Command(0x47, 0x00), RecvCmd))
                return false;
            Byte NodeCount = RecvCmd[12];
            Text_ModbusID.Text = RecvCmd[13].ToString();
            Text_NodeCount.Text = NodeCount.ToString();
            for (int i = 0; i < tree_GW7433D.CANopenDevice.Length; i++)
                tree_GW7433D.CANopenDevice[i].Text = (i < NodeCount) ? "Node " + RecvCmd[19 + 23 * i] : "-";
            return true;
        }

        /// <summary>
        /// The reply holds the node count at 11, then per node its ID and its TxPDO, RxPDO, TxSDO
        /// and RxSDO lists, each a count and its entries.
        /// </summary>
        public bool ReadSlaveMapSetting()
        {
            Byte[] RecvCmd = new Byte[2100];
            if (!SendCommand(Command(0x50, 0x00), RecvCmd))
                return false;
            int count = 12;
            for (int i = 0; i < RecvCmd[11]; i++)
            {
                CANopen_Device Device = tree_GW7433D.CANopenDevice[i];
                count++;
                count = ReadMapList(RecvCmd, count, Device.List_TxPDO, false);
                count = ReadMapList(RecvCmd, count, Device.List_RxPDO, false);
                count = ReadMapList(RecvCmd, count, Device.List_TxSDO, true);
                count = ReadMapList(RecvCmd, count, Device.List_RxSDO, true);
            }
            return true;
        }

        /// <summary>
        /// Adds the entries of one list that starts at count and returns the offset after it. A
        /// PDO entry is a COB-ID (low byte first) and a length; an SDO entry is an index (low byte
        /// first), a subindex and a length.
        /// </summary>
        private static int ReadMapList(Byte[] RecvCmd, int count, ListBox List, bool IsSDO)
        {
            int n = RecvCmd[count++];
            for (int m = 0; m < n; m++)
            {
                UInt16 Index = BitConverter.ToUInt16(RecvCmd, count);
                count += 2;
                string show_str = IsSDO ? Index.ToString("X4") + ":" + RecvCmd[count++].ToString("X2") : "COB-ID " + Index.ToString("X");
                List.Items.Add(show_str + "  Length " + RecvCmd[count++]);
            }
            return count;
        }

        public void Save_Main_Click(object sender, EventArgs e)
        {
            Byte[] RecvCmd = new Byte[100];
            if (SendCommand(Command(0x73, (Byte)(Password_NeedReBoot ? 0x01 : 0x00)), RecvCmd) && RecvCmd[12] == 0x02)
            {
                IsSave = true;
                Password_SaveSet = false;
                Password_NeedReBoot = false;
                MessageBox.Show("Save Setting completely", "Save", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show("Save Setting fail", "Save", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    /// <summary>
    /// One tab page per CANopen device of the gateway.
    /// </summary>
    public class GW7433D_Tree : TabControl
    {
        public CANopen_Device[] CANopenDevice = new CANopen_Device[10];

        public GW7433D_Tree()
        {
            for (int i = 0; i < CANopenDevice.Length; i++)
            {
                CANopenDevice[i] = new CANopen_Device();
                TabPages.Add(CANopenDevice[i]);
            }
        }
    }

    /// <summary>
    /// A device page, labelled with its node ID once read, with its PDO and SDO mapping lists.
    /// </summary>
    public class CANopen_Device : TabPage
    {
        public ListBox List_RxPDO;
        public ListBox List_TxPDO;
        public ListBox List_RxSDO;
        public ListBox List_TxSDO;

        public CANopen_Device()
        {
            Text = "-";
            List_RxPDO = Form_Main.AddCaptioned(this, "RxPDO", new ListBox(), 6, 6, 150, 180);
            List_TxPDO = Form_Main.AddCaptioned(this, "TxPDO", new ListBox(), 162, 6, 150, 180);
            List_RxSDO = Form_Main.AddCaptioned(this, "RxSDO", new ListBox(), 318, 6, 150, 180);
            List_TxSDO = Form_Main.AddCaptioned(this, "TxSDO", new ListBox(), 474, 6, 150, 180);
        }
    }
}
