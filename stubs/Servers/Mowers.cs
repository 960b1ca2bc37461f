// Stands in for the mowers behind the data server: each online mower of the data file, simulated plainly (drives, mows sent plans, answers the app's requests).
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using static Servers.DataServer;

namespace Servers
{
    /// <summary>
    /// The app's MowerState values.
    /// </summary>
    enum St : byte { Idle, Mowing, Paused, Busy, Ready, Finished, Faulted, ReturningHome, Manual, Recording, Stuck, FaultCleared, LocalPause, Updating }

    enum Job { None, Plan, GoTo, Home, Record }

    /// <summary>
    /// A plan the mower ran, as the app's PlanSelectPage.MowedPlan reads it.
    /// </summary>
    class MowedPlan
    {
        public DateTime execution_time { get; set; }
        public string properties { get; set; }
        public DateTime progress_time { get; set; }
        public int progress { get; set; }
        public byte[] exterior_points { get; set; }
        public byte[] interior_points { get; set; }
        public byte[] plan_points { get; set; }
    }

    class Mower
    {
        const double MetresPerDegree = 111320, DeckWidth = 1.5, MowSpeed = 2.0, TransportSpeed = 3.0;

        /// <summary>
        /// A plan is mowed in fast-forward, this many seconds of its path each second, so that a run
        /// shows its progress, the obstacle half way and the finish in a minute or so, not hours.
        /// </summary>
        const double FastForward = 400;

        /// <summary>
        /// The newest software version in the fleet: the one an older mower updates to.
        /// </summary>
        public static double Latest;

        public readonly uint Serial, Branch;
        public readonly int Pin;
        public uint ControllerId;
        public string ControllerName = "";

        Pt pos_, home_;
        float heading_, speed_;
        St state_ = St.Idle, resume_ = St.Mowing;
        Job job_;
        string reason_ = "";
        double fuel_, uptime_, update_, installed_;
        bool engine_ = true, stuck_once_, remote_;
        int radio_ = 4, idx_;
        sbyte estop_status_ = -1;
        uint record_id_ = 1;
        List<Pt> path_ = new List<Pt>(), bounds_ = new List<Pt>();
        List<List<Pt>> keepouts_ = new List<List<Pt>>();
        double[] cum_ = new double[1];
        JsonNode props_ = new JsonObject(), prefs_ = new JsonObject();
        string actuators_ = "not run";
        JsonNode config_ = new JsonObject { ["corrections_source"] = 1, ["selected_ntrip_login"] = 0, ["ntrip_logins"] = new JsonArray(), ["low_fuel_return"] = true, ["display_contrast"] = 0.96, ["enhanced_pid"] = true };
        JsonNode settings_ = new JsonObject { ["mow_speed_percent"] = 80.0, ["transport_speed_percent"] = 100.0, ["enable_pto"] = true };
        JsonObject vehicle_, hours_;
        MowedPlan hist_;
        readonly List<MowedPlan> history_ = new List<MowedPlan>();
        readonly List<List<Pt>> objects_ = new List<List<Pt>>();
        readonly List<string> log_ = new List<string>();
        readonly List<(double at, Action act)> later_ = new List<(double, Action)>();
        string[] faults_ = new string[0];

        public Mower(JsonNode row)
        {
            Serial = (uint)row["MachineSerialNumber"];
            Branch = (uint)row["BranchId"];
            Pin = (int)row["Pin"];
            pos_ = home_ = ((double)row["Latitude"], (double)row["Longitude"]);
            installed_ = Version((string)row["CurrentVersion"]);
            try
            {
                vehicle_ = (JsonObject)JsonNode.Parse((string)row["VehicleInfo"]);
                hours_ = (JsonObject)JsonNode.Parse((string)vehicle_["Hours"]);
            }
            catch (Exception)
            {
                vehicle_ ??= new JsonObject();
                hours_ = new JsonObject();
            }
            fuel_ = 60 + Serial % 40;
            Log("State", "Powered on, software " + InstalledVersion);
        }

        /// <summary>
        /// The software version that the mower runs, written as in data.json.
        /// </summary>
        public string InstalledVersion => installed_.ToString("0.000", CultureInfo.InvariantCulture);

        /// <summary>
        /// A version such as "1.000"; none reads as 0.
        /// </summary>
        public static double Version(string text) => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0;

