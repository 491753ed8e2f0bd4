// Stand-in for the Modbus TCP to CANopen gateway device that the utility configures and tests.
// It is not the device: it keeps a small state of its own (Modbus ID, password, IP and serial
// settings, a node table, test mode) and answers the utility's request frames from that state,
// by default on 127.0.0.1:502, one thread per connection. It drives no CAN bus: the status data
// it reports in test mode is made from its poll count.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace GatewayStandIn
{
    /// <summary>
    /// A CANopen node of the gateway's table with its mapping lists, in the order TxPDO, RxPDO,
    /// TxSDO, RxSDO. A PDO entry is { COB-ID, length }, an SDO entry { index, subindex, length }.
    /// </summary>
    public class Node
    {
        public Byte ID;
        public int[][][] Lists;

        public Node(Byte ID, int[][] TxPDO, int[][] RxPDO, int[][] TxSDO, int[][] RxSDO)
        {
            this.ID = ID;
            Lists = new int[][][] { TxPDO, RxPDO, TxSDO, RxSDO };
        }
    }

    public class Gateway : IDisposable
    {
        public Byte ModbusID = 1;
        public bool HasPassword;
        /// <summary>The password as the login request carries it at bytes 16-24, zero padded.</summary>
        public Byte[] Password = new Byte[9];
        /// <summary>The status a new password is answered with: 02 accepts it, any other value
        /// refuses it and the password stays.</summary>
        public Byte NewPasswordStatus = 0x02;
        public Byte[] IP = { 192, 168, 255, 1 };
        public Byte[] Mask = { 255, 255, 255, 0 };
        public Byte[] DefaultGateway = { 192, 168, 255, 254 };
        /// <summary>Serial settings as the main setting reply carries them: Com1, baud code 7
        /// (115200), 8 data bits, parity code 1, 1 stop bit.</summary>
        public Byte ComPort = 1, BaudCode = 7, DataBits = 0, Parity = 1, StopBits = 1, ListenMode = 0;
        public UInt32 SocketTimeout = 1000;
        public List<Node> Nodes = new List<Node>
        {
            new Node(2, new[] { new[] { 0x182, 8 }, new[] { 0x282, 2 } }, new[] { new[] { 0x202, 8 } },
                     new[] { new[] { 0x6000, 1, 1 } }, new[] { new[] { 0x6200, 1, 1 } }),
            new Node(5, new[] { new[] { 0x185, 4 } }, new[] { new[] { 0x205, 2 }, new[] { 0x305, 1 } },
                     new[] { new[] { 0x1000, 0, 4 }, new[] { 0x1018, 1, 4 } }, new int[0][]),
            new Node(10, new[] { new[] { 0x18A, 1 } }, new int[0][], new int[0][], new[] { new[] { 0x6411, 1, 2 } }),
        };
        public bool TestMode;
        public int Polls;
        public int Saves;
        public Byte LastCommand;

        private readonly TcpListener Listener;
        private readonly List<TcpClient> Clients = new List<TcpClient>();

        public Gateway(IPAddress Address, int Port)
        {
            Listener = new TcpListener(Address, Port);
            Listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        }

        public static void Main(string[] args)
        {
            IPAddress Address = IPAddress.Parse(args.Length > 0 ? args[0] : "127.0.0.1");
            int Port = args.Length > 1 ? Convert.ToInt32(args[1]) : 502;
            new Gateway(Address, Port).Start();
            Console.WriteLine("Gateway stand-in listening on " + Address + ":" + Port);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            Listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>Stops listening and closes every open connection.</summary>
        public void Dispose()
        {
            Listener.Stop();
            lock (Clients)
                foreach (TcpClient Client in Clients)
                    Client.Close();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient Client = Listener.AcceptTcpClient();
                    lock (Clients)
                        Clients.Add(Client);
                    new Thread(() => Serve(Client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        private void Serve(TcpClient Client)
        {
            Byte[] Request = new Byte[25];
            try
            {
                NetworkStream Stream = Client.GetStream();
                // Bytes 0-12 run up to the byte count at 12; that many parameter bytes follow.
                while (ReadFull(Stream, Request, 0, 13) && Request[12] <= 12 && ReadFull(Stream, Request, 13, Request[12]))
                {
                    Byte[] Reply;
                    lock (this)
                        Reply = (Request[6] == ModbusID) ? Answer(Request) : null;
                    if (Reply != null)
                        Stream.Write(Reply, 0, Reply.Length);
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                Client.Close();
                lock (Clients)
                    Clients.Remove(Client);
            }
        }

        private static bool ReadFull(Stream Stream, Byte[] Buffer, int Offset, int Count)
        {
            while (Count > 0)
            {
                int Read = Stream.Read(Buffer, Offset, Count);
                if (Read <= 0)
                    return false;
                Offset += Read;
                Count -= Read;
            }
            return true;
        }

        /// <summary>The reply to one request, or null where the device sends none.</summary>
        private Byte[] Answer(Byte[] Request)
        {
            Byte Cmd = Request[14];
            Byte Param = Request[16];
            List<Byte> Body = new List<Byte> { Cmd, 0x00 };
            LastCommand = Cmd;
            switch ((char)Cmd)
            {
                case 'm':
                    bool Right = true;
                    for (int i = 0; i < 9 && HasPassword; i++)
                        Right &= (Request[16 + i] == Password[i]);
                    Body.Add((Byte)(Right ? 0x02 : 0x01));
                    Body.Add((Byte)(HasPassword ? 0x01 : 0x00));
                    break;
                case 'n':
                    if (Param == 0x01 && NewPasswordStatus != 0x02)
                    {
                        Body.Add(NewPasswordStatus);
                        break;
                    }
                    Array.Clear(Password, 0, 9);
                    HasPassword = (Param == 0x01);
                    if (!HasPassword)
                        return null;          // factory defaults: no reply
                    Array.Copy(Request, 17, Password, 0, 8);
                    Body.Add(0x02);
                    break;
                case 'j':
                    if (Param == 0x03)
                        return Reply(Status());
                    TestMode = (Param == 0x01);
                    Body = new List<Byte> { Param };
                    break;
                case 'G':
                    return Reply(MainSetting());
                case 'I':
                    Body.AddRange(IP);
                    Body.AddRange(Mask);
                    Body.AddRange(DefaultGateway);
                    break;
                case 'P':
                    return Reply(SlaveMap());
                case 's':
                    Saves++;
                    Body.Add(0x02);
                    break;
                case 'e':
                    Body.Add(0x02);
                    break;
                default:
                    return null;
            }
            return Reply(Body);
        }

        /// <summary>Puts the header and 19 75 04 01 before Body, which starts at byte 10.</summary>
        private static Byte[] Reply(List<Byte> Body)
        {
            Byte[] Frame = new Byte[10 + Body.Count];
            int Length = Frame.Length - 6;
            Frame[0] = 0x01;
            Frame[1] = 0x02;
            Frame[4] = (Byte)(Length >> 8);
            Frame[5] = (Byte)Length;
            Frame[6] = 0x19;
            Frame[7] = 0x75;
            Frame[8] = 0x04;
            Frame[9] = 0x01;
            Body.CopyTo(Frame, 10);
            return Frame;
        }

        /// <summary>Node count at 12, Modbus ID at 13, 23-byte node entries from 19, then the
        /// serial settings, listen mode, a spare byte and the socket timeout.</summary>
        private List<Byte> MainSetting()
        {
            List<Byte> Body = new List<Byte> { (Byte)'G', 0x00, (Byte)Nodes.Count, ModbusID, 0, 0, 0, 0, 0 };
            foreach (Node N in Nodes)
            {
                Body.Add(N.ID);
                Body.AddRange(new Byte[22]);
            }
            Body.AddRange(new Byte[] { ComPort, BaudCode, DataBits, Parity, StopBits, ListenMode, 0x00 });
            Body.AddRange(BitConverter.GetBytes(SocketTimeout));
            return Body;
        }

        /// <summary>Per node its ID and its four lists, each a count and the entries as the table
        /// holds them, the COB-ID or index low byte first.</summary>
        private List<Byte> SlaveMap()
        {
            List<Byte> Body = new List<Byte> { (Byte)'P', (Byte)Nodes.Count };
            foreach (Node N in Nodes)
            {
                Body.Add(N.ID);
                foreach (int[][] List in N.Lists)
                {
                    Body.Add((Byte)List.Length);
                    foreach (int[] Entry in List)
                    {
                        Body.AddRange(BitConverter.GetBytes((UInt16)Entry[0]));
                        for (int f = 1; f < Entry.Length; f++)
                            Body.Add((Byte)Entry[f]);
                    }
                }
            }
            return Body;
        }

        /// <summary>
        /// Gateway error byte and node count, then per node its ID, its state and its four lists.
        /// An entry is its key fields, the RxPDO function code and result or the RxSDO update
        /// byte, the status flag, the length and the data. In test mode the flag is set and the
        /// data changes from poll to poll; otherwise flag and data are zero.
        /// </summary>
        private List<Byte> Status()
        {
            int[] Extra = { 0, 2, 0, 1 };
            List<Byte> Body = new List<Byte> { 0x00, (Byte)Nodes.Count };
            Polls++;
            foreach (Node N in Nodes)
            {
                Body.Add(N.ID);
                Body.Add(0x05);
                for (int k = 0; k < 4; k++)
                {
                    Body.Add((Byte)N.Lists[k].Length);
                    for (int e = 0; e < N.Lists[k].Length; e++)
                    {
                        int[] Entry = N.Lists[k][e];
                        int Length = Entry[Entry.Length - 1];
                        Body.AddRange(BitConverter.GetBytes((UInt16)Entry[0]));
                        for (int f = 1; f < Entry.Length - 1; f++)
                            Body.Add((Byte)Entry[f]);
                        Body.AddRange(new Byte[Extra[k]]);
                        Body.Add((Byte)(TestMode ? 0x01 : 0x00));
                        Body.Add((Byte)Length);
                        for (int d = 0; d < Length; d++)
                            Body.Add((Byte)(TestMode ? Polls + e + d : 0));
                    }
                }
            }
            return Body;
        }
    }
}
