using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using GatewayStandIn;
using GW_7433D_Utility;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GW_7433D_Utility.Tests
{
    /// <summary>Drives the forms as a user would, against a gateway stand-in on 127.0.0.1:502.</summary>
    static class Ui
    {
        public static Gateway StartGateway()
        {
            Gateway Gw = new Gateway(IPAddress.Loopback, 502);
            Gw.Start();
            return Gw;
        }

        /// <summary>
        /// Runs Action. Meanwhile a timer answers OK to every message box, recording its text, and
        /// hands each other form that opens to OnDialog once, through the form's message queue.
        /// </summary>
        public static List<string> Run(Action Action, Action<Form> OnDialog = null)
        {
            List<string> Boxes = new List<string>();
            HashSet<Form> Seen = new HashSet<Form>(Application.OpenForms.Cast<Form>());
            System.Windows.Forms.Timer Watch = new System.Windows.Forms.Timer { Interval = 50 };
            Watch.Tick += (s, e) =>
            {
                foreach (Form F in Application.OpenForms.Cast<Form>().ToList())
                {
                    FieldInfo Text = F.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (Text != null && F.Visible && Seen.Add(F))
                    {
                        Boxes.Add((string)Text.GetValue(F));
                        F.DialogResult = DialogResult.OK;
                    }
                    else if (F.Visible && Seen.Add(F) && OnDialog != null)
                        F.BeginInvoke(OnDialog, F);
                }
            };
            Watch.Start();
            try { Action(); }
            finally { Watch.Dispose(); }
            return Boxes;
        }

        /// <summary>Keeps the message loop going for Milliseconds.</summary>
        public static void Wait(int Milliseconds)
        {
            DateTime End = DateTime.Now.AddMilliseconds(Milliseconds);
            while (DateTime.Now < End)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>A field of a form, for the controls the forms keep private.</summary>
        public static T Get<T>(object Owner, string Name)
        {
            return (T)Owner.GetType().GetField(Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Owner);
        }

        public static void Click(object Owner, string Name)
        {
            Get<Button>(Owner, Name).PerformClick();
        }

        public static string[] Items(ListBox List)
        {
            return List.Items.Cast<string>().ToArray();
        }

        /// <summary>
        /// Opens Connect from a new main window, enters IP and Station ID and clicks Connect;
        /// OnDialog gets the dialogs that open after that. A failed connect leaves the dialog open
        /// and it is closed here; one that connected and left it open adds a line to Boxes.
        /// </summary>
        public static Form_Main Connect(out List<string> Boxes, string IP = "127.0.0.1", string ID = "1", Action<Form> OnDialog = null)
        {
            Form_Main Main = new Form_Main();
            List<string> LeftOpen = new List<string>();
            Main.Show();
            Boxes = Run(() => Main.Connect_Main.PerformClick(), F =>
            {
                if (F is Form_Connect Connect && Connect.Btn_Connect.Enabled)
                {
                    Connect.Text_IP.Text = IP;
                    Connect.Text_GWID.Text = ID;
                    Connect.Btn_Connect.PerformClick();
                    if (Connect.Visible && !Connect.Btn_Connect.Enabled)
                        LeftOpen.Add("Connect dialog left open");
                    Connect.Close();
                }
                else
                    OnDialog?.Invoke(F);
            });
            Boxes.AddRange(LeftOpen);
            return Main;
        }
    }
}