        double Pace => job_ == Job.Plan ? FastForward : 1;

        bool Moving => state_ == St.Mowing || state_ == St.ReturningHome || state_ == St.Recording;

        bool Blades => engine_ && job_ == Job.Plan && state_ == St.Mowing && Flag(settings_, "enable_pto") && Flag(props_, "enablepto");

        static bool Flag(JsonNode node, string key, bool fallback = true) => (bool?)node?[key] ?? fallback;

        /// <summary>
        /// A plan property, else the controlling user's preference, else the fallback.
        /// </summary>
        double Num(JsonNode node, string key, string pref_key, double fallback) => (double?)node?[key] ?? (double?)prefs_?[pref_key] ?? fallback;

        byte[] F(M type, Action<BinaryWriter> body) => Frame(type, Serial, body);

        void Out(byte[] frame) => Broadcast(Branch, frame);

        void Log(string value, string description)
        {
            log_.Add(DateTime.UtcNow.Ticks + "~" + value + "~" + description.Replace('~', '-'));
            if (log_.Count > 200)
                log_.RemoveAt(0);
        }

        void Later(double seconds, Action act) => later_.Add((uptime_ + seconds, act));

        void Set(St state, string reason)
        {
            state_ = state;
            reason_ = reason;
            Log("State", state + (reason.Length > 0 ? " (" + reason + ")" : ""));
        }

        void Notify(string message) => Out(F(M.NotifyUser, w => { Str(w, message); w.Write((byte)0); }));

        public void Tick(double dt)
        {
            uptime_ += dt;
            foreach (var due in later_.Where(l => l.at <= uptime_).ToList())
            {
                later_.Remove(due);
                due.act();
            }
            if (engine_)
            {
                fuel_ = Math.Max(0, fuel_ - dt / 60);
                AddHours("Engine", dt);
            }
            if (Blades)
                AddHours("Blade_Motors", dt);
            if (speed_ > 0)
                AddHours("Drive_Wheels", dt);
            speed_ = 0;
            if (Moving && !engine_)
            {
                resume_ = state_;
                Set(St.Paused, "Engine Off");
            }
            if (Moving)
                Drive(dt);
            // While stuck, the obstacle map once a second: the app drops a map not renewed for 2 s.
            if (state_ == St.Stuck && Math.Floor(uptime_) != Math.Floor(uptime_ - dt))
                Out(ObstacleMap());
            if (state_ == St.Updating && (update_ += dt * 10) >= 100)
            {
                installed_ = Latest;
                Set(St.Idle, "Updated");
                Out(VersionInfo());
            }
            if (job_ == Job.Plan && state_ == St.Mowing && !stuck_once_ && path_.Count >= 10 && Progress() >= 50)
                Stick();
            if (job_ == Job.Plan && state_ == St.Mowing && fuel_ < 10 && Flag(config_, "low_fuel_return"))
                GoHome("Low Fuel");
            var faults = state_ == St.Stuck ? new[] { "Obstacle Detected~Bumper pressed, mower stopped", "Drive Stalled~Wheels blocked while mowing" }
                : fuel_ < 15 ? new[] { "Low Fuel~" + fuel_.ToString("0") + "% left" } : new string[0];
            if (!faults.SequenceEqual(faults_))
            {
                faults_ = faults;
                Out(F(M.CurrentFaults, w => { w.Write((uint)faults.Length); Array.ForEach(faults, f => Str(w, f)); }));
            }
        }

        void AddHours(string key, double dt) => hours_[key] = ((double?)hours_[key] ?? 0) + dt / 3600;

