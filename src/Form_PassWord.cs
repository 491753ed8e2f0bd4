/*
 * Runs the password dialog for a GW-7433D connection in one of three modes, chosen on load from
 * the main form's state: checking a password to log in, changing it, or setting one when none is
 * enabled. Login, change and set each build a fixed Modbus TCP write-multiple-registers frame
 * (unit ID at byte 6, function 0x10 at byte 7). Each sends it on the main form's socket to
 * MForm.ipe, reads one reply into a 100-byte buffer and treats byte 12 equal to 0x02 as
 * acceptance. Default sends one frame and reads no reply. Results go back through flags on the
 * main form, and closing the dialog acts on those flags.
 */
using System;
using System.Net;
using System.Text;
using Microsoft.Win32;
using System.Net.Sockets;
using System.Windows.Forms;

namespace GW_7433D_Utility
{
    public partial class Form_PassWord : Form
    {
        /// <summary>
        /// Main form that owns the socket, endpoint, Modbus ID and the password flags this dialog
        /// reads and writes.
        /// </summary>
        private Form_Main MForm;
        /// <summary>
        /// 0 means set, 1 means login and 2 means change; chosen in Form_PassWord_Load and used by
        /// Btn_Login_Click to pick its branch.
        /// </summary>
        private Byte Password_mode;
        /// <summary>
        /// Leaves MForm unassigned; every handler reads MForm, which only the other constructor
        /// sets.
        /// </summary>
        public Form_PassWord()
        {
            InitializeComponent();
        }

        public Form_PassWord(Form_Main main_Form)
        {
            InitializeComponent();
            MForm = main_Form;
        }

        private void Form_PassWord_Load(object sender, EventArgs e)
        {
            // Password_Enable false means the device has no password yet, so the dialog opens in
            // set mode; otherwise GWIDSave picks between login and change.
            if (MForm.Password_Enable == true)
            {
                // In this file GWIDSave is assigned only after a successful login, so 0 means no
                // session has been established yet.
                if (MForm.GWIDSave == 0)   // connect
                {
                    // Reset to 0 here; an accepted login sets it to 1.
                    MForm.ConnectState = 0;
                    Password_mode = 1;
                    this.Text = "Password";
                    Btn_Login.Text = "Login";                    
                    Lab_Password_describe.Text = "Please Input Password to Connect GW-7433D\nOr click Default to Restore Factory defaults";
                    // Only the current-password row is shown, and the Default button is visible in
                    // this mode alone.
                    Lab_Password.Visible = true;
                    Text_Password.Visible = true;
                    Text_Password.Text = "";

                    Lab_Password_1.Visible = false;
                    Text_Password_1.Visible = false;
                    Text_Password_1.Text = "";
                    Lab_Password_2.Visible = false;
                    Text_Password_2.Visible = false;
                    Text_Password_2.Text = "";

                    Btn_Default.Visible = true;
                    Btn_Login.Visible = true;
                }
                else                        // change
                {
                    Password_mode = 2;
                    this.Text = "Change Password";
                    Btn_Login.Text = "Change";
                    Lab_Password_describe.Text = "Please Input Current Password, New Password\n and Password Repeat";
                    Lab_Password.Visible = true;
                    Text_Password.Visible = true;
                    Text_Password.Text = "";

                    Lab_Password_1.Visible = true;
                    Text_Password_1.Visible = true;
                    Text_Password_1.Text = "";
                    Lab_Password_2.Visible = true;
                    Text_Password_2.Visible = true;
                    Text_Password_2.Text = "";

                    Btn_Default.Visible = false;
                    Btn_Login.Visible = true;
                }
            }
            else
            {
                Password_mode = 0;
                this.Text = "Set Password";
                Btn_Login.Text = "Set";
                Lab_Password_describe.Text = "Input New Password and Password Repeat";
                // The current-password row is hidden because there is none to check; only the new
                // password and its repeat are entered.
                Lab_Password.Visible = false;
                Text_Password.Visible = false;
                Text_Password.Text = "";

                Lab_Password_1.Visible = true;
                Text_Password_1.Visible = true;
                Text_Password_1.Text = "";
                Lab_Password_2.Visible = true;
                Text_Password_2.Visible = true;
                Text_Password_2.Text = "";

                Btn_Default.Visible = false;
                Btn_Login.Visible = true;
            }
        }

