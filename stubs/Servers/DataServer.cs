// Stands in for the data server: the TLS link of the app's ControllerConnection (shared/notes/protocol.md §2), relaying between the users and the simulated mowers (Mowers.cs).
global using Pt = (double Lat, double Lon);
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace Servers
{
    /// <summary>
    /// Message types of the wire (the app's ControllerMessageType values).
    /// </summary>
    enum M : ushort
    {
        UserInfo = 0, LoadPlan = 1, CommandPause = 2, CommandResume = 3, CommandGoHome = 4, CommandPlanAround = 5,
        CommandCancelPlan = 6, CommandUpdate = 7, CommandSoftRestart = 8, CommandHardRestart = 9, CommandCheckUpdates = 15,
        NotifyUser = 20, NewMowerPlan = 50, CurrentPlan = 69, ControllingUserChange = 70, MowerRuntimeSettings = 71,
        SetMowerRuntimeSettings = 72, SetMowerUserPreferences = 73, MowerConfiguration = 75, SetMowerConfiguration = 76,
        CurrentFaults = 99, Heartbeat = 100, CurrentBounds = 169, ObstacleBounds = 170, MowerVersionInfo = 180,
        UserConnect = 200, UserDisconnect = 201, MowerDiagnostics = 220, CommandRequestMowerLogs = 222, MowerLogResponse = 223,
        MowerHomePosition = 225, KickReason = 254, ProtocolVersion = 255, AggregateMowerUpdate = 1001,
        CommandRecordPerimeter = 2810, RecordedPerimeter = 2820, RecordedPerimeterAck = 2821, CommandPairEStop = 2999,
        CommandBuzzEStop = 3000, MowerVehicleInfo = 3235, SetHomePosition = 3920, CommandPairActuators = 5959,
        CommandReloadCalibration = 5960, CommandActuatorDiagnostics = 6759, CommandStartEngine = 6788, CommandGoTo = 7302,
        EStopStatus = 7777, MowerObstacles = 9001, ChangeUserCompany = 11511, CommandRequestPlanHistory = 12345,
        PlanHistoryResponse = 12346, CommandRestartModem = 30001,
    }

    /// <summary>
    /// One app connection: who logged in and which branch's mowers it sees.
    /// </summary>
    class Session
    {
        public TcpClient Tcp;
        public SslStream Ssl;
        public uint UserId, OwnBranch, Branch;
        public bool Support;
        public string Name = "";

        public void Send(byte[] frame)
        {
            lock (this)
            {
                try
                {
                    Ssl.Write(frame);
                }
                catch (Exception)
                {
                    Tcp.Close();
                }
            }
        }
    }

    public static class DataServer
    {
        const uint ProtocolVersion = 1;

        /// <summary>
        /// Guards the mowers; taken by the simulation thread and by every session's handler.
        /// </summary>
        internal static readonly object lock_ = new object();
        static readonly List<Mower> mowers_ = new List<Mower>();
        static readonly List<Session> sessions_ = new List<Session>();
        static X509Certificate2 cert_;
        static string data_file_;

        public static void Start(string dataFile, int port, int testPort)
        {
            data_file_ = dataFile;
            cert_ = X509CertificateLoader.LoadPkcs12FromFile(Path.Combine(AppContext.BaseDirectory, "data-server.pfx"), "");
            Console.WriteLine("data server thumbprint: " + cert_.Thumbprint);
            var rows = JsonNode.Parse(File.ReadAllText(dataFile))["mowers"].AsArray();
            Mower.Latest = rows.Max(m => Mower.Version((string)m["CurrentVersion"]));
            foreach (var row in rows.Where(m => (bool?)m["Online"] == true))
                mowers_.Add(new Mower(row));
            foreach (int p in new[] { port, testPort })
            {
                var listener = new TcpListener(IPAddress.Loopback, p);
                listener.Start();
                Task.Run(() => Accept(listener));
            }
            new Thread(Simulate) { IsBackground = true }.Start();
            Console.WriteLine("data server on 127.0.0.1:{0} and :{1}, {2} mowers online", port, testPort, mowers_.Count);
        }

        /// <summary>
        /// The version that a simulated mower runs (an update changes it); null for a mower not simulated.
        /// </summary>
        public static string InstalledVersion(uint serial)
        {
            lock (lock_)
                return mowers_.Find(m => m.Serial == serial)?.InstalledVersion;
        }

        static async Task Accept(TcpListener listener)
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(client));
            }
        }

        /// <summary>
        /// Four simulation steps a second; the aggregate goes out each second, the slower reports every five.
        /// </summary>
        static void Simulate()
        {
            for (int tick = 1; ; tick++)
            {
                Thread.Sleep(250);
                lock (lock_)
                {
                    try
                    {
                        foreach (var m in mowers_)
                        {
                            m.Tick(0.25);
                            if (tick % 20 == 0)
                                m.Periodic(tick / 20);
                        }
                        foreach (var s in tick % 4 == 0 ? Sessions(null) : new List<Session>())
                        {
                            var mine = mowers_.Where(m => m.Branch == s.Branch).ToList();
                            s.Send(Frame(M.AggregateMowerUpdate, 0, w => { w.Write(mine.Count); mine.ForEach(m => m.Record(w)); }));
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("data server: simulation: " + e);
                    }
                }
            }
        }

        static List<Session> Sessions(uint? branch)
        {
            lock (sessions_)
            {
                return sessions_.Where(s => s.UserId != 0 && (branch == null || s.Branch == branch)).ToList();
            }
        }

        /// <summary>
        /// Sends a mower's message to every user who sees its branch.
        /// </summary>
        internal static void Broadcast(uint branch, byte[] frame)
        {
            Sessions(branch).ForEach(s => s.Send(frame));
        }

        /// <summary>
        /// A frame: u32 length with the header, u16 type, u8 1, u8 0, u32 sender serial, u32 0, then the body.
        /// </summary>
        internal static byte[] Frame(M type, uint serial, Action<BinaryWriter> body = null)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(0u);
            w.Write((ushort)type);
            w.Write((byte)1);
            w.Write((byte)0);
            w.Write(serial);
            w.Write(0u);
            body?.Invoke(w);
            var bytes = ms.ToArray();
            BitConverter.TryWriteBytes(bytes.AsSpan(0, 4), bytes.Length);
            return bytes;
        }

        internal static void Str(BinaryWriter w, string s)
        {
            var bytes = Encoding.UTF8.GetBytes(s);
            w.Write(bytes.Length);
            w.Write(bytes);
        }

        static async Task Serve(TcpClient client)
        {
            var s = new Session { Tcp = client };
            client.Client.SendTimeout = 5000;
            try
            {
                s.Ssl = new SslStream(client.GetStream());
                await s.Ssl.AuthenticateAsServerAsync(cert_);
                lock (sessions_)
                {
                    sessions_.Add(s);
                }
                var head = new byte[16];
                while (true)
                {
                    await s.Ssl.ReadExactlyAsync(head);
                    int length = BitConverter.ToInt32(head, 0);
                    if (length < 16 || length > 1 << 20)
                        break;
                    var body = new byte[length - 16];
                    await s.Ssl.ReadExactlyAsync(body);
                    try
                    {
                        Handle(s, (M)BitConverter.ToUInt16(head, 4), BitConverter.ToUInt32(head, 12), body);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("data server: bad {0} frame: {1}", (M)BitConverter.ToUInt16(head, 4), e.Message);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is System.Security.Authentication.AuthenticationException || e is ObjectDisposedException)
            {
            }
            lock (sessions_)
            {
                sessions_.Remove(s);
            }
            client.Close();
        }

        static void Handle(Session s, M type, uint serial, byte[] body)
        {
            var r = new BinaryReader(new MemoryStream(body));
            if (type == M.UserInfo)
            {
                Identify(s, Encoding.UTF8.GetString(body));
                return;
            }
            if (s.UserId == 0 || type == M.Heartbeat)
                return;
            lock (lock_)
            {
                if (type == M.ChangeUserCompany)
                {
                    uint branch = r.ReadUInt32();
                    if (s.Support || branch == s.OwnBranch)
                    {
                        s.Branch = branch;
                        Snapshot(s);
                    }
                    return;
                }
                if (type == M.UserConnect)
                {
                    int pin = r.ReadInt32();
                    r.ReadBytes(r.ReadInt32());
                    string prefs = Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));
                    var found = mowers_.Find(m => m.Branch == s.Branch && (serial == 0 ? m.Pin == pin : m.Serial == serial));
                    string error = found == null ? (serial == 0 ? $"No mower has the PIN {pin}." : $"Mower {serial} is not online.")
                        : found.Pin != pin ? $"Wrong PIN for mower {serial}."
                        : found.ControllerId != 0 && found.ControllerId != s.UserId ? $"Mower {found.Serial} is in use by {found.ControllerName}."
                        : null;
                    if (error != null)
                    {
                        s.Send(Frame(M.NotifyUser, 0, w => { Str(w, error); w.Write((byte)2); }));
                    }
                    else
                        found.Connect(s, prefs);
                    return;
                }
                var mower = mowers_.Find(m => m.Serial == serial && m.Branch == s.Branch);
                bool request = type == M.CommandRequestMowerLogs || type == M.CommandRequestPlanHistory || type == M.RecordedPerimeterAck;
                if (mower != null && (request || mower.ControllerId == s.UserId))
                    mower.Command(s, type, r);
            }
        }

        /// <summary>
        /// The login token of the backend. A bad one is kicked; the app then drops the link itself.
        /// </summary>
        static void Identify(Session s, string token)
        {
            ClaimsPrincipal user = Tokens.Check(token);
            if (!uint.TryParse(user?.FindFirst("sub")?.Value, out uint id) || id == 0)
            {
                Console.WriteLine("data server: login token refused");
                s.Send(Frame(M.KickReason, 0, w => w.Write(1)));
                return;
            }
            s.Name = UserName(id);
            s.OwnBranch = s.Branch = uint.Parse(user.FindFirst("branch_id")?.Value ?? "0");
            s.Support = user.FindFirst("support")?.Value == "true";
            s.Send(Frame(M.ProtocolVersion, 0, w => w.Write(ProtocolVersion)));
            lock (lock_)
            {
                s.UserId = id;
                Snapshot(s);
            }
        }

        static void Snapshot(Session s)
        {
            mowers_.Where(m => m.Branch == s.Branch).SelectMany(m => m.State()).ToList().ForEach(s.Send);
        }

        static string UserName(uint id)
        {
            try
            {
                var user = JsonNode.Parse(File.ReadAllText(data_file_))["users"].AsArray().FirstOrDefault(u => (uint)u["Id"] == id);
                if (user != null)
                    return (string)user["First"];
            }
            catch (Exception)
            {
            }
            return "User " + id;
        }
    }
}