        /// <summary>
        /// Drives along the path from where the mower is towards the next point.
        /// </summary>
        void Drive(double dt)
        {
            double v = state_ == St.Recording ? Length(path_) / 15
                : job_ == Job.Plan ? MowSpeed * Num(settings_, "mow_speed_percent", "", 80) / 100 * Num(props_, "percentspeed", "defaultmowspeed", 70) / 100
                : TransportSpeed * Num(settings_, "transport_speed_percent", "", 100) / 100;
            double left = v * dt * Pace;
            while (left > 0 && idx_ < path_.Count - 1)
            {
                var next = path_[idx_ + 1];
                double d = Dist(pos_, next);
                if (d > 0.01)
                    heading_ = (float)((Math.Atan2(East(pos_, next), North(pos_, next)) * 180 / Math.PI + 360) % 360);
                if (d <= left)
                {
                    pos_ = next;
                    idx_++;
                    left -= d;
                }
                else
                {
                    pos_ = Offset(pos_, East(pos_, next) * left / d, North(pos_, next) * left / d);
                    left = 0;
                }
            }
            speed_ = (float)v;
            if (hist_ != null && job_ == Job.Plan)
            {
                hist_.progress = idx_;
                hist_.progress_time = DateTime.UtcNow;
            }
            if (idx_ < path_.Count - 1)
                return;
            if (job_ == Job.Plan)
            {
                Set(St.Finished, "Plan Complete");
                engine_ = !Flag(props_, "sleepwhencomplete", false);
                Notify("Plan complete");
            }
            else if (job_ == Job.Record)
            {
                uint id = record_id_++;
                var ring = path_.Skip(1).Take(path_.Count - 2).ToList();
                Stop("Perimeter Recorded");
                Out(F(M.RecordedPerimeter, w => { w.Write(id); Points(w, ring); }));
            }
            else
            {
                bool home = job_ == Job.Home;
                Stop(home ? "Parked At Home" : "Arrived");
                engine_ = !home;
            }
        }

        /// <summary>
        /// Once per plan, half way, the mower meets an obstacle 2 m ahead and waits for the user.
        /// </summary>
        void Stick()
        {
            stuck_once_ = true;
            resume_ = St.Mowing;
            var ahead = Ahead(2, 0);
            objects_.Add(new List<Pt> { Offset(ahead, -0.75, -0.75), Offset(ahead, 0.75, -0.75), Offset(ahead, 0.75, 0.75), Offset(ahead, -0.75, 0.75) });
            Set(St.Stuck, "Obstacle");
            Out(Objects());
            Out(ObstacleMap());
        }

        void SetPath(List<Pt> path, Job job, int start = 0)
        {
            path_ = path;
            job_ = job;
            idx_ = start;
            cum_ = new double[path.Count + 1];
            for (int i = 1; i < path.Count; i++)
                cum_[i] = cum_[i - 1] + Dist(path[i - 1], path[i]);
            Out(F(M.CurrentPlan, w => Points(w, path_)));
        }

        void Stop(string reason)
        {
            SetPath(new List<Pt>(), Job.None);
            hist_ = null;
            bounds_ = new List<Pt>();
            keepouts_ = new List<List<Pt>>();
            Out(Bounds());
            Set(St.Idle, reason);
        }

        void GoHome(string reason)
        {
            SetPath(new List<Pt> { pos_, home_ }, Job.Home);
            Set(St.ReturningHome, reason);
        }

        int Progress()
        {
            double total = cum_[Math.Max(0, path_.Count - 1)];
            return state_ == St.Updating ? (int)update_ : job_ != Job.Plan || total <= 0 ? 0
                : (int)Math.Min(100, 100 * (cum_[idx_] + (idx_ + 1 < path_.Count ? Dist(path_[idx_], pos_) : 0)) / total);
        }

        public void Connect(Session s, string prefs)
        {
            ControllerId = s.UserId;
            ControllerName = s.Name;
            prefs_ = JsonNode.Parse(prefs);
            Log("User", s.Name + " took control");
            Out(Controller());
        }