        private void Btn_Login_Click(object sender, EventArgs e)
        {
            int i;
            // One reply buffer serves every exchange in this handler; each reply is checked at
            // fixed offsets 6 to 12.
            Byte[] RecvCmd = new Byte[100];

            if (Password_mode == 0)     // set new password
            {
                // Bytes 0-6 form the Modbus TCP header with the unit ID last, byte 7 is function
                // 0x10, bytes 8-11 give start address 0 and quantity 6, and byte 12 is the byte
                // count 12. Byte 16 is 0x01 and the new password goes into bytes 17-24, so up to 8
                // ASCII characters fit, matching the boxes' MaxLength of 8.
                Byte[] Wcmd = { 0x01, 0x02, 0x00, 0x00, 0x00, 0x06, 0x01, 0x10,
                                0x00, 0x00, 0x00, 0x06, 0x0C, 0x23, 0x6E, 0x44,
								0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00};
                try
                {                    
                    Wcmd[6] = (Byte)MForm.ModbusID;
                    Byte[] New_passwd = Encoding.ASCII.GetBytes(Text_Password_1.Text);
                    Byte[] New_passwd_ver = Encoding.ASCII.GetBytes(Text_Password_2.Text);
                    // The boxes are cleared before the comparison, so on a mismatch the user
                    // retypes both.
                    Text_Password_1.Text = "";
                    Text_Password_2.Text = "";
                    // Lengths are compared first so the loop below can index New_passwd_ver
                    // without running past its end.
                    if (New_passwd.Length != New_passwd_ver.Length)
                    {
                        MessageBox.Show("New Password is not equal to Password Repeat!", "Set Password", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    // Checks and copies in one pass; a mismatch at any index returns before
                    // anything is sent. Example: "abc" fills Wcmd[17..19] and leaves bytes 20-24
                    // zero.
                    for (i = 0; i < New_passwd.Length; i++)
                    {
                        if(New_passwd[i] != New_passwd_ver[i])
                        {
                            MessageBox.Show("New Password is not equal to Password Repeat!", "Set Password", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }
                        Wcmd[17 + i] = New_passwd[i];
                    }
                    // Cleared before sending and set back to true only on an accepted reply, so
                    // any failure leaves the main form treating the device as having no password.
                    MForm.Password_Enable = false;
                    MForm.MyTcpClient.Client.SendTo(Wcmd, MForm.ipe);

                    try
                    {
                        EndPoint Remote = MForm.ipe;
                        MForm.MyTcpClient.Client.ReceiveFrom(RecvCmd, ref Remote);

                        // Reply bytes 6-10 must match the expected values, with byte 10 the ASCII
                        // 'n', before byte 12 is read as the status.
                        if ((RecvCmd[6] == 0x19) && (RecvCmd[7] == 0x75) && (RecvCmd[8] == 0x04) &&
                            (RecvCmd[9] == 0x01) && (RecvCmd[10] == 'n') )
                        {
                            if (RecvCmd[12] == 0x02)        // command [01]
                            {
                                // Password_New is zeroed over 8 bytes first so a shorter password
                                // leaves no characters from an earlier one.
                                Array.Clear(MForm.Password_New, 0, 8);
                                Array.Copy(New_passwd, 0, MForm.Password_New, 0, New_passwd.Length);
                                MessageBox.Show("Password Setting completelty", "Set Password", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                MForm.Password_Enable = true;
                                // Close raises FormClosing, which calls Save_Main_Click because
                                // Password_SaveSet is now true.
                                MForm.Password_NeedReBoot = true;
                                MForm.Password_SaveSet = true;
                                this.Close();
                            }
                            else
                            {
                                MessageBox.Show("Password Setting Error", "Set Password", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                        }
                        else
                        {
                            MessageBox.Show("Password Setting fail", "Set Password", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }

                    }
                    catch (SocketException ex)
                    { MessageBox.Show(ex.Message, "Set Password", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                }
                catch (Exception ex)
                {
                    // Non-socket errors also close the dialog, which runs FormClosing.
                    MessageBox.Show(ex.Message, "Set Password", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    this.Close();
                }
            }
            
            else if (Password_mode == 1)     // connecting
            {
                // The verify frame differs from the set frame at byte 14 (0x6D rather than 0x6E)
                // and carries the password from byte 16, with no 0x01 before it.
                Byte[] Password_tem = Encoding.ASCII.GetBytes(Text_Password.Text);
                Byte[] Wcmd = { 0x01, 0x02, 0x00, 0x00, 0x00, 0x06, 0x01, 0x10,
								0x00, 0x00, 0x00, 0x06, 0x0C, 0x23, 0x6D, 0x44,
                                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
                Wcmd[6] = (Byte)MForm.ModbusID;
                for (i = 0; i < Password_tem.Length; i++)
                {
                    Wcmd[16 + i] = Password_tem[i];
                }
                try
                {
                    // Reset first so a failed or rejected exchange leaves it false; the block
                    // after the exchange and FormClosing both key on this flag.
                    MForm.Password_Correct = false;
                    MForm.MyTcpClient.Client.SendTo(Wcmd, MForm.ipe);
                    try
                    {
                        EndPoint Remote = MForm.ipe;
                        MForm.MyTcpClient.Client.ReceiveFrom(RecvCmd, ref Remote);

                        // Unlike the set path, byte 10 is not checked here.
                        if ((RecvCmd[6] == 0x19) && (RecvCmd[7] == 0x75) && (RecvCmd[8] == 0x04) &&
                            (RecvCmd[9] == 0x01))
                        {
                            if (RecvCmd[12] == 0x02)        // command [01]
                            {
                                Array.Clear(MForm.Password_New, 0, 8);
                                Array.Copy(Password_tem, 0, MForm.Password_New, 0, Password_tem.Length);
                                MForm.Password_Correct = true;
                                MForm.ConnectState = 1;
                            }
                            else
                            {
                                MessageBox.Show("Password Error!!", "Check Password", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                        }
                        else
                        {
                            MessageBox.Show("Password check fail", "Check Password", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                        
                    }
                    catch (SocketException ex)
                    { MessageBox.Show(ex.Message, "Check Password", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                }
                catch (Exception ex)
                { MessageBox.Show(ex.Message, "Check Password", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                // If the reply was rejected, nothing below runs and the dialog stays open for
                // another attempt. Otherwise the three reads run in order, each only if the
                // previous one succeeded, with 100 ms pauses between them. A failed read only
                // shows a message, and the session is still marked as established below.
                if (MForm.Password_Correct == true)
                {
                    if (MForm.ReadIPAddress() == true)
                    {
                        System.Threading.Thread.Sleep(100);
                        if (MForm.ReadGW7433DMainSetting() == true)
                        {
                            System.Threading.Thread.Sleep(100);
                            if (MForm.ReadSlaveMapSetting() == false)
                            { MessageBox.Show("Slave Mapping Read Error !", "Connecting", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                        }
                        else
                        { MessageBox.Show("GW-7433D Setting Read Error !", "Connecting", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                    }
                    else
                    { MessageBox.Show("IP Setting Read Error !", "Connecting", MessageBoxButtons.OK, MessageBoxIcon.Error); }

                    // Locks the connection fields on the connect form while the session is open;
                    // FormClosing re-enables them on teardown.
                    MForm.ConnectForm.Btn_Connect.Enabled = false;
                    MForm.ConnectForm.Btn_DisConnect.Enabled = true;
                    MForm.ConnectForm.Text_IP.Enabled = false;
                    MForm.ConnectForm.Text_TCPPort.Enabled = false;
                    MForm.ConnectForm.Text_GWID.Enabled = false;
                    // A nonzero GWIDSave makes the next opening of this dialog use change mode.
                    MForm.GWIDSave = MForm.ModbusID;
                    MForm.IPSave = MForm.ipAddress.ToString();
                    MForm.Test_Main.Enabled = true;
                    // Written to the user's own hive, which needs no administrator rights.
                    RegistryKey ICPkey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\LANNOTRA\\GW-7433D");
                    if (ICPkey != null)
                    {
                        // Both values are stored as strings under the current user's key: the IP
                        // text and the Modbus ID in decimal.
                        UInt16 tem_id = MForm.GWIDSave;
                        ICPkey.SetValue("IP", MForm.ipAddress.ToString());
                        ICPkey.SetValue("Modbus ID", tem_id.ToString());
                        ICPkey.Close();
                    }
                    // Password_Correct is true at this point, so the close skips the teardown in
                    // FormClosing.
                    MForm.ConnectForm.Close();
                    this.Close();
                }
            }
            else if (Password_mode == 2)     // change password
            {
                EndPoint Remote;
                // All three inputs are read, then the boxes are cleared before any check, so any
                // failure means retyping all of them.
                Byte[] Old_passwd = Encoding.ASCII.GetBytes(Text_Password.Text);
                Byte[] New_passwd = Encoding.ASCII.GetBytes(Text_Password_1.Text);
                Byte[] New_passwd_ver = Encoding.ASCII.GetBytes(Text_Password_2.Text);
                Text_Password.Text = "";
                Text_Password_1.Text = "";
                Text_Password_2.Text = "";
                
                if (New_passwd.Length != New_passwd_ver.Length)
                {
                    MessageBox.Show("New Password is not equal to Password Repeat!", "Change Password", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                // Only compares here; the new password is copied into its frame later, after the
                // old one has been verified.
                for (i = 0; i < New_passwd.Length; i++)
                {                    
                    if (New_passwd[i] != New_passwd_ver[i])
                    {
                        MessageBox.Show("New Password is not equal to Password Repeat!", "Change Password", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                }
                // Same verify frame as login: the current password is checked first, and any
                // rejection or error returns with the dialog open and nothing written.
                Byte[] Wcmd = { 0x01, 0x02, 0x00, 0x00, 0x00, 0x06, 0x01, 0x10,
								0x00, 0x00, 0x00, 0x06, 0x0C, 0x23, 0x6D, 0x44,
								0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
                Wcmd[6] = (Byte)MForm.ModbusID;
                for (i = 0; i < Old_passwd.Length; i++)
                {
                    Wcmd[16 + i] = Old_passwd[i];
                }
                try
                {
                    // Becomes true once the old password is verified and stays true for the rest
                    // of this handler, so closing after a failed change keeps the connection.
                    MForm.Password_Correct = false;
                    MForm.MyTcpClient.Client.SendTo(Wcmd, MForm.ipe);
                    try
                    {
                        Remote = MForm.ipe;
                        MForm.MyTcpClient.Client.ReceiveFrom(RecvCmd, ref Remote);

                        if ((RecvCmd[6] == 0x19) && (RecvCmd[7] == 0x75) && (RecvCmd[8] == 0x04) &&
                            (RecvCmd[9] == 0x01) )
                        {
                            if (RecvCmd[12] == 0x02)        // command [01]
                            {
                                MForm.Password_Correct = true;
                            }
                            else
                            {
                                MessageBox.Show("Password Error!!", "Change Password", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                return;
                            }
                        }
                        else
                        {
                            MessageBox.Show("Password check fail", "Change Password", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }
                        
                    }
                    catch (SocketException ex)
                    { 
                        MessageBox.Show(ex.Message, "Change Password", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Change Password", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Same layout as the set frame: 0x01 at byte 16 and the new password in bytes
                // 17-24.
                Byte[] Wcmd_x = { 0x01, 0x02, 0x00, 0x00, 0x00, 0x06, 0x01, 0x10,
                                0x00, 0x00, 0x00, 0x06, 0x0C, 0x23, 0x6E, 0x44,
                                0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
                Wcmd_x[6] = (Byte)MForm.ModbusID;
                for (i = 0; i < New_passwd.Length; i++)
                {
                    Wcmd_x[17 + i] = New_passwd[i];
                }
                // Only SocketException is caught around this exchange.
                try
                {
                    MForm.MyTcpClient.Client.SendTo(Wcmd_x, MForm.ipe);
                    Remote = MForm.ipe;
                    MForm.MyTcpClient.Client.ReceiveFrom(RecvCmd, ref Remote);

                    // As in the set path, byte 12 equal to 0x02 marks the device's acceptance.
                    if ((RecvCmd[6] == 0x19) && (RecvCmd[7] == 0x75) && (RecvCmd[8] == 0x04) &&
                        (RecvCmd[9] == 0x01) && (RecvCmd[10] == 'n') && (RecvCmd[12] == 0x02))
                    {
                        Array.Clear(MForm.Password_New, 0, 8);
                        Array.Copy(New_passwd, 0, MForm.Password_New, 0, New_passwd.Length);
                        MessageBox.Show("Password Change completelty", "Change Password", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        // As with setting, the Close below saves through FormClosing.
                        MForm.Password_NeedReBoot = true;
                        MForm.Password_SaveSet = true;
                        this.Close();
                    }
                    else
                    {
                        MessageBox.Show("Password Change fail", "Change Password", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }

                }
                catch (SocketException ex)
                { MessageBox.Show(ex.Message, "Change Password", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }

        private void Form_PassWord_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Runs on every close, including those called from the handlers. It first saves if a
            // set, change or default requested it, then ends the session unless a password was
            // accepted.
            if (MForm.Password_SaveSet == true)
            {
                MForm.Save_Main_Click(sender, e);                
            }
            if (MForm.Password_Correct != true)
            {
                // EndConnectGW7433D is called while MyTcpClient is still set; the client is closed
                // and nulled only afterwards.
                MForm.EndConnectGW7433D();

                MForm.ConnectForm.Btn_Connect.Enabled = true;
                MForm.ConnectForm.Btn_DisConnect.Enabled = false;
                MForm.ConnectForm.Text_IP.Enabled = true;
                MForm.ConnectForm.Text_TCPPort.Enabled = true;
                MForm.ConnectForm.Text_GWID.Enabled = true;
                MForm.Test_Main.Enabled = false;
                // The main form's Test and Password entries stay disabled until a new connection
                // enables them.
                MForm.Password_Main.Enabled = false;
                MForm.MyTcpClient.Close();
                MForm.MyTcpClient = null;
            }
        }

        private void Btn_Default_Click(object sender, EventArgs e)
        {
            // A shorter write: quantity 2 and byte count 4 at bytes 11-12, with four data bytes at
            // 13-16, sharing 0x6E at byte 14 with the set frame.
            Byte[] Wcmd = { 0x01, 0x02, 0x00, 0x00, 0x00, 0x06, 0x01, 0x10,
								0x00, 0x00, 0x00, 0x02, 0x04, 0x23, 0x6E, 0x44,
								0x00 };
            // Nothing is sent unless the user confirms with OK.
            if(MessageBox.Show("This action will restore all the settings to the default values. Are you sure to execute?", "Default Setting", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == System.Windows.Forms.DialogResult.OK)
            {
                Wcmd[6] = (Byte)MForm.ModbusID;
                // No reply is read; the flags below are set as soon as the frame is sent.
                MForm.MyTcpClient.Client.SendTo(Wcmd, MForm.ipe);
                MForm.Text = "GW-7433D Utility";
                MForm.Password_NeedReBoot = true;
                MForm.Password_SaveSet = true;
                // Password_Enable false makes the next opening of this dialog use set mode;
                // closing then saves because Password_SaveSet is true.
                MForm.Password_Enable = false;
                this.Close();
            }
        }
    }
}
