/*
 * Tests the connect path of the main window against a local Gateway. A good connect fills the
 * address boxes, node tabs and mapping lists from the gateway's default table, and it records the
 * IP and Station ID under the current user's hive. A malformed address, an unanswered Station ID
 * or a disconnect leaves no client and no session. The last test raises the Station ID box's key
 * handlers directly.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using GatewayStandIn;
using Microsoft.Win32;
using Xunit;

namespace GW_7433D_Utility.Tests
{
    public class ConnectTests
    {
        [Fact]
        public void ConnectFillsMainWindowAndNextStartOffersTheSameGateway()
        {
            // Removing the key first means the values read back below can only come from this
            // connect; false stops the call from throwing when the key is absent.
            Registry.CurrentUser.DeleteSubKeyTree("SOFTWARE\\LANNOTRA\\GW-7433D", false);
            using (Gateway Gw = Ui.StartGateway())
            {
                // The gateway replies only to frames whose byte 6 equals its ModbusID, and
                // SendCommand writes ModbusID into byte 6, so the ID given must be 7.
                Gw.ModbusID = 7;
                Form_Main Main = Ui.Connect(out List<string> Boxes, ID: "7");

                Assert.Empty(Boxes);
                Assert.Equal(1, Main.ConnectState);
                Assert.True(Main.Test_Main.Enabled);
                // The 'I' reply holds the command byte and a zero at 10 and 11, so IPText reads
                // the IP, Mask and DefaultGateway fields from offsets 12, 16 and 20.
                Assert.Equal("192.168.255.1", Ui.Get<TextBox>(Main, "Text_IP").Text);
                Assert.Equal("255.255.255.0", Ui.Get<TextBox>(Main, "Text_Mask").Text);
                Assert.Equal("192.168.255.254", Ui.Get<TextBox>(Main, "Text_Gateway").Text);
                Assert.Equal("7", Ui.Get<TextBox>(Main, "Text_ModbusID").Text);
                Assert.Equal("3", Ui.Get<TextBox>(Main, "Text_NodeCount").Text);
                CANopen_Device[] Devices = Main.tree_GW7433D.CANopenDevice;
                // The default table holds nodes 2, 5 and 10, read from offsets 19, 42 and 65; the
                // fourth tab shows "-" because its index is not below the node count of 3.
                Assert.Equal(new[] { "Node 2", "Node 5", "Node 10", "-" }, new[] { Devices[0].Text, Devices[1].Text, Devices[2].Text, Devices[3].Text });
                // COB-ID 0x182 travels as 82 01 and BitConverter.ToUInt16 reassembles it; "X"
                // gives "182" unpadded, while SDO entries use X4 and X2, so index 0x1000 subindex
                // 0 gives "1000:00".
                Assert.Equal(new[] { "COB-ID 182  Length 8", "COB-ID 282  Length 2" }, Ui.Items(Devices[0].List_TxPDO));
                Assert.Equal(new[] { "COB-ID 202  Length 8" }, Ui.Items(Devices[0].List_RxPDO));
                Assert.Equal(new[] { "1000:00  Length 4", "1018:01  Length 4" }, Ui.Items(Devices[1].List_TxSDO));
                Assert.Equal(new[] { "6411:01  Length 2" }, Ui.Items(Devices[2].List_RxSDO));
                // ReadSlaveMapSetting loops only over the node count at reply byte 11, so the
                // fourth device's lists stay empty.
                Assert.Empty(Devices[3].List_TxPDO.Items);

                // Kept in the user's own hive, which needs no administrator rights.
                RegistryKey Key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\LANNOTRA\\GW-7433D");
                Assert.Equal("127.0.0.1", Key.GetValue("IP"));
                Assert.Equal("7", Key.GetValue("Modbus ID"));

                // A fresh window must copy the saved IP and Station ID from the registry into the
                // connect dialog.
                Form_Main Second = new Form_Main();
                Second.Show();
                string Offered = null;
                Ui.Run(() => Second.Connect_Main.PerformClick(), F =>
                {
                    Offered = Second.ConnectForm.Text_IP.Text + " " + Second.ConnectForm.Text_GWID.Text;
                    F.Close();
                });
                Assert.Equal("127.0.0.1 7", Offered);
            }
        }

        [Fact]
        public void ConnectWithAnIPTextThatIsNoAddressShowsTheFormatMessage()
        {
            // Taking the message from IPAddress.Parse itself keeps the expectation independent of
            // the runtime's language.
            string Expected = Assert.Throws<FormatException>(() => IPAddress.Parse("192.168.1.x")).Message;
            using (Gateway Gw = Ui.StartGateway())
            {
                Form_Main Main = Ui.Connect(out List<string> Boxes, IP: "192.168.1.x");

                Assert.Equal(new[] { Expected }, Boxes);
                Assert.Null(Main.MyTcpClient);
            }
        }

        [Fact]
        public void ConnectToAStationIDTheGatewayDoesNotAnswerFails()
        {
            using (Gateway Gw = Ui.StartGateway())
            {
                // 9 differs from the gateway's default ModbusID of 1, so no reply comes.
                Form_Main Main = Ui.Connect(out List<string> Boxes, ID: "9");

                Assert.Null(Main.MyTcpClient);
                Assert.Equal(0, Main.ConnectState);
                Assert.False(Main.Test_Main.Enabled);
                Assert.True(Main.ConnectForm.Btn_Connect.Enabled);
            }
        }

        [Fact]
        public void ReopenedConnectShowsTheLiveValuesLockedAndDisConnectEndsTheSession()
        {
            using (Gateway Gw = Ui.StartGateway())
            {
                Form_Main Main = Ui.Connect(out List<string> Boxes);
                Form_Connect Connect = null;
                bool Locked = false;
                Boxes = Ui.Run(() => Main.Connect_Main.PerformClick(), F =>
                {
                    Connect = (Form_Connect)F;
                    Locked = !Connect.Text_IP.Enabled && !Connect.Text_GWID.Enabled && !Connect.Btn_Connect.Enabled && Connect.Text_IP.Text == "127.0.0.1";
                    Connect.Btn_DisConnect.PerformClick();
                    F.Close();
                });

                Assert.True(Locked);
                Assert.Empty(Boxes);
                // 'e' is the 0x65 command that EndConnectGW7433D sends.
                Assert.Equal((byte)'e', Gw.LastCommand);
                Assert.Null(Main.MyTcpClient);
                Assert.Equal(0, Main.ConnectState);
                Assert.True(Connect.Text_IP.Enabled && Connect.Text_GWID.Enabled && Connect.Btn_Connect.Enabled);
                Assert.False(Main.Test_Main.Enabled || Main.Password_Main.Enabled || Main.Save_Main.Enabled);
            }
        }

        [Fact]
        public void StationIDBoxKeepsDigitsInOneTo255()
        {
            Form_Connect Connect = new Form_Connect(new Form_Main());
            // OnKeyPress and OnKeyUp are protected, so reflection is used to raise the box's
            // handlers without a keyboard.
            MethodInfo KeyPress = typeof(Control).GetMethod("OnKeyPress", BindingFlags.NonPublic | BindingFlags.Instance);
            MethodInfo KeyUp = typeof(Control).GetMethod("OnKeyUp", BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (char Key in "a.-5\b")
            {
                KeyPressEventArgs Args = new KeyPressEventArgs(Key);
                KeyPress.Invoke(Connect.Text_GWID, new object[] { Args });
                // Only 'a', '.' and '-' should be marked handled; the digit and backspace pass.
                Assert.Equal("a.-".IndexOf(Key) >= 0, Args.Handled);
            }
            // Each pair is typed text and the text expected after a key release: 300 clamps to
            // 255, 0 and empty become 1, "1.2" becomes "1", "007" stays.
            foreach (string[] Case in new[] { new[] { "300", "255" }, new[] { "0", "1" }, new[] { "", "1" }, new[] { "1.2", "1" }, new[] { "007", "007" } })
            {
                Connect.Text_GWID.Text = Case[0];
                KeyUp.Invoke(Connect.Text_GWID, new object[] { new KeyEventArgs(Keys.D0) });
                Assert.Equal(Case[1], Connect.Text_GWID.Text);
            }
        }
    }
}