        /// <summary>
        /// A message from the app to this mower (its type and body after the header).
        /// </summary>
        public void Command(Session s, M type, BinaryReader r)
        {
            Log("Command", type + " from " + s.Name);
            switch (type)
            {
                case M.UserDisconnect:
                    Stop("Released");
                    ControllerId = 0;
                    ControllerName = "";
                    Out(Controller());
                    break;
                case M.CommandPause:
                    if (Moving || state_ == St.Busy || state_ == St.Ready || state_ == St.Stuck)
                    {
                        resume_ = state_ == St.ReturningHome || state_ == St.Recording ? state_ : St.Mowing;
                        Set(St.Paused, "Paused By " + s.Name);
                    }
                    break;
                case M.CommandResume:
                    if ((state_ == St.Paused || state_ == St.Stuck) && job_ != Job.None)
                        Set(resume_, "");
                    break;
                case M.CommandPlanAround:
                    if (state_ == St.Stuck)
                    {
                        // Side-step the obstacle 2 m to the right, then on along the path.
                        path_.Insert(idx_ + 1, Ahead(0, 2));
                        SetPath(path_, Job.Plan, idx_);
                        Set(St.Busy, "Planning Around");
                        Later(2, () => { if (state_ == St.Busy) Set(St.Mowing, ""); });
                    }
                    break;
                case M.CommandGoHome:
                    GoHome("User Request");
                    break;
                case M.CommandCancelPlan:
                    Stop("Cancelled");
                    break;
                case M.CommandStartEngine:
                    engine_ = true;
                    break;
                case M.CommandGoTo:
                    SetPath(new List<Pt> { pos_, (r.ReadDouble(), r.ReadDouble()) }, Job.GoTo);
                    Set(St.Mowing, "Going To Point");
                    break;
                case M.SetHomePosition:
                    home_ = (r.ReadDouble(), r.ReadDouble());
                    Out(Home());
                    break;
                case M.LoadPlan:
                    LoadPlan(r);
                    break;
                case M.CommandRecordPerimeter:
                    if (!Moving)
                    {
                        // A ring of 16 points 8 m round where the mower stands, driven once round in 15 s.
                        var ring = Enumerable.Range(0, 16).Select(i => Offset(pos_, 8 * Math.Sin(i * Math.PI / 8), 8 * Math.Cos(i * Math.PI / 8))).ToList();
                        SetPath(ring.Prepend(pos_).Append(ring[0]).ToList(), Job.Record);
                        Set(St.Recording, "");
                    }
                    break;
                case M.RecordedPerimeterAck:
                    Log("Perimeter", "Recorded perimeter " + r.ReadUInt32() + " received by the app");
                    Console.WriteLine($"mower {Serial}: the app acknowledged its recorded perimeter");
                    break;
                case M.SetMowerConfiguration:
                    config_ = JsonNode.Parse(r.ReadBytes(r.ReadInt32()));
                    Out(Config());
                    break;
                case M.SetMowerRuntimeSettings:
                    settings_ = JsonNode.Parse(r.ReadBytes(r.ReadInt32()));
                    Out(Settings());
                    break;
                case M.SetMowerUserPreferences:
                    prefs_ = JsonNode.Parse(r.ReadBytes(r.ReadInt32()));
                    Log("Preferences", prefs_.ToJsonString());
                    break;
                case M.CommandRequestMowerLogs:
                    s.Send(F(M.MowerLogResponse, w => Str(w, JsonSerializer.Serialize(log_))));
                    break;
                case M.CommandRequestPlanHistory:
                    s.Send(F(M.PlanHistoryResponse, w => Str(w, JsonSerializer.Serialize(history_.TakeLast(10)))));
                    break;
                case M.CommandCheckUpdates:
                    Out(VersionInfo());
                    break;
                case M.CommandUpdate:
                    if (installed_ < Latest && !Moving)
                    {
                        Stop("");
                        update_ = 0;
                        Set(St.Updating, "");
                    }
                    break;
                case M.CommandSoftRestart:
                case M.CommandHardRestart:
                    Stop("");
                    Set(St.Busy, "Restarting");
                    engine_ &= type == M.CommandSoftRestart;
                    Later(3, () => { uptime_ = 0; later_.Clear(); Set(St.Idle, "Restarted"); Out(VersionInfo()); });
                    break;
                case M.CommandPairActuators:
                case M.CommandReloadCalibration:
                    Notify(type == M.CommandPairActuators ? "Actuators paired" : "Calibration reloaded");
                    break;
                case M.CommandActuatorDiagnostics:
                    actuators_ = (engine_ ? "OK" : "not tested, engine off") + " at " + DateTime.UtcNow.ToString("u");
                    Out(Diagnostics());
                    break;
                case M.CommandRestartModem:
                    radio_ = 0;
                    Later(5, () => radio_ = 4);
                    break;
                case M.CommandPairEStop:
                    estop_status_ = 2;
                    remote_ = false;
                    Out(EStop());
                    Later(5, () => { estop_status_ = 1; remote_ = true; Out(EStop()); Log("E-Stop", "Remote paired"); });
                    break;
                case M.CommandBuzzEStop:
                    Log("E-Stop", remote_ ? "Remote buzzed" : "No remote paired, nothing to buzz");
                    break;
            }
        }

