/*
 * Tests of the window opened by the main window's Test button, each run against a gateway on
 * loopback that Ui.Connect has already connected to. Each test clicks Test inside Ui.Run, whose
 * callback reads the window's private controls through Ui.Get and then closes the window. Values
 * are copied into locals inside the callback and asserted only after Run returns, once the window
 * is closed. The tests cover the gateway settings the window shows, polling of the selected node,
 * failing to reach the gateway, and an unknown baud code.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Windows.Forms;
using GatewayStandIn;
using Xunit;

namespace GW_7433D_Utility.Tests
{
    public class TestWindowTests
    {
        [Fact]
        public void TestWindowPollsTheSelectedNodeAndLeavesTestModeOnClose()
        {
            using (Gateway Gw = Ui.StartGateway())
            {
                // Setting ListenMode to 1 before connecting is what the assertion on
                // Check_ListenMode below relies on.
                Gw.ListenMode = 1;
                Form_Main Main = Ui.Connect(out List<string> Boxes);
                string[] Shown = null, Nodes = null, TxPDO10 = null, RxSDO10 = null, TxPDO2 = null, TxSDO2 = null;
                bool InTestMode = false, Listening = false;
                // Boxes is replaced with the message box texts recorded while the test window
                // runs, so the later Assert.Empty means no message box appeared.
                Boxes = Ui.Run(() => Main.Test_Main.PerformClick(), F =>
                {
                    InTestMode = Gw.TestMode;
                    Shown = new[] { "Text_IP", "Text_ModbusID", "Text_Comport", "Text_SocketTimeout" }.Select(N => Ui.Get<TextBox>(F, N).Text).ToArray();
                    ComboBox Combo = Ui.Get<ComboBox>(F, "Combo_Node");
                    Nodes = Combo.Items.Cast<string>().ToArray();
                    // Ui.Wait keeps the message loop running so the window's polling can fill the
                    // lists before they are read; reading them at once could find them empty.
                    Ui.Wait(1500);
                    TxPDO10 = Ui.Items(Ui.Get<ListBox>(F, "List_TxPDO"));
                    RxSDO10 = Ui.Items(Ui.Get<ListBox>(F, "List_RxSDO"));
                    // Selecting node 2 switches polling to it, and the second wait lets the lists
                    // refresh for that node.
                    Combo.SelectedItem = "2";
                    Ui.Wait(1200);
                    TxPDO2 = Ui.Items(Ui.Get<ListBox>(F, "List_TxPDO"));
                    TxSDO2 = Ui.Items(Ui.Get<ListBox>(F, "List_TxSDO"));
                    Listening = Ui.Get<CheckBox>(F, "Check_ListenMode").Checked;
                    F.Close();
                });

                Assert.Empty(Boxes);
                Assert.True(InTestMode);
                Assert.True(Listening);
                Assert.Equal(new[] { "127.0.0.1", "1", "Com1:115200,8.0.1", "1000 ms" }, Shown);
                Assert.Equal(new[] { "10", "2", "5" }, Nodes);
                Assert.Matches("^18A  1  data: [0-9A-F]{2}$", Assert.Single(TxPDO10));
                Assert.Equal(new[] { "6411:01  2  byte data write ok" }, RxSDO10);
                // Only the first TxPDO line for node 2 is matched against a pattern; the second is
                // only counted.
                Assert.Equal(2, TxPDO2.Length);
                Assert.Matches("^182  8  data:( [0-9A-F]{2}){8}$", TxPDO2[0]);
                Assert.Matches("^6000:01  1  data: [0-9A-F]{2}$", Assert.Single(TxSDO2));
                // The gateway leaves test mode only because the callback closed the window.
                Assert.False(Gw.TestMode);

                // The main window goes on with the test window's connection.
                Boxes = Ui.Run(() => Main.Save_Main.PerformClick());
                Assert.Equal(new[] { "Save Setting completely" }, Boxes);
            }
        }

        [Fact]
        public void TestWindowThatCannotReachTheGatewayClosesWithItsOneMessage()
        {
            using (Gateway Gw = Ui.StartGateway())
            {
                Form_Main Main = Ui.Connect(out List<string> Boxes);
                // The open connection still ends the session; the new one is refused.
                Ui.Get<TcpListener>(Gw, "Listener").Stop();
                Boxes = Ui.Run(() => Main.Test_Main.PerformClick(), F => F.Close());

                // Exactly one message box is expected, and after it the main window has dropped
                // its client.
                Assert.Equal(new[] { "IP Address has changed! Please re-connect to GW-7433d" }, Boxes);
                Assert.Null(Main.MyTcpClient);
            }
            using (Gateway Gw = Ui.StartGateway())
            {
                Form_Main Main = Ui.Connect(out List<string> Boxes);
                // Disposing the gateway after a successful connect gives a different single
                // message from the refused new connection above.
                Gw.Dispose();
                Boxes = Ui.Run(() => Main.Test_Main.PerformClick(), F => F.Close());

                Assert.Equal(new[] { "Please re-connect to GW-7433d" }, Boxes);
            }
        }

        [Fact]
        public void TestWindowShowsAnUnknownBaudCode()
        {
            using (Gateway Gw = Ui.StartGateway())
            {
                // A baud code the window has no text for must show as "UnKnow Baud" in the comport
                // text.
                Gw.BaudCode = 9;
                Form_Main Main = Ui.Connect(out List<string> Boxes);
                string Comport = null;
                Ui.Run(() => Main.Test_Main.PerformClick(), F =>
                {
                    Comport = Ui.Get<TextBox>(F, "Text_Comport").Text;
                    F.Close();
                });

                Assert.Equal("Com1:UnKnow Baud,8.0.1", Comport);
            }
        }
    }
}
