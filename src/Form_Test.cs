/*
 * Runs a test session with the GW-7433D gateway whose address and ID are held by Form_Main, shows
 * the gateway's settings, then polls for per-node message status. On load it ends the main form's
 * session if one is active, opens a new TcpClient stored back on Form_Main, sends a test-mode
 * request (btID) and a discovery request, and fills the settings fields from the discovery reply.
 * If that works it starts Timer_Test, and each tick sends a poll request and rebuilds the four
 * PDO/SDO lists for the node chosen in Combo_Node. Closing sends an exit request. Every request
 * goes through the shared MForm.MyTcpClient and MForm.ipe, so Load must finish its connect before
 * the tick or close paths can talk to the device.
 */
namespace GW_7433D_Utility
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Windows.Forms;

    /// <summary>
    /// Form_Test
    /// </summary>
    public class Form_Test : Form
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox Text_ModbusID;
        private System.Windows.Forms.TextBox Text_IP;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox Text_Comport;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TextBox Text_SocketTimeout;
        /// <summary>
        /// Ticks every 1000 ms once enabled. Only Load turns it on, after a discovery reply is
        /// parsed. An error in a tick turns it off, and so does closing the form.
        /// </summary>
        private System.Windows.Forms.Timer Timer_Test;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.TextBox Text_Err;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.CheckBox Check_ListenMode;
        private System.Windows.Forms.TabControl Tab_TestMsg;
        private System.Windows.Forms.TabPage Page_TxPDO;
        private System.Windows.Forms.TabPage Page_RxPDO;
        private System.Windows.Forms.ComboBox Combo_Node;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.ListBox List_TxPDO;
        private System.Windows.Forms.ListBox List_RxPDO;
        private System.Windows.Forms.TabPage Page_TxSDO;
        private System.Windows.Forms.ListBox List_TxSDO;
        private System.Windows.Forms.TabPage Page_RxSDO;
        private System.Windows.Forms.ListBox List_RxSDO;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.TextBox Text_NodeErr;
        /// <summary>
        /// Main form that owns the socket, endpoint, saved IP, gateway ID and ConnectState used by
        /// every request here. This form replaces MForm.MyTcpClient with its own connection.
        /// </summary>
        private Form_Main MForm;
        /// <summary>
        /// Set true only after this form's own connect attempt ends with a connected socket.
        /// FormClosed checks it before sending the exit request.
        /// </summary>
        private bool DebugConnect;
        
        /// <summary>Clean up any resources being used.</summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // components holds Timer_Test, which was created with the container, so disposing it
            // also disposes the timer.
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form_Test));
            this.label1 = new System.Windows.Forms.Label();
            this.Text_ModbusID = new System.Windows.Forms.TextBox();
            this.Text_IP = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.Text_Comport = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.Text_SocketTimeout = new System.Windows.Forms.TextBox();
            this.Timer_Test = new System.Windows.Forms.Timer(this.components);
            this.label5 = new System.Windows.Forms.Label();
            this.Text_Err = new System.Windows.Forms.TextBox();
            this.label6 = new System.Windows.Forms.Label();
            this.Check_ListenMode = new System.Windows.Forms.CheckBox();
            this.Tab_TestMsg = new System.Windows.Forms.TabControl();
            this.Page_TxPDO = new System.Windows.Forms.TabPage();
            this.List_TxPDO = new System.Windows.Forms.ListBox();
            this.Page_RxPDO = new System.Windows.Forms.TabPage();
            this.List_RxPDO = new System.Windows.Forms.ListBox();
            this.Page_TxSDO = new System.Windows.Forms.TabPage();
            this.List_TxSDO = new System.Windows.Forms.ListBox();
            this.Page_RxSDO = new System.Windows.Forms.TabPage();
            this.List_RxSDO = new System.Windows.Forms.ListBox();
            this.Combo_Node = new System.Windows.Forms.ComboBox();
            this.label7 = new System.Windows.Forms.Label();
            this.label8 = new System.Windows.Forms.Label();
            this.Text_NodeErr = new System.Windows.Forms.TextBox();
            this.Tab_TestMsg.SuspendLayout();
            this.Page_TxPDO.SuspendLayout();
            this.Page_RxPDO.SuspendLayout();
            this.Page_TxSDO.SuspendLayout();
            this.Page_RxSDO.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(189, 42);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(58, 12);
            this.label1.TabIndex = 0;
            this.label1.Text = "Modbus ID";
            // 
            // Text_ModbusID
            // 
            this.Text_ModbusID.Location = new System.Drawing.Point(253, 39);
            this.Text_ModbusID.Name = "Text_ModbusID";
            this.Text_ModbusID.ReadOnly = true;
            this.Text_ModbusID.Size = new System.Drawing.Size(50, 22);
            this.Text_ModbusID.TabIndex = 1;
            // 
            // Text_IP
            // 
            this.Text_IP.Location = new System.Drawing.Point(32, 6);
            this.Text_IP.Name = "Text_IP";
            this.Text_IP.ReadOnly = true;
            this.Text_IP.Size = new System.Drawing.Size(100, 22);
            this.Text_IP.TabIndex = 1;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 9);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(15, 12);
            this.label2.TabIndex = 0;
            this.label2.Text = "IP";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(12, 42);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(50, 12);
            this.label3.TabIndex = 2;
            this.label3.Text = "Com port";
            // 
            // Text_Comport
            // 
            this.Text_Comport.Location = new System.Drawing.Point(68, 39);
            this.Text_Comport.Name = "Text_Comport";
            this.Text_Comport.ReadOnly = true;
            this.Text_Comport.Size = new System.Drawing.Size(115, 22);
            this.Text_Comport.TabIndex = 1;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(149, 9);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(78, 12);
            this.label4.TabIndex = 2;
            this.label4.Text = "Socket Timeout";
            // 
            // Text_SocketTimeout
            // 
            this.Text_SocketTimeout.Location = new System.Drawing.Point(233, 6);
            this.Text_SocketTimeout.Name = "Text_SocketTimeout";
            this.Text_SocketTimeout.ReadOnly = true;
            this.Text_SocketTimeout.Size = new System.Drawing.Size(70, 22);
            this.Text_SocketTimeout.TabIndex = 1;
            // 
            // Timer_Test
            // 
            this.Timer_Test.Interval = 1000;
            this.Timer_Test.Tick += new System.EventHandler(this.Timer_Test_Tick);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(149, 73);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(103, 12);
            this.label5.TabIndex = 0;
            this.label5.Text = "GW-7433D Err State";
            // 
            // Text_Err
            // 
            this.Text_Err.Location = new System.Drawing.Point(253, 70);
            this.Text_Err.Name = "Text_Err";
            this.Text_Err.ReadOnly = true;
            this.Text_Err.Size = new System.Drawing.Size(50, 22);
            this.Text_Err.TabIndex = 1;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(30, 73);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(109, 12);
            this.label6.TabIndex = 0;
            this.label6.Text = "CAN bus Listen Mode";
            // 
            // Check_ListenMode
            // 
            this.Check_ListenMode.AutoSize = true;
            this.Check_ListenMode.Enabled = false;
            this.Check_ListenMode.Location = new System.Drawing.Point(14, 72);
            this.Check_ListenMode.Name = "Check_ListenMode";
            this.Check_ListenMode.Size = new System.Drawing.Size(128, 16);
            this.Check_ListenMode.TabIndex = 4;
            this.Check_ListenMode.Text = "CAN bus Listen Mode";
            this.Check_ListenMode.UseVisualStyleBackColor = true;
            // 
            // Tab_TestMsg
            // 
            this.Tab_TestMsg.Controls.Add(this.Page_TxPDO);
            this.Tab_TestMsg.Controls.Add(this.Page_RxPDO);
            this.Tab_TestMsg.Controls.Add(this.Page_TxSDO);
            this.Tab_TestMsg.Controls.Add(this.Page_RxSDO);
            this.Tab_TestMsg.Location = new System.Drawing.Point(12, 120);
            this.Tab_TestMsg.Name = "Tab_TestMsg";
            this.Tab_TestMsg.SelectedIndex = 0;
            this.Tab_TestMsg.Size = new System.Drawing.Size(291, 174);
            this.Tab_TestMsg.TabIndex = 5;
            // 
            // Page_TxPDO
            // 
            this.Page_TxPDO.Controls.Add(this.List_TxPDO);
            this.Page_TxPDO.Location = new System.Drawing.Point(4, 21);
            this.Page_TxPDO.Name = "Page_TxPDO";
            this.Page_TxPDO.Padding = new System.Windows.Forms.Padding(3);
            this.Page_TxPDO.Size = new System.Drawing.Size(283, 149);
            this.Page_TxPDO.TabIndex = 0;
            this.Page_TxPDO.Text = "TxPDO";
            this.Page_TxPDO.UseVisualStyleBackColor = true;
            // 
            // List_TxPDO
            // 
            this.List_TxPDO.FormattingEnabled = true;
            this.List_TxPDO.ItemHeight = 12;
            this.List_TxPDO.Location = new System.Drawing.Point(6, 6);
            this.List_TxPDO.Name = "List_TxPDO";
            this.List_TxPDO.Size = new System.Drawing.Size(271, 136);
            this.List_TxPDO.TabIndex = 0;
            // 
            // Page_RxPDO
            // 
            this.Page_RxPDO.Controls.Add(this.List_RxPDO);
            this.Page_RxPDO.Location = new System.Drawing.Point(4, 21);
            this.Page_RxPDO.Name = "Page_RxPDO";
            this.Page_RxPDO.Padding = new System.Windows.Forms.Padding(3);
            this.Page_RxPDO.Size = new System.Drawing.Size(283, 149);
            this.Page_RxPDO.TabIndex = 1;
            this.Page_RxPDO.Text = "RxPDO";
            this.Page_RxPDO.UseVisualStyleBackColor = true;
            // 
            // List_RxPDO
            // 
            this.List_RxPDO.FormattingEnabled = true;
            this.List_RxPDO.ItemHeight = 12;
            this.List_RxPDO.Location = new System.Drawing.Point(6, 6);
            this.List_RxPDO.Name = "List_RxPDO";
            this.List_RxPDO.Size = new System.Drawing.Size(271, 136);
            this.List_RxPDO.TabIndex = 1;
            // 
            // Page_TxSDO
            // 
            this.Page_TxSDO.Controls.Add(this.List_TxSDO);
            this.Page_TxSDO.Location = new System.Drawing.Point(4, 21);
            this.Page_TxSDO.Name = "Page_TxSDO";
            this.Page_TxSDO.Size = new System.Drawing.Size(283, 149);
            this.Page_TxSDO.TabIndex = 2;
            this.Page_TxSDO.Text = "TxSDO";
            this.Page_TxSDO.UseVisualStyleBackColor = true;
            // 
            // List_TxSDO
            // 
            this.List_TxSDO.FormattingEnabled = true;
            this.List_TxSDO.ItemHeight = 12;
            this.List_TxSDO.Location = new System.Drawing.Point(6, 6);
            this.List_TxSDO.Name = "List_TxSDO";
            this.List_TxSDO.Size = new System.Drawing.Size(271, 136);
            this.List_TxSDO.TabIndex = 1;
            // 
            // Page_RxSDO
            // 
            this.Page_RxSDO.Controls.Add(this.List_RxSDO);
            this.Page_RxSDO.Location = new System.Drawing.Point(4, 21);
            this.Page_RxSDO.Name = "Page_RxSDO";
            this.Page_RxSDO.Size = new System.Drawing.Size(283, 149);
            this.Page_RxSDO.TabIndex = 3;
            this.Page_RxSDO.Text = "RxSDO";
            this.Page_RxSDO.UseVisualStyleBackColor = true;
            // 
            // List_RxSDO
            // 
            this.List_RxSDO.FormattingEnabled = true;
            this.List_RxSDO.ItemHeight = 12;
            this.List_RxSDO.Location = new System.Drawing.Point(6, 6);
            this.List_RxSDO.Name = "List_RxSDO";
            this.List_RxSDO.Size = new System.Drawing.Size(271, 136);
            this.List_RxSDO.TabIndex = 1;
            // 
            // Combo_Node
            // 
            this.Combo_Node.FormattingEnabled = true;
            this.Combo_Node.Location = new System.Drawing.Point(78, 94);
            this.Combo_Node.Name = "Combo_Node";
            this.Combo_Node.Size = new System.Drawing.Size(82, 20);
            this.Combo_Node.Sorted = true;
            this.Combo_Node.TabIndex = 6;
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(12, 97);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(60, 12);
            this.label7.TabIndex = 2;
            this.label7.Text = "Select Node";
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(163, 97);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(66, 12);
            this.label8.TabIndex = 7;
            this.label8.Text = "-- Node State";
            // 
            // Text_NodeErr
            // 
            this.Text_NodeErr.Location = new System.Drawing.Point(253, 94);
            this.Text_NodeErr.Name = "Text_NodeErr";
            this.Text_NodeErr.ReadOnly = true;
            this.Text_NodeErr.Size = new System.Drawing.Size(50, 22);
            this.Text_NodeErr.TabIndex = 1;
            // 
            // Form_Test
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(315, 306);
            this.Controls.Add(this.label8);
            this.Controls.Add(this.Combo_Node);
            this.Controls.Add(this.Tab_TestMsg);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label7);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.Text_Comport);
            this.Controls.Add(this.Text_IP);
            this.Controls.Add(this.Text_SocketTimeout);
            this.Controls.Add(this.Text_NodeErr);
            this.Controls.Add(this.Text_Err);
            this.Controls.Add(this.Text_ModbusID);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.Check_ListenMode);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "Form_Test";
            this.Text = "Form_Test";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.Form_Test_Load);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.Form_Test_FormClosed);
            this.Tab_TestMsg.ResumeLayout(false);
            this.Page_TxPDO.ResumeLayout(false);
            this.Page_RxPDO.ResumeLayout(false);
            this.Page_TxSDO.ResumeLayout(false);
            this.Page_RxSDO.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        /// <summary>
        /// Leaves MForm null. Load reads MForm with no null check, so only the overload that takes
        /// Form_Main gives a form that can load.
        /// </summary>
        public Form_Test()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Stores the main form so Load, the timer and FormClosed can use its connection state and
        /// shared socket.
        /// </summary>
        public Form_Test(Form_Main main_Form)
        {
            this.InitializeComponent();
            this.MForm = main_Form;
        }

        /// <summary>
        /// Does every step in order on the UI thread, and any failed step closes the form. The
        /// steps are: end the main session, connect with a 3 s limit, start the test session, send
        /// the test-mode request, then send discovery and fill the fields. Blocking socket calls
        /// and the optional 5 s sleep freeze the window while they run.
        /// </summary>
        private void Form_Test_Load(object sender, EventArgs e)
        {
            byte[] btRead = new byte[100];
            // The four 17-byte requests in this form share their first 14 bytes and differ only at
            // indexes 14 and 16. Index 6 is always overwritten with the gateway ID before sending.
            byte[] btID = new byte[17] { 0x01, 0x02, 0x00, 0x00, 0x00, 0x06, 0x01, 0x10, 0x00, 0x00, 0x00, 0x02, 0x04, 0x23, 0x6A, 0x44, 0x01 };
            // Expected bytes at reply offsets 6 to 10 for the test-mode request. The discovery and
            // poll replies are checked against the same first four values at offsets 6 to 9.
            byte[] btOK = new byte[5] { 0x19,0x75,0x04,0x01,0x01};
            bool IsSave = false;
            // If MForm.ConnectState = 1, close TCPclient of Form_Main (Form_Main keep on querying)
            if (MForm.ConnectState == 1)
            {
                // Read before the main session is ended. It only decides whether to wait 5 s after
                // the old socket is closed.
                IsSave = MForm.IsSave;
                if (MForm.EndConnectGW7433D())
                {
                    MForm.MyTcpClient.Close();
                    MForm.MyTcpClient = null;
                    // ConnectState is set to 1 even though the socket is now closed. The
                    // ConnectState == 1 checks after StartConnectGW7433D below, and in FormClosed,
                    // read this value.
                    MForm.ConnectState = 1;
                    if (IsSave)
                    {
                        // Blocks the UI thread for 5 s before the new connection is opened, and
                        // only when IsSave was set.
                        System.Threading.Thread.Sleep(5000);
                    }
                }
                else
                {
                    // Reached before any new socket exists. DebugConnect is still false, so
                    // FormClosed sends no exit request.
                    MessageBox.Show("Please re-connect to GW-7433d", "Test", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    this.Close();
                    return;
                }
            }

            try
            {
                // Replaces the main form's client, so from here on Form_Main and this form use the
                // same socket.
                MForm.MyTcpClient = new TcpClient();

                // Connect to GW-7433d and set Timeout = 3s
                MForm.MyResult = MForm.MyTcpClient.Client.BeginConnect(IPAddress.Parse(MForm.IPSave), 502, null, null);
                // Separate endpoint object to the same address and port. Every SendTo and
                // ReceiveFrom in this form passes it.
                MForm.ipe = new IPEndPoint(IPAddress.Parse(MForm.IPSave), 502);
                // WaitOne's return value is not used. The timeout outcome is read from IsCompleted
                // just below.
                MForm.MyResult.AsyncWaitHandle.WaitOne(3000, true);

                // Still not complete after 3000 ms counts as a timeout. The wait handle and client
                // are closed, and the reference is cleared on Form_Main.
                if (!MForm.MyResult.IsCompleted)
                {
                    MForm.MyResult.AsyncWaitHandle.Close();
                    MForm.MyTcpClient.Close();
                    MForm.MyTcpClient = null;
                    MessageBox.Show("Test Connect Timeout! Please re-connect to GW-7433d", "Test", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    this.Close();
                    return;
                }
                else
                {
                    // A connect that completed but left the socket unconnected is reported as an
                    // address change. DebugConnect is set only on the connected branch.
                    if (MForm.MyTcpClient.Connected)
                    {
                        DebugConnect = true;
                    }
                    else
                    {
                        MForm.MyTcpClient.Close();
                        MForm.MyTcpClient = null;
                        MessageBox.Show("IP Address has changed! Please re-connect to GW-7433d", "Test", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        this.Close();
                        return;
                    }
                }
            }
            catch (Exception err)
            {
                // Also catches an invalid IPSave from IPAddress.Parse. MyTcpClient was assigned
                // before any call that can throw here, so it is non-null.
                MForm.MyTcpClient.Close();
                MForm.MyTcpClient = null;
                MessageBox.Show(err.Message, "Test", MessageBoxButtons.OK, MessageBoxIcon.Error);
                this.Close();
                return;
            }

            // Make Modbus ID
            MForm.ModbusID = MForm.GWIDSave;

            // DebugConnect is already true at this point. If ConnectState is 1 when this form
            // closes, FormClosed still sends the exit request even though this step failed.
            if (!MForm.StartConnectGW7433D())
            {
                MessageBox.Show("Test connect error! Please re-connect to GW-7433d", "Test", MessageBoxButtons.OK, MessageBoxIcon.Error);
                this.Close();
                return;
            }

            // If ConnectState is not 1 after StartConnectGW7433D, Load ends quietly: the fields
            // stay empty and the timer stays off.
            if (MForm.ConnectState == 1)
            {
                // Send modbus ID command to GW-7433D.
                try
                {
                    
                    // The gateway ID is cast to byte, so only its low 8 bits go into index 6; for
                    // example, ID 5 gives 0x05.
                    btID[6] = (byte)MForm.GWIDSave;
                    MForm.MyTcpClient.Client.SendTo(btID, MForm.ipe);
                    try
                    {
                        EndPoint ep = MForm.ipe;
                        // One ReceiveFrom call; only reply offsets 6 to 10 are checked.
                        MForm.MyTcpClient.Client.ReceiveFrom(btRead, ref ep);
                        // A mismatch only shows an information box. Load goes on to discovery
                        // either way.
                        if(btRead[6]!=btOK[0] || btRead[7] != btOK[1] || btRead[8] != btOK[2] || btRead[9] != btOK[3] || btRead[10] != btOK[4])
                        {
                            MessageBox.Show("Into Test mode error.", "Test", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                    catch (SocketException readerr)
                    {
                        // Socket errors on send or receive here are shown but do not stop Load;
                        // the discovery request below is still sent.
                        MessageBox.Show(readerr.Message, "Connecting", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                catch (SocketException senderr)
                {
                    MessageBox.Show(senderr.Message, "Connecting", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                // Send Discovery Node command.
                byte[] btDiscovery = new byte[17] { 0x01, 0x02, 0x00, 0x00, 0x00, 0x06, 0x01, 0x10, 0x00, 0x00, 0x00, 0x02, 0x04, 0x23, 0x47, 0x44, 0x00 };
                // Reply buffer of 300 bytes. Every offset parsed below must fall inside it, or the
                // outer catch reports an index error.
                byte[] btReadDiscovery = new byte[300];

                try
                {
                    btDiscovery[6] = (byte)MForm.GWIDSave;
                    MForm.MyTcpClient.Client.SendTo(btDiscovery, MForm.ipe);
                    try
                    {
                        EndPoint ep = MForm.ipe;
                        MForm.MyTcpClient.Client.ReceiveFrom(btReadDiscovery, ref ep);
                        // Only this header check gates parsing. A reply that fails it leaves all
                        // fields empty and the timer off, with no message.
                        if (btReadDiscovery[6] == 0x19 && btReadDiscovery[7] == 0x75 && btReadDiscovery[8] == 0x04 && btReadDiscovery[9] == 0x01)
                        {
                            // Number of node records that follow in the reply.
                            byte NodeCount = btReadDiscovery[12];
                            UInt16 count = 0;
                            int i;
                            byte[] Nodes = new byte[10];

                            // Set GW-7433D's information.
                            Text_IP.Text = MForm.IPSave;
                            // Shows the Modbus ID reported by the gateway at offset 13, not the
                            // GWIDSave value that was sent.
                            Text_ModbusID.Text = btReadDiscovery[13].ToString();

                            // Each node record is 23 bytes starting at offset 19, and only its
                            // first byte, the node ID, is used. With NodeCount 2, the IDs are at
                            // offsets 19 and 42.
                            for (i = 0; i < NodeCount; i++)
                            {
                                Nodes[i] = btReadDiscovery[19 + 23 * i];
                                Combo_Node.Items.Add(Nodes[i].ToString());
                            }

                            // Combo_Node is sorted as strings, so index 0 is the smallest string.
                            // With nodes 2 and 10, "10" is selected first. The timer reads
                            // SelectedItem on each tick.
                            Combo_Node.SelectedIndex = 0;
                            // The serial settings block starts right after the last node record.
                            // With NodeCount 2 it starts at 19 + 46 = 65.
                            count = (UInt16)(19 + 23 * NodeCount);

                            string Com_Idx, Baudrate, Data_bit, Parity_bit, Stop_bit;

                            // Post-increment reads the byte and then moves to the next field. A
                            // value of 0x02 means Com2; any other value means Com1.
                            if (btReadDiscovery[count++] == 0x02)
                            {
                                Com_Idx = "Com2";
                            }
                            else
                            {
                                Com_Idx = "Com1";
                            }

                            // Codes 0 to 7 map to rising baud rates; any other code shows "UnKnow
                            // Baud".
                            switch (btReadDiscovery[count++])
                            {
                                case 0:
                                    Baudrate = "1200";
                                    break;
                                case 1:
                                    Baudrate = "2400";
                                    break;
                                case 2:
                                    Baudrate = "4800";
                                    break;
                                case 3:
                                    Baudrate = "9600";
                                    break;
                                case 4:
                                    Baudrate = "19200";
                                    break;
                                case 5:
                                    Baudrate = "38400";
                                    break;
                                case 6:
                                    Baudrate = "57600";
                                    break;
                                case 7:
                                    Baudrate = "115200";
                                    break;
                                default:
                                    Baudrate = "UnKnow Baud";
                                    break;
                            }

                            // 0x01 shows 7 data bits; any other value shows 8.
                            if (btReadDiscovery[count++] == 0x01)
                            {
                                Data_bit = "7";
                            }
                            else
                            {
                                Data_bit = "8";
                            }

                            // The parity byte is read here without advancing, which is why count
                            // is incremented on its own further down. A value of 1 shows "0", 2
                            // shows "1", and anything else shows "2".
                            if (btReadDiscovery[count] == 0x01)
                            {
                                Parity_bit = "0";
                            }
                            else if (btReadDiscovery[count] == 0x02)
                            {
                                Parity_bit = "1";
                            }
                            else
                            {
                                Parity_bit = "2";
                            }

                            count++;

                            // 0x01 shows one stop bit; any other value shows two.
                            if (btReadDiscovery[count++] == 0x01)
                            {
                                Stop_bit = "1";
                            }
                            else
                            {
                                Stop_bit = "2";
                            }

                            // For example, bytes 1, 3, 0, 1, 1 produce "Com1:9600,8.0.1".
                            Text_Comport.Text = Com_Idx + ":" + Baudrate + "," + Data_bit + "." + Parity_bit + "." + Stop_bit;

                            // Any nonzero byte ticks the box. The checkbox is disabled in the
                            // designer, so it only displays the value.
                            if (btReadDiscovery[count++] == 0x00)
                            {
                                Check_ListenMode.Checked = false;
                            }
                            else
                            {
                                Check_ListenMode.Checked = true;
                            }

                            // This byte is skipped without being read.
                            count++;

                            // Four bytes read in the machine's byte order. With NodeCount 2 they
                            // sit at offsets 72 to 75. On a little-endian host, bytes E8 03 00 00
                            // show "1000 ms".
                            Text_SocketTimeout.Text = BitConverter.ToUInt32(btReadDiscovery, count).ToString() + " ms";

                            // Polling starts only after the whole settings block has been parsed
                            // without an exception.
                            Timer_Test.Enabled = true;
                        }
                    }
                    catch (Exception readerr)
                    {
                        // Covers receive errors and parse errors, such as an offset past the
                        // buffer. In both cases the timer stays off.
                        MessageBox.Show(readerr.Message, "Read Setting", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                catch (Exception senderr)
                {
                    MessageBox.Show(senderr.Message, "Read Setting", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Sends the exit request only when this form's connect succeeded and ConnectState is still
        /// 1. The socket itself is left open on Form_Main.
        /// </summary>
        private void Form_Test_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (DebugConnect && MForm.ConnectState == 1)
            {
                byte[] btRead = new byte[100];
                byte[] btExitTest = new byte[17] { 0x01, 0x02, 0x00, 0x00, 0x00, 0x06, 0x01, 0x10, 0x00, 0x00, 0x00, 0x02, 0x04, 0x23, 0x6A, 0x44, 0x02 };
                
                // Send EXIT Test command.
                try
                {
                    btExitTest[6] = (byte)MForm.GWIDSave;
                    MForm.MyTcpClient.Client.SendTo(btExitTest, MForm.ipe);
                    try
                    {
                        EndPoint ep = MForm.ipe;
                        // Waits for a reply, but its contents are not checked.
                        MForm.MyTcpClient.Client.ReceiveFrom(btRead, ref ep);
                    }
                    catch (SocketException readerr)
                    {
                        MessageBox.Show(readerr.Message, "Connecting", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                catch (SocketException senderr)
                {
                    MessageBox.Show(senderr.Message, "Connecting", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                // After this, no further tick can poll over the shared socket once the exit
                // request has gone out.
                Timer_Test.Enabled = false;
            }
        }

        /// <summary>
        /// Polls the gateway once a second. It walks a variable-length reply made of counted node
        /// blocks, fills the four lists for the node selected in Combo_Node, and skips the blocks
        /// of every other node by advancing count the same way.
        /// </summary>
        private void Timer_Test_Tick(object sender, EventArgs e)
        {
            byte[] btTest = new byte[17] { 0x01, 0x02, 0x00, 0x00, 0x00, 0x06, 0x01, 0x10, 0x00, 0x00, 0x00, 0x02, 0x04, 0x23, 0x6A, 0x44, 0x03 };
            // Reply buffer of 2100 bytes. A reply larger than this, or offsets beyond it, end up
            // in the outer catch and stop the timer.
            byte[] btRead = new byte[2100];

            try
            {
                btTest[6] = (byte)MForm.GWIDSave;
                MForm.MyTcpClient.Client.SendTo(btTest, MForm.ipe);
                try
                {
                    int k = 0, Node_idx = 0;
                    // Offset 10 holds the gateway error state. The node count follows it, then one
                    // block per node.
                    UInt16 count = 10;
                    EndPoint ep = MForm.ipe;
                    MForm.MyTcpClient.Client.ReceiveFrom(btRead, ref ep);

                    // The lists are cleared before the header check, so a reply with a bad header
                    // leaves all four lists empty until the next tick.
                    List_TxPDO.Items.Clear();
                    List_RxPDO.Items.Clear();
                    List_TxSDO.Items.Clear();
                    List_RxSDO.Items.Clear();

                    // With no selection, SelectedItem is null. The ToString call then throws, and
                    // the catch below stops the timer.
                    Node_idx = Convert.ToByte(Combo_Node.SelectedItem.ToString(), 10);

                    if (btRead[6] == 0x19 && btRead[7] == 0x75 && btRead[8] == 0x04 && btRead[9] == 0x01)
                    {
                        Text_Err.Text = btRead[count++].ToString();

                        // Each of the k node blocks holds: node ID, node state, then four counted
                        // lists (TxPDO, RxPDO, TxSDO, RxSDO).
                        k = btRead[count++];
                        int i;
                        for (i = 0; i < k; i++)
                        {
                            // Only the block whose ID byte equals the selected node is shown;
                            // every other block goes to the skip path.
                            if (btRead[count] == Node_idx)
                            {
                                int j;
                                UInt32 CobID = 0;
                                UInt16 CobLength = 0;
                                bool IsRemote = false;
                                byte[] Data = new byte[8];
                                string show_str;

                                count++;
                                Text_NodeErr.Text = btRead[count++].ToString();

                                // Each TxPDO entry is: 2-byte COB ID, a flag byte, a length byte,
                                // then that many data bytes. Data has room for 8 bytes.
                                j = btRead[count++];
                                List_TxPDO.Items.Clear();
                                for (i = 0; i < j; i++)
                                {
                                    CobID = 0;
                                    CobLength = 0;
                                    IsRemote = false;
                                    Data = new byte[8];

                                    // Read in the machine's byte order from two reply bytes, then
                                    // widened to UInt32.
                                    CobID = BitConverter.ToUInt16(btRead, count);
                                    count += 2;
                                    // A nonzero flag shows the length and data. A zero flag shows
                                    // "remote timeout" in their place.
                                    if (btRead[count++] != 0)
                                    {
                                        IsRemote = true;
                                    }
                                    CobLength = btRead[count++];
                                    Array.Copy(btRead, count, Data, 0, CobLength);
                                    count += CobLength;

                                    // For example, COB ID 0x181 with data 0A FF gives "181  2
                                    // data: 0A FF". "X" adds no zero padding.
                                    show_str = CobID.ToString("X") + "  ";
                                    if (IsRemote)
                                    {
                                        show_str += CobLength.ToString() + "  data:";
                                        for (int m = 0; m < CobLength; m++)
                                        {
                                            show_str += " " + Data[m].ToString("X2");
                                        }
                                    }
                                    else
                                    {
                                        show_str += "remote timeout";
                                    }
                                    List_TxPDO.Items.Add(show_str);
                                }

                                // Each RxPDO entry is: 2-byte COB ID, fun_code, res, a flag byte,
                                // a length byte, then the data bytes.
                                j = btRead[count++];
                                List_RxPDO.Items.Clear();
                                for (i = 0; i < j; i++)
                                {
                                    CobID = 0;
                                    CobLength = 0;
                                    IsRemote = false;
                                    Data = new byte[8];

                                    CobID = BitConverter.ToUInt16(btRead, count);
                                    count += 2;
                                    byte fun_code = btRead[count++];
                                    byte res = btRead[count++];
                                    if (btRead[count++] != 0)
                                    {
                                        IsRemote = true;
                                    }
                                    CobLength = btRead[count++];
                                    Array.Copy(btRead, count, Data, 0, CobLength);
                                    count += CobLength;

                                    show_str = CobID.ToString("X") + "  ";
                                    if (IsRemote)
                                    {
                                        show_str += CobLength.ToString() + "  data:";
                                        for (int m = 0; m < CobLength; m++)
                                        {
                                            show_str += " " + Data[m].ToString("X2");
                                        }
                                    }
                                    else
                                    {
                                        // With a zero flag, "wait to write..." is shown only when
                                        // fun_code and res are both 0. Every other combination
                                        // shows "write data error".
                                        if (fun_code == 0)
                                        {
                                            if (res == 0)
                                            {
                                                show_str += "wait to write...";
                                            }
                                            else
                                            {
                                                show_str += "write data error";
                                            }
                                        }
                                        else
                                        {
                                            show_str += "write data error";
                                        }
                                    }
                                    List_RxPDO.Items.Add(show_str);
                                }

                                // Each TxSDO entry is: 2-byte index, subindex, a flag byte, a
                                // length byte, then up to 4 data bytes.
                                j = btRead[count++];
                                List_TxSDO.Items.Clear();
                                for (i = 0; i < j; i++)
                                {
                                    UInt32 Index = 0;
                                    byte subIndex = 0;
                                    UInt16 Length = 0;
                                    IsRemote = false;
                                    Data = new byte[4];

                                    Index = BitConverter.ToUInt16(btRead, count);
                                    count += 2;
                                    subIndex = btRead[count++];
                                    if (btRead[count++] != 0)
                                    {
                                        IsRemote = true;
                                    }
                                    Length = btRead[count++];
                                    Array.Copy(btRead, count, Data, 0, Length);
                                    count += Length;

                                    // Index is padded to four hex digits and subindex to two; for
                                    // example, index 0x1000 and subindex 0 give "1000:00  ".
                                    show_str = Index.ToString("X4") + ":" + subIndex.ToString("X2") + "  ";
                                    if (IsRemote)
                                    {
                                        show_str += Length.ToString() + "  data:";
                                        for (int m = 0; m < Length; m++)
                                        {
                                            show_str += " " + Data[m].ToString("X2");
                                        }
                                    }
                                    else
                                    {
                                        // With a zero flag, the four Data bytes are read as one
                                        // code. A nonzero code shows "read data abort". A zero
                                        // code, including Length 0 that leaves Data zeroed, shows
                                        // "read data timeout".
                                        UInt32 Err = BitConverter.ToUInt32(Data, 0);
                                        if (Err != 0)
                                        {
                                            show_str += "read data abort";
                                        }
                                        else
                                        {
                                            show_str += "read data timeout";

                                        } 
                                    }
                                    List_TxSDO.Items.Add(show_str);
                                }

                                // Each RxSDO entry is: 2-byte index, subindex, upd, a flag byte, a
                                // length byte, then up to 4 data bytes.
                                j = btRead[count++];
                                List_RxSDO.Items.Clear();
                                for (i = 0; i < j; i++)
                                {
                                    UInt32 Index = 0;
                                    byte subIndex = 0;
                                    UInt16 Length = 0;
                                    IsRemote = false;
                                    Data = new byte[4];

                                    Index = BitConverter.ToUInt16(btRead, count);
                                    count += 2;
                                    subIndex = btRead[count++];
                                    byte upd = btRead[count++];
                                    if (btRead[count++] != 0)
                                    {
                                        IsRemote = true;
                                    }
                                    Length = btRead[count++];
                                    Array.Copy(btRead, count, Data, 0, Length);
                                    count += Length;

                                    show_str = Index.ToString("X4") + ":" + subIndex.ToString("X2") + "  ";
                                    if (IsRemote)
                                    {
                                        // Only the byte count is shown here, not the data bytes.
                                        show_str += Length.ToString() + "  byte data write ok";
                                    }
                                    else
                                    {
                                        // Checks run in order: a nonzero code means abort, then
                                        // upd 0 means still waiting, and anything else means
                                        // timeout.
                                        UInt32 Err = BitConverter.ToUInt32(Data, 0);
                                        if (Err != 0)
                                        {
                                            show_str += "write data abort";
                                        }
                                        else if(upd == 0)
                                        {
                                            show_str += "wait to write...";
                                        }
                                        else
                                        {
                                            show_str += "write data timeout";

                                        }
                                    }
                                    List_RxSDO.Items.Add(show_str);
                                }
                                // Stops scanning once the selected node is shown, so blocks after
                                // it are never read.
                                break;
                            }
                            else
                            {
                                // Skips the node ID and node state bytes, then steps over each
                                // list using the same entry layouts as the parsing path above.
                                int jn = 0;
                                count += 2;
                                jn = btRead[count++];
                                // A TxPDO entry has 3 bytes before its length (2 for the COB ID, 1
                                // flag). An entry with length 8 spans 3 + 1 + 8 = 12 bytes.
                                for (int m = 0; m < jn; m++)
                                {
                                    ushort nn = 0;
                                    count += 3;
                                    nn = btRead[count++];
                                    count += nn;
                                }

                                jn = btRead[count++];
                                // An RxPDO entry has 5 bytes before its length: 2 for the COB ID,
                                // then fun_code, res and the flag.
                                for (int m = 0; m < jn; m++)
                                {
                                    ushort nn = 0;
                                    count += 5;
                                    nn = btRead[count++];
                                    count += nn;
                                }

                                jn = btRead[count++];
                                // A TxSDO entry has 4 bytes before its length: 2 for the index,
                                // then subindex and the flag.
                                for (int m = 0; m < jn; m++)
                                {
                                    ushort nn = 0;
                                    count += 4;
                                    nn = btRead[count++];
                                    count += nn;
                                }

                                jn = btRead[count++];
                                // An RxSDO entry has 5 bytes before its length: 2 for the index,
                                // then subindex, upd and the flag.
                                for (int m = 0; m < jn; m++)
                                {
                                    ushort nn = 0;
                                    count += 5;
                                    nn = btRead[count++];
                                    count += nn;
                                }
                            }
                        }
                    }
                }
                catch (Exception readerr)
                {
                    // Any failure stops polling. Only Load starts the timer, so polling resumes
                    // only when the form is opened again.
                    Timer_Test.Enabled = false;
                    MessageBox.Show(readerr.Message, "Read Setting", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception senderr)
            {
                Timer_Test.Enabled = false;

                MessageBox.Show(senderr.Message, "Read Setting", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