        /// <summary>
        /// Format 0: a plan of the history, resumed where it stopped. Format 1: outline, keepouts and
        /// properties; the mower lays out its path and keeps the plan in its history.
        /// </summary>
        void LoadPlan(BinaryReader r)
        {
            MowedPlan plan;
            List<Pt> path;
            if (r.ReadByte() == 0)
            {
                plan = JsonSerializer.Deserialize<MowedPlan>(r.ReadBytes(r.ReadInt32()));
                bounds_ = Unpack(new BinaryReader(new MemoryStream(plan.exterior_points)), plan.exterior_points.Length / 16);
                keepouts_ = new List<List<Pt>>();
                var holes = new BinaryReader(new MemoryStream(plan.interior_points ?? new byte[0]));
                while (holes.BaseStream.Position < holes.BaseStream.Length)
                    keepouts_.Add(Unpack(holes, holes.ReadInt32()));
                path = Unpack(new BinaryReader(new MemoryStream(plan.plan_points)), plan.plan_points.Length / 16);
                plan = history_.Find(h => h.execution_time == plan.execution_time) ?? plan;
            }
            else
            {
                bounds_ = Unpack(r, r.ReadInt32());
                keepouts_ = Enumerable.Range(0, r.ReadInt32()).Select(i => Unpack(r, r.ReadInt32())).ToList();
                string props = Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));
                props_ = JsonNode.Parse(props);
                path = Stripes();
                plan = new MowedPlan { execution_time = DateTime.UtcNow, properties = props, exterior_points = Pack(w => bounds_.ForEach(p => { w.Write(p.Lat); w.Write(p.Lon); })),
                    interior_points = Pack(w => keepouts_.ForEach(k => Points(w, k))), plan_points = Pack(w => path.ForEach(p => { w.Write(p.Lat); w.Write(p.Lon); })) };
            }
            if (!history_.Contains(plan))
                history_.Add(plan);
            props_ = JsonNode.Parse(plan.properties ?? "{}");
            SetPath(path, Job.Plan, Math.Max(0, Math.Min(plan.progress, path.Count - 1)));
            hist_ = plan;
            stuck_once_ = Progress() >= 50;
            Out(Bounds());
            // Busy while it plans, then Ready until the operator at the mower confirms.
            Set(St.Busy, "Loading Plan");
            Later(2, () => { if (state_ == St.Busy) Set(St.Ready, ""); });
            Later(5, () => { if (state_ == St.Ready) Set(St.Mowing, ""); });
        }

        /// <summary>
        /// The mowing path: from the mower to the outline, one lap of it, then stripes across at the
        /// stripe angle (a stripe is cut where it crosses a keepout), then back if asked.
        /// </summary>
        List<Pt> Stripes()
        {
            double angle = Num(props_, "stripeangle", "defaultstripeangle", 0) * Math.PI / 180;
            double step = DeckWidth * (1 - Math.Clamp(Num(props_, "overlapwidth", "defaultoverlap", 20), 0, 90) / 100);
            double c = Math.Cos(angle), s = Math.Sin(angle);
            var o = bounds_[0];
            var rings = new[] { bounds_ }.Concat(keepouts_).Select(ring => ring.Select(p => (x: East(o, p) * c - North(o, p) * s, y: East(o, p) * s + North(o, p) * c)).ToList()).ToList();
            double low = rings[0].Min(p => p.y), high = rings[0].Max(p => p.y);
            step = Math.Max(step, (high - low) / 2000);
            var path = new List<Pt> { pos_ };
            path.AddRange(bounds_.Append(o));
            bool back = false;
            for (double y = low + step / 2; y < high; y += step)
            {
                var xs = new List<double>();
                foreach (var ring in rings)
                {
                    for (int i = 0; i < ring.Count; i++)
                    {
                        var p = ring[i];
                        var q = ring[(i + 1) % ring.Count];
                        if ((p.y > y) != (q.y > y))
                            xs.Add(p.x + (y - p.y) * (q.x - p.x) / (q.y - p.y));
                    }
                }
                xs.Sort();
                if (back = !back)
                    xs.Reverse();
                path.AddRange(xs.Select(x => Offset(o, x * c + y * s, -x * s + y * c)));
            }
            if (Flag(props_, "returntostart"))
                path.Add(pos_);
            return path;
        }

        // Geometry in metres on a local flat map.

        static double North(Pt a, Pt b) => (b.Lat - a.Lat) * MetresPerDegree;

        static double East(Pt a, Pt b) => (b.Lon - a.Lon) * MetresPerDegree * Math.Cos(a.Lat * Math.PI / 180);

        static double Dist(Pt a, Pt b) => Math.Sqrt(North(a, b) * North(a, b) + East(a, b) * East(a, b));

        static double Length(List<Pt> path) => path.Zip(path.Skip(1), Dist).Sum();

        static Pt Offset(Pt p, double east, double north) => (p.Lat + north / MetresPerDegree, p.Lon + east / (MetresPerDegree * Math.Cos(p.Lat * Math.PI / 180)));

        /// <summary>
        /// The point so far ahead of the mower and so far to its right.
        /// </summary>
        Pt Ahead(double ahead, double right)
        {
            double h = heading_ * Math.PI / 180;
            return Offset(pos_, ahead * Math.Sin(h) + right * Math.Cos(h), ahead * Math.Cos(h) - right * Math.Sin(h));
        }

        static bool Inside(List<Pt> ring, Pt p)
        {
            bool inside = false;
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            {
                if ((ring[i].Lat > p.Lat) != (ring[j].Lat > p.Lat) &&
                    p.Lon < ring[j].Lon + (p.Lat - ring[j].Lat) * (ring[i].Lon - ring[j].Lon) / (ring[i].Lat - ring[j].Lat))
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        static List<Pt> Unpack(BinaryReader r, int count) => Enumerable.Range(0, count).Select(i => (r.ReadDouble(), r.ReadDouble())).ToList();

        static void Points(BinaryWriter w, List<Pt> points)
        {
            w.Write(points.Count);
            points.ForEach(p => { w.Write(p.Lat); w.Write(p.Lon); });
        }

        static byte[] Pack(Action<BinaryWriter> write)
        {
            var ms = new MemoryStream();
            write(new BinaryWriter(ms));
            return ms.ToArray();
        }

        /// <summary>
        /// The mower's record in AggregateMowerUpdate.
        /// </summary>
        public void Record(BinaryWriter w)
        {
            string status = (faults_.Length == 0 ? "System Good" : (state_ == St.Stuck ? "Error: " : "Warning: ") + faults_[0].Split('~')[0]) + "~" + reason_;
            w.Write(Serial);
            w.Write(pos_.Lat);
            w.Write(pos_.Lon);
            w.Write(heading_);
            w.Write(speed_);
            w.Write((byte)state_);
            w.Write((byte)Progress());
            w.Write((short)(job_ == Job.None ? -1 : Math.Min(idx_, short.MaxValue)));
            w.Write((sbyte)fuel_);
            w.Write((byte)(engine_ ? 138 : 126));
            w.Write((byte)"pwb"[(int)(Serial % 3)]);
            w.Write((byte)((engine_ ? 1 : 0) | 2 | radio_ << 2 | (Blades ? 0x20 : 0)));
            w.Write((ushort)Math.Min(ushort.MaxValue, speed_ > 0 ? (cum_[Math.Max(0, path_.Count - 1)] - cum_[idx_]) / speed_ / Pace : 0));
            var bytes = Encoding.ASCII.GetBytes(status);
            w.Write((byte)Math.Min(255, bytes.Length));
            w.Write(bytes, 0, Math.Min(255, bytes.Length));
        }

        /// <summary>
        /// Everything the app keeps about the mower: sent at login and on joining a branch.
        /// </summary>
        public IEnumerable<byte[]> State() => new[] { Controller(), Home(), F(M.CurrentPlan, w => Points(w, path_)), Bounds(), Objects(), VersionInfo(), Config(), Settings(), EStop(),
            F(M.CurrentFaults, w => { w.Write((uint)faults_.Length); Array.ForEach(faults_, f => Str(w, f)); }), Vehicle(), Diagnostics() };

        /// <summary>
        /// Every five seconds the readings that drift; an obstacle map every half minute while mowing.
        /// </summary>
        public void Periodic(int count)
        {
            Out(Vehicle());
            Out(Diagnostics());
            Out(EStop());
            if (state_ == St.Mowing && count % 6 == 0)
                Out(ObstacleMap());
        }

        byte[] Controller() => F(M.ControllingUserChange, w => { w.Write(ControllerId); Str(w, ControllerName); });

        byte[] Home() => F(M.MowerHomePosition, w => { w.Write(home_.Lat); w.Write(home_.Lon); });

        byte[] Bounds() => F(M.CurrentBounds, w => { Points(w, bounds_); w.Write(keepouts_.Count); keepouts_.ForEach(k => Points(w, k)); });

        byte[] Objects() => F(M.ObstacleBounds, w =>
        {
            w.Write(objects_.Count);
            foreach (var o in objects_)
            {
                w.Write(o.Count);
                w.Write((byte)0);
                o.ForEach(p => { w.Write(p.Lat); w.Write(p.Lon); });
            }
        });

        byte[] Json(M type, JsonNode node) => F(type, w => Str(w, node.ToJsonString()));

        byte[] Config() => Json(M.MowerConfiguration, config_);

        byte[] Settings() => Json(M.MowerRuntimeSettings, settings_);

        byte[] EStop() => F(M.EStopStatus, w =>
        {
            w.Write(7000 + Serial % 1000);
            w.Write(estop_status_);
            w.Write((short)(remote_ ? -55 - radio_ : 0));
            w.Write((sbyte)(remote_ ? 84 : 0));
            w.Write((sbyte)(remote_ ? 97 : 0));
        });

        byte[] VersionInfo()
        {
            bool newer = installed_ < Latest;
            return F(M.MowerVersionInfo, w =>
            {
                w.Write(1.0);
                w.Write(installed_);
                Str(w, "stable");
                w.Write(newer ? Latest : -1.0);
                Str(w, "stable");
                w.Write(newer);
                w.Write(installed_ < Latest - 1);
                Str(w, newer ? "Version " + Latest.ToString("0.000", CultureInfo.InvariantCulture) + ", the newest in the fleet" : "Up to date");
                Str(w, "Uptime " + (int)uptime_ + " s");
            });
        }

        byte[] Vehicle()
        {
            var info = (JsonObject)vehicle_.DeepClone();
            info["Hours"] = new JsonObject(hours_.Select(h => KeyValuePair.Create(h.Key, (JsonNode)Math.Round((double)h.Value, 1)))).ToJsonString();
            return Json(M.MowerVehicleInfo, info);
        }

        byte[] Diagnostics()
        {
            var diag = new JsonObject
            {
                ["state"] = state_.ToString(),
                ["engine_running"] = engine_,
                ["engine_rpm"] = engine_ ? 3100 + (int)(speed_ * 100) : 0,
                ["fuel_percent"] = Math.Round(fuel_, 1),
                ["gps_fix"] = (int?)config_?["corrections_source"] > 0 ? "RTK Fixed" : "3D Fix",
                ["radio_bars"] = radio_,
                ["plan_point"] = idx_ + " of " + path_.Count,
                ["uptime_s"] = (int)uptime_,
                ["actuator_test"] = actuators_,
            };
            return Json(M.MowerDiagnostics, diag);
        }

        /// <summary>
        /// A 16 m square of 32 x 32 cells round the mower, turned to its heading, row by row from the
        /// bottom-left corner; a cell is set where a known obstacle lies. Sent as [i32 length][gzip].
        /// </summary>
        byte[] ObstacleMap()
        {
            const int n = 32;
            const float size = 16;
            var grid = new byte[n * n];
            for (int i = 0; i < grid.Length; i++)
            {
                var cell = Ahead((i / n + 0.5) * size / n - size / 2, (i % n + 0.5) * size / n - size / 2);
                grid[i] = (byte)(objects_.Any(o => Inside(o, cell)) ? 1 : 0);
            }
            var data = Pack(w =>
            {
                w.Write(grid.Length);
                using (var gz = new GZipStream(w.BaseStream, CompressionLevel.Fastest, true))
                {
                    gz.Write(grid);
                }
            });
            var corner = Ahead(-size / 2, -size / 2);
            return F(M.MowerObstacles, w =>
            {
                w.Write(corner.Lat);
                w.Write(corner.Lon);
                w.Write(heading_);
                w.Write(size);
                w.Write(n);
                w.Write(n);
                w.Write(data.Length);
                w.Write(data);
            });
        }
    }
}
