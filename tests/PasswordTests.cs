/*
 * Tests the login, set, change, default and save dialogs against a Gateway whose password fields
 * are set directly. It checks which frames arrive through LastCommand, Password and Saves, and
 * which message texts appear.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using GatewayStandIn;
using Microsoft.Win32;
using Xunit;

namespace GW_7433D_Utility.Tests
{
    public class PasswordTests
    {
        /// <summary>
        /// The 'm' login compares all 9 bytes of Gateway.Password with request bytes 16-24, so the
        /// tail must stay zero and a password here keeps to the 8 bytes that StartConnectGW7433D
        /// copies.
        /// </summary>
        private static void SetPassword(Gateway Gw, string Password)
        {
            Gw.HasPassword = true;
            Encoding.ASCII.GetBytes(Password).CopyTo(Gw.Password, 0);
        }

        /// <summary>
        /// Controls are found by name; each call fills all three boxes before pressing Btn_Login.
        /// </summary>
        private static void Type(Form F, string Current, string New, string Repeat)
        {
            Ui.Get<TextBox>(F, "Text_Password").Text = Current;
            Ui.Get<TextBox>(F, "Text_Password_1").Text = New;
            Ui.Get<TextBox>(F, "Text_Password_2").Text = Repeat;
            Ui.Click(F, "Btn_Login");
        }

        [Fact]
        public void SetPasswordSendsItOnlyWhenNewAndRepeatMatch()
        {
            using (Gateway Gw = Ui.StartGateway())
            {
                Form_Main Main = Ui.Connect(out List<string> Boxes);
                string Title = null;
                bool SentOnMismatch = true;
                Boxes = Ui.Run(() => Main.Password_Main.PerformClick(), F =>
                {
                    Title = F.Text;
                    Type(F, "", "abc", "abd");
                    // The connect's last request is the slave map read 'P', so LastCommand still
                    // being 'P' shows the mismatch sent nothing.
                    SentOnMismatch = Gw.LastCommand != (byte)'P';
                    Type(F, "", "abc", "abc");
                });

                Assert.Equal("Set Password", Title);
                Assert.False(SentOnMismatch);
                Assert.Equal(new[] { "New Password is not equal to Password Repeat!", "Password Setting completelty", "Save Setting completely" }, Boxes);
                Assert.True(Gw.HasPassword);
                // The 'n' request clears all 9 bytes and copies request bytes 17-24, so "abc" is
                // stored followed by six zeros.
                Assert.Equal(Encoding.ASCII.GetBytes("abc\0\0\0\0\0\0"), Gw.Password);
                Assert.Equal(1, Gw.Saves);
                // Closing the set dialog ends the connection.
                Assert.Null(Main.MyTcpClient);
                Assert.False(Main.Password_Main.Enabled);
            }
        }

        [Fact]
        public void ConnectToAGatewayWithAPasswordNeedsTheRightOne()
        {
            // Deleting the machine-wide key first lets the final assertion show that the login
            // wrote none.
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\LANNOTRA\\GW-7433D", false);
            using (Gateway Gw = Ui.StartGateway())
            {
                SetPassword(Gw, "secret");
                string Title = null;
                Form_Main Main = Ui.Connect(out List<string> Boxes, OnDialog: F =>
                {
                    Title = F.Text;
                    // Password_New is all zeros at the first login, so the gateway's compare fails
                    // and reply byte 12 is 01, not 02; StartConnectGW7433D then opens this dialog.
                    Type(F, "wrong", "", "");
                    F.Close();
                });

                Assert.Equal("Password", Title);
                Assert.Equal(new[] { "Password Error!!" }, Boxes);
                Assert.Null(Main.MyTcpClient);
                Assert.Equal(0, Main.ConnectState);

                Main = Ui.Connect(out Boxes, OnDialog: F => Type(F, "secret", "", ""));

                Assert.Empty(Boxes);
                Assert.Equal(1, Main.ConnectState);
                Assert.True(Main.Password_Enable && Main.Password_Main.Enabled && Main.Test_Main.Enabled);
                // After a login through the dialog, the slave map must still be read into the
                // tabs.
                Assert.Equal(new[] { "COB-ID 182  Length 8", "COB-ID 282  Length 2" }, Ui.Items(Main.tree_GW7433D.CANopenDevice[0].List_TxPDO));
                // A login writes nothing that needs administrator rights.
                Assert.Null(Registry.LocalMachine.OpenSubKey("SOFTWARE\\LANNOTRA\\GW-7433D"));
            }
        }

        [Fact]
        public void ChangePasswordChecksTheCurrentOneFirst()
        {
            using (Gateway Gw = Ui.StartGateway())
            {
                SetPassword(Gw, "old");
                Form_Main Main = Ui.Connect(out List<string> Boxes, OnDialog: F => Type(F, "old", "", ""));
                string Title = null;
                bool Kept = false, KeptOnRefusal = false;
                Boxes = Ui.Run(() => Main.Password_Main.PerformClick(), F =>
                {
                    Title = F.Text;
                    Type(F, "bad", "new1", "new1");
                    Kept = Gw.Password[0] == 'o';
                    // Any status other than 02 makes the gateway refuse the new password and keep
                    // the old one, so the dialog must report failure and not save.
                    Gw.NewPasswordStatus = 0x01;
                    Type(F, "old", "new1", "new1");
                    KeptOnRefusal = Gw.Password[0] == 'o' && Main.Password_New[0] == 'o' && Gw.Saves == 0;
                    Gw.NewPasswordStatus = 0x02;
                    Type(F, "old", "new1", "new1");
                });

                Assert.Equal("Change Password", Title);
                Assert.True(Kept);
                Assert.True(KeptOnRefusal);
                Assert.Equal(new[] { "Password Error!!", "Password Change fail", "Password Change completelty", "Save Setting completely" }, Boxes);
                // "new1" fills four of the nine bytes; the other five stay zero.
                Assert.Equal(Encoding.ASCII.GetBytes("new1\0\0\0\0\0"), Gw.Password);
                Assert.Equal(1, Main.ConnectState);
                Assert.NotNull(Main.MyTcpClient);
            }
        }

        [Fact]
        public void DefaultFromTheLoginDialogClearsThePassword()
        {
            using (Gateway Gw = Ui.StartGateway())
            {
                SetPassword(Gw, "secret");
                // The 'n' request that clears the password gets no reply from the gateway, yet
                // Saves must still reach 1.
                Form_Main Main = Ui.Connect(out List<string> Boxes, OnDialog: F => Ui.Click(F, "Btn_Default"));

                Assert.StartsWith("This action will restore all the settings", Boxes.First());
                Assert.False(Gw.HasPassword);
                Assert.Equal(1, Gw.Saves);
                Assert.Null(Main.MyTcpClient);

                bool Asked = false;
                // With HasPassword false, the compare loop never runs, so the login is accepted
                // with byte 13 at 00. Password_Enable stays false and no dialog opens.
                Main = Ui.Connect(out Boxes, OnDialog: F => { Asked = true; F.Close(); });

                Assert.False(Asked);
                Assert.Equal(1, Main.ConnectState);
                Assert.False(Main.Password_Enable);
            }
        }

        [Fact]
        public void SaveSendsTheSaveFrame()
        {
            using (Gateway Gw = Ui.StartGateway())
            {
                Form_Main Main = Ui.Connect(out List<string> Boxes);
                Boxes = Ui.Run(() => Main.Save_Main.PerformClick());

                // Save_Main_Click shows this text only when the 's' reply carries 02 at byte 12.
                Assert.Equal(new[] { "Save Setting completely" }, Boxes);
                Assert.Equal(1, Gw.Saves);
                Assert.True(Main.IsSave);
            }
        }
    }
}
