/*
 * Provides the dialog that opens and closes the Modbus TCP link to the gateway, keeping all
 * connection state on the main form passed to the constructor. On load, it enables or locks the
 * buttons and text boxes to match whether the main form's client is connected. Connect starts a
 * socket connect and waits up to TcpTimeout. On success it stores the ID, address and port on the
 * main form, then runs the main form's start, IP, main-setting and slave-map reads in that order,
 * saves IP and ID to the registry and closes. Disconnect ends the session through the main form
 * and drops the client. Load and both button handlers read MForm, so the dialog works only when
 * built with the main form.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace GW_7433D_Utility
{
    public class Form_Connect : Form
    {
        /// <summary>
        /// Milliseconds, so 5000 is 5 s; used both as the connect wait and as the socket send and
        /// receive timeouts.
        /// </summary>
        private const int TcpTimeout = 5000;

        /// <summary>
        /// Owner of the TcpClient, endpoint, IDs and device-read routines; only the one-argument
        /// constructor sets it.
        /// </summary>
        private Form_Main MForm;

        private IContainer components;

        public Button Btn_Connect;
        public Button Btn_DisConnect;
        public TextBox Text_IP;
        public TextBox Text_TCPPort;
        public TextBox Text_GWID;

        private Label label1;
        private Label label2;
        private Label label3;

        public Form_Connect()
        {
            InitializeComponent();
        }

        public Form_Connect(Form_Main main_Form)
        {
            InitializeComponent();
            MForm = main_Form;
        }

        private void Form_Connect_Load(object sender, EventArgs e)
        {
            // The handlers below reset the client to null on every failure and on disconnect, so
            // null means no session and only Connect is offered.
            if (MForm.MyTcpClient == null)
            {
                Btn_Connect.Enabled = true;
                Btn_DisConnect.Enabled = false;
                return;
            }
            try
            {
                // While connected, the fields show the live session's values and are locked, so
                // they cannot drift from what the main form holds.
                if (MForm.MyTcpClient.Connected)
                {
                    int port = MForm.tcpPort;
                    ushort modbusId = MForm.ModbusID;
                    Text_IP.Text = MForm.ipAddress.ToString();
                    Text_TCPPort.Text = port.ToString();
                    Text_GWID.Text = modbusId.ToString();
                    Btn_Connect.Enabled = false;
                    Btn_DisConnect.Enabled = true;
                    Text_IP.Enabled = false;
                    Text_TCPPort.Enabled = false;
                    Text_GWID.Enabled = false;
                }
                else
                {
                    Btn_Connect.Enabled = true;
                    Btn_DisConnect.Enabled = false;
                }
            }
            catch (NullReferenceException ex)
            {
                Btn_Connect.Enabled = true;
                Btn_DisConnect.Enabled = false;
                Console.WriteLine(ex.Message);
            }
        }

        private void Form_Connect_FormClosed(object sender, FormClosedEventArgs e)
        {
        }

        private void Btn_Connect_Click(object sender, EventArgs e)
        {
            try
            {
                MForm.MyTcpClient = new TcpClient();
                // BeginConnect returns at once; the result is kept on the main form and waited on
                // with a timeout just below.
                MForm.MyResult = MForm.MyTcpClient.Client.BeginConnect(IPAddress.Parse(Text_IP.Text), Convert.ToInt32(Text_TCPPort.Text), null, null);
                MForm.ipe = new IPEndPoint(IPAddress.Parse(Text_IP.Text), Convert.ToInt32(Text_TCPPort.Text));
                // Blocks the UI thread for up to 5 s; a late connect is treated as a timeout by
                // the IsCompleted check.
                MForm.MyResult.AsyncWaitHandle.WaitOne(TcpTimeout, true);
                // On timeout, the wait handle and client are closed and the client is reset to
                // null, so Load and a later Connect both see no connection.
                if (!MForm.MyResult.IsCompleted)
                {
                    MForm.MyResult.AsyncWaitHandle.Close();
                    MForm.MyTcpClient.Close();
                    MForm.MyTcpClient = null;
                    MessageBox.Show("Modbus TCP Connect Timeout !", "Connecting", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
                else if (MForm.MyTcpClient.Connected)
                {
                    // Values are stored only once the socket reports connected; an empty ID or
                    // port text throws FormatException, which the catch below handles.
                    MForm.ModbusID = Convert.ToUInt16(Text_GWID.Text);
                    MForm.ipAddress = IPAddress.Parse(Text_IP.Text);
                    MForm.tcpPort = Convert.ToInt32(Text_TCPPort.Text);
                    MForm.MyTcpClient.Client.SendTimeout = TcpTimeout;
                    MForm.MyTcpClient.Client.ReceiveTimeout = TcpTimeout;
                    // A short pause before the first exchange with the gateway.
                    Thread.Sleep(100);
                    // If start fails, the client is just closed and cleared, with no message here.
                    if (MForm.StartConnectGW7433D())
                    {
                        // Clears the PDO and SDO lists of the first ten devices so the reads below
                        // refill them from scratch.
                        for (int i = 0; i < 10; i++)
                        {
                            MForm.tree_GW7433D.CANopenDevice[i].List_RxPDO.Items.Clear();
                            MForm.tree_GW7433D.CANopenDevice[i].List_TxPDO.Items.Clear();
                            MForm.tree_GW7433D.CANopenDevice[i].List_RxSDO.Items.Clear();
                            MForm.tree_GW7433D.CANopenDevice[i].List_TxSDO.Items.Clear();
                        }
                        // Each read runs only if the one before succeeded. A failed read shows a
                        // message, yet the session still counts as open: fields are locked, the
                        // registry is written and the dialog closes.
                        if (MForm.ReadIPAddress())
                        {
                            Thread.Sleep(100);
                            if (MForm.ReadGW7433DMainSetting())
                            {
                                Thread.Sleep(100);
                                if (!MForm.ReadSlaveMapSetting())
                                    MessageBox.Show("Slave Mapping Read Error !", "Connecting", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                            }
                            else
                                MessageBox.Show("GW-7433D Setting Read Error !", "Connecting", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        }
                        else
                            MessageBox.Show("IP Setting Read Error !", "Connecting", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        Btn_Connect.Enabled = false;
                        Btn_DisConnect.Enabled = true;
                        Text_IP.Enabled = false;
                        Text_TCPPort.Enabled = false;
                        Text_GWID.Enabled = false;
                        // Keeps a copy of the ID and IP that the session was opened with.
                        MForm.GWIDSave = MForm.ModbusID;
                        MForm.IPSave = Text_IP.Text;
                        MForm.Test_Main.Enabled = true;
                        // The user's own hive, which needs no administrator rights.
                        RegistryKey software = Registry.CurrentUser.CreateSubKey("SOFTWARE\\LANNOTRA\\GW-7433D");
                        // CreateSubKey opens the key or creates it, so the values are written on
                        // first use as well as later.
                        if (software != null)
                        {
                            software.SetValue("IP", Text_IP.Text);
                            software.SetValue("Modbus ID", Text_GWID.Text);
                            software.Close();
                        }
                        Close();
                    }
                    else
                    {
                        MForm.MyTcpClient?.Close();
                        MForm.MyTcpClient = null;
                    }
                }
                else
                {
                    MForm.MyTcpClient.Close();
                    MForm.MyTcpClient = null;
                    MessageBox.Show("IP Address Error !", "Connecting", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            }
            catch (FormatException ex)
            {
                MForm.MyTcpClient.Close();
                MForm.MyTcpClient = null;
                MessageBox.Show(ex.Message, "Connecting", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            catch (SocketException ex)
            {
                MForm.MyTcpClient.Close();
                MForm.MyTcpClient = null;
                MessageBox.Show(ex.Message, "Connecting", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// The UI is reset and the client closed and cleared even when ending the session reports
        /// an error, so the next Load offers Connect.
        /// </summary>
        private void Btn_DisConnect_Click(object sender, EventArgs e)
        {
            if (!MForm.EndConnectGW7433D())
                MessageBox.Show("Disconnect error, socket already lose", "DisConnect", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            Btn_Connect.Enabled = true;
            Btn_DisConnect.Enabled = false;
            Text_IP.Enabled = true;
            Text_TCPPort.Enabled = true;
            Text_GWID.Enabled = true;
            MForm.Test_Main.Enabled = false;
            MForm.MyTcpClient.Close();
            MForm.MyTcpClient = null;
        }

        private void Text_GWID_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Lets only digits and backspace through, so 'a' or '-' is dropped; pasted text is not
            // filtered here, which KeyUp covers.
            if ("1234567890".IndexOf(e.KeyChar) == -1 && e.KeyChar != '\b')
                e.Handled = true;
        }

        private void Text_GWID_KeyUp(object sender, KeyEventArgs e)
        {
            // TryParse also fails on non-digit text and on values above 65535, so both are
            // replaced by "1" before the range check.
            if (!UInt16.TryParse(this.Text_GWID.Text, out _))
                this.Text_GWID.Text = "1";
            // Keeps the ID in 1..255. For example, empty, pasted text that is no number or "0"
            // becomes "1", "300" becomes "255", and "007" is left as it is (value 7).
            if (Convert.ToUInt16(this.Text_GWID.Text) > byte.MaxValue)
                this.Text_GWID.Text = "255";
            else if (Convert.ToUInt16(this.Text_GWID.Text) == 0)
                this.Text_GWID.Text = "1";
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.Btn_Connect = new System.Windows.Forms.Button();
            this.Btn_DisConnect = new System.Windows.Forms.Button();
            this.Text_IP = new System.Windows.Forms.TextBox();
            this.Text_TCPPort = new System.Windows.Forms.TextBox();
            this.Text_GWID = new System.Windows.Forms.TextBox();

            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form_Connect));
            this.SuspendLayout();

            this.Btn_Connect.Font = new Font("Arial Black", 12f, System.Drawing.FontStyle.Bold, GraphicsUnit.Point, (byte)0);
            this.Btn_Connect.Location = new Point(53, 138);
            this.Btn_Connect.Name = "Btn_Connect";
            this.Btn_Connect.Size = new Size(122, 39);
            this.Btn_Connect.TabIndex = 0;
            this.Btn_Connect.Text = "Connect";
            this.Btn_Connect.UseVisualStyleBackColor = true;
            this.Btn_Connect.Click += new EventHandler(this.Btn_Connect_Click);

            this.Btn_DisConnect.Font = new Font("Arial Black", 12f, System.Drawing.FontStyle.Bold, GraphicsUnit.Point, (byte)0);
            this.Btn_DisConnect.Location = new Point(217, 138);
            this.Btn_DisConnect.Name = "Btn_DisConnect";
            this.Btn_DisConnect.Size = new Size(122, 39);
            this.Btn_DisConnect.TabIndex = 0;
            this.Btn_DisConnect.Text = "DisConnect";
            this.Btn_DisConnect.UseVisualStyleBackColor = true;
            this.Btn_DisConnect.Click += new EventHandler(this.Btn_DisConnect_Click);


            this.label1.AutoSize = true;
            this.label1.Font = new Font("Arial Black", 12f, System.Drawing.FontStyle.Bold, GraphicsUnit.Point, (byte)0);
            this.label1.Location = new Point(11, 9);
            this.label1.Name = "label1";
            this.label1.Size = new Size(200, 23);
            this.label1.TabIndex = 1;
            this.label1.Text = "GW-7433D IP Address";
            this.label1.TextAlign = ContentAlignment.MiddleRight;

            this.Text_IP.Font = new Font("Arial Black", 12f, System.Drawing.FontStyle.Bold, GraphicsUnit.Point, (byte)0);
            this.Text_IP.Location = new Point(217, 6);
            this.Text_IP.MaxLength = 15;
            this.Text_IP.Name = "Text_IP";
            this.Text_IP.Size = new Size(161, 30);
            this.Text_IP.TabIndex = 2;
            this.Text_IP.Text = "192.168.255.1";
            this.Text_IP.TextAlign = HorizontalAlignment.Center;


            this.label2.AutoSize = true;
            this.label2.Font = new Font("Arial Black", 12f, System.Drawing.FontStyle.Bold, GraphicsUnit.Point, (byte)0);
            this.label2.Location = new Point(49, 52);
            this.label2.Name = "label2";
            this.label2.Size = new Size(162, 23);
            this.label2.TabIndex = 1;
            this.label2.Text = "Modbus TCP Port";
            this.label2.TextAlign = ContentAlignment.MiddleRight;

            this.Text_TCPPort.Font = new Font("Arial Black", 12f, System.Drawing.FontStyle.Bold, GraphicsUnit.Point, (byte)0);
            this.Text_TCPPort.Location = new Point(217, 49);
            this.Text_TCPPort.MaxLength = 15;
            this.Text_TCPPort.Name = "Text_TCPPort";
            this.Text_TCPPort.ReadOnly = true;
            this.Text_TCPPort.Size = new Size(161, 30);
            this.Text_TCPPort.TabIndex = 2;
            this.Text_TCPPort.Text = "502";
            this.Text_TCPPort.TextAlign = HorizontalAlignment.Center;


            this.label3.AutoSize = true;
            this.label3.Font = new Font("Arial Black", 12f, System.Drawing.FontStyle.Bold, GraphicsUnit.Point, (byte)0);
            this.label3.Location = new Point(40, 97);
            this.label3.Name = "label3";
            this.label3.Size = new Size(171, 23);
            this.label3.TabIndex = 1;
            this.label3.Text = "Modbus Station ID";
            this.label3.TextAlign = ContentAlignment.MiddleRight;

            this.Text_GWID.Font = new Font("Arial Black", 12f, System.Drawing.FontStyle.Bold, GraphicsUnit.Point, (byte)0);
            this.Text_GWID.Location = new Point(217, 94);
            this.Text_GWID.MaxLength = 3;
            this.Text_GWID.Name = "Text_GWID";
            this.Text_GWID.Size = new Size(161, 30);
            this.Text_GWID.TabIndex = 2;
            this.Text_GWID.Text = "1";
            this.Text_GWID.TextAlign = HorizontalAlignment.Center;
            this.Text_GWID.KeyUp += new KeyEventHandler(this.Text_GWID_KeyUp);
            this.Text_GWID.KeyPress += new KeyPressEventHandler(this.Text_GWID_KeyPress);


            this.AutoScaleDimensions = new SizeF(6f, 12f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(390, 197);

            this.Controls.Add(this.Text_GWID);
            this.Controls.Add(this.Text_TCPPort);
            this.Controls.Add(this.Text_IP);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.Btn_DisConnect);
            this.Controls.Add(this.Btn_Connect);
            this.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            this.MaximizeBox = false;
            this.Name = "Form_Connect";
            this.Text = "Connect to GW-7433D";
            this.Load += new System.EventHandler(this.Form_Connect_Load);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.Form_Connect_FormClosed);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
