// Stand-in for the app's backend (HTTP, JSON, bearer token): sign-in, mowers, companies, SIM records,
// crash reports, the latest app version and the mowing plans, on the data in data.json.
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;

namespace Servers
{
    public static class Backend
    {
        public class Data
        {
            public string login_key { get; set; }
            public string signing_key { get; set; }
            public double token_minutes { get; set; }
            public JsonElement latest_version { get; set; }
            public List<Company> companies { get; set; }
            public List<User> users { get; set; }
            public List<Mower> mowers { get; set; }
            public List<Plan> plans { get; set; }
            public Dictionary<string, JsonElement> sims { get; set; }
        }

        public class Company
        {
            public uint Id { get; set; }
            public string Name { get; set; }
            public string BranchName { get; set; }
        }

        public class User
        {
            public int Id { get; set; }
            public string Phone { get; set; }
            public string Pin { get; set; }
            public string First { get; set; }
            public string Role { get; set; }
            public uint BranchId { get; set; }
            public bool Technician { get; set; }
            public bool Support { get; set; }
        }

        public class Mower
        {
            public int MachineSerialNumber { get; set; }
            public uint BranchId { get; set; }
            public int Pin { get; set; }
            public bool Online { get; set; }
            public double Latitude { get; set; }
            public double Longitude { get; set; }
            public string CurrentVersion { get; set; }
            public string VehicleInfo { get; set; }
            public DateTime? LastOnlineTime { get; set; }
            public DateTime? TimePositionUpdated { get; set; }
        }

        public class Section
        {
            public byte[] Points { get; set; }
            public byte[] ExclusionPoints { get; set; }
        }

        /// <summary>
        /// A mowing plan under the names of the app's MowingPlan; CompanyId is the branch id.
        /// </summary>
        public class Plan
        {
            public int Id { get; set; }
            public uint CompanyId { get; set; }
            public string CreatorName { get; set; }
            public string PlanName { get; set; }
            public double CenterLat { get; set; }
            public double CenterLon { get; set; }
            public DateTime CreationTime { get; set; }
            public DateTime? ModificationTime { get; set; }
            public string StreetAddress { get; set; }
            public string ZipCode { get; set; }
            public DateTime DeletionTime { get; set; }
            public bool MowerInPlan { get; set; }
            public Section OriginalMowPlan { get; set; }
            public List<Section> MowSections { get; set; }
            public string PlanCircleSource { get; set; }
            public string Properties { get; set; }
            public int SelectedPolygon { get; set; }
        }

        const int PinRequestsPerMinute = 5;

        static readonly JsonSerializerOptions options_ = new JsonSerializerOptions { WriteIndented = true };
        static readonly Dictionary<string, List<DateTime>> pin_requests_ = new Dictionary<string, List<DateTime>>();
        static Data data_;
        static string data_dir_;
        static string plans_file_;

        public static string DataDir()
        {
            string dir = Environment.GetEnvironmentVariable("FENROMEX_DATA_DIR");
            if (string.IsNullOrEmpty(dir))
            {
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenroMex");
            }
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Loads the data (the plans from the data dir's copy when there is one), starts listening
        /// and returns the running app.
        /// </summary>
        public static WebApplication Start(string data_file, int port)
        {
            data_ = JsonSerializer.Deserialize<Data>(File.ReadAllText(data_file));
            data_dir_ = DataDir();
            plans_file_ = Path.Combine(data_dir_, "backend-plans.json");
            if (File.Exists(plans_file_))
            {
                data_.plans = JsonSerializer.Deserialize<List<Plan>>(File.ReadAllText(plans_file_));
            }
            Tokens.SetKey(data_.signing_key);

            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
            WebApplication app = builder.Build();
            Map(app);
            app.Start();
            return app;
        }

        static void Map(WebApplication app)
        {
            // Every call but the sign-in needs a good bearer token; its claims become the user.
            app.Use(async (context, next) =>
            {
                if (!context.Request.Path.StartsWithSegments("/api/Login", StringComparison.OrdinalIgnoreCase))
                {
                    string header = context.Request.Headers.Authorization.ToString();
                    ClaimsPrincipal user = header.StartsWith("Bearer ") ? Tokens.Check(header.Substring(7)) : null;
                    if (user == null)
                    {
                        context.Response.StatusCode = 401;
                        return;
                    }
                    context.User = user;
                }
                await next();
            });

            RouteGroupBuilder api = app.MapGroup("api");
            api.MapGet("Login/start/{phone}/{key}", LoginStart);
            api.MapGet("Login/finish/{phone}/{pin}", LoginFinish);
            api.MapGet("mowers/list", (ClaimsPrincipal user) => Results.Json(Mowers(BranchId(user))));
            api.MapGet("mowers/list/{branch}", (uint branch, ClaimsPrincipal user) =>
                IsSupport(user) ? Results.Json(Mowers(branch)) : Results.StatusCode(403));
            api.MapGet("mowers/list_all", (ClaimsPrincipal user) =>
                IsSupport(user) ? Results.Json(data_.mowers.Select(m => new { m.MachineSerialNumber, m.BranchId })) : Results.StatusCode(403));
            api.MapGet("Company/list", (ClaimsPrincipal user) =>
                Results.Json(data_.companies.Where(c => IsSupport(user) || c.Id == BranchId(user))));
            api.MapGet("Mowers/get_sim_info/{serial}", (string serial) =>
                data_.sims.TryGetValue(serial, out JsonElement sim) ? Results.Json(sim) : Results.NotFound());
            api.MapPost("crash/report/app", CrashReport);
            api.MapGet("App/latest_version", () => Results.Json(data_.latest_version));

            api.MapGet("MowingPlan/list", (ClaimsPrincipal user) => Plans(user, false));
            api.MapGet("MowingPlan/list_archived", (ClaimsPrincipal user) => Plans(user, true));
            api.MapGet("MowingPlan/get/{id}", (int id, ClaimsPrincipal user) =>
            {
                lock (data_)
                {
                    Plan plan = data_.plans.Find(p => p.Id == id && CanSee(user, p));
                    return plan == null ? Results.NotFound() : Results.Json(plan);
                }
            });
            api.MapPost("MowingPlan/archive/{id}", (int id, ClaimsPrincipal user) =>
                Change(id, user, p => { p.DeletionTime = DateTime.UtcNow; return true; }));
            api.MapPost("MowingPlan/restore/{id}", (int id, ClaimsPrincipal user) =>
                Change(id, user, p => { p.DeletionTime = default; return true; }));
            api.MapPost("MowingPlan/properties/{id}", (int id, [FromBody] string properties, ClaimsPrincipal user) =>
                Change(id, user, p =>
                {
                    if (!IsJsonObject(properties))
                    {
                        return false;
                    }
                    p.Properties = properties;
                    return true;
                }));
            api.MapPost("MowingPlan/rename/{id}", (int id, [FromBody] string name, ClaimsPrincipal user) =>
                Change(id, user, p =>
                {
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        return false;
                    }
                    p.PlanName = name.Trim();
                    return true;
                }));
            api.MapPost("MowingPlan/keepouts/{id}", async (int id, HttpRequest request, ClaimsPrincipal user) =>
            {
                byte[] keepouts = await ReadBody(request);
                return Change(id, user, p => SetKeepouts(p, keepouts));
            });
            api.MapPost("MowingPlan/outline/{id}", async (int id, HttpRequest request, ClaimsPrincipal user) =>
            {
                byte[] outline = await ReadBody(request);
                return Change(id, user, p => SetOutline(p, outline) && NewPlan(p));
            });
        }

        static IResult LoginStart(string phone, string key)
        {
            if (key != data_.login_key)
            {
                return Results.StatusCode(403);
            }
            lock (pin_requests_)
            {
                if (!pin_requests_.TryGetValue(phone, out List<DateTime> times))
                {
                    pin_requests_[phone] = times = new List<DateTime>();
                }
                times.RemoveAll(t => t < DateTime.UtcNow.AddMinutes(-1));
                if (times.Count >= PinRequestsPerMinute)
                {
                    return Results.StatusCode(429);
                }
                times.Add(DateTime.UtcNow);
            }
            // An unknown phone is answered like a known one; its sign-in then fails with 401.
            User user = data_.users.Find(u => u.Phone == phone);
            Console.WriteLine(user == null ? $"PIN requested for unknown phone {phone}" : $"PIN for {phone}: {user.Pin}");
            return Results.Ok();
        }

        static IResult LoginFinish(string phone, string pin)
        {
            User user = data_.users.Find(u => u.Phone == phone && u.Pin == pin);
            Company branch = user == null ? null : data_.companies.Find(c => c.Id == user.BranchId);
            if (branch == null)
            {
                return Results.Unauthorized();
            }
            var claims = new List<Claim>
            {
                new Claim("sub", user.Id.ToString()),
                new Claim("first", user.First),
                new Claim("branch", branch.BranchName),
                new Claim("role", user.Role),
                new Claim("company", branch.Name),
                new Claim("branch_id", branch.Id.ToString()),
                new Claim("technician", user.Technician ? "true" : "false"),
                new Claim("support", user.Support ? "true" : "false")
            };
            Console.WriteLine($"{user.First} ({phone}) signed in");
            // A sign-in uses up the PINs asked for; only unused PIN requests count against the limit.
            lock (pin_requests_)
            {
                pin_requests_.Remove(phone);
            }
            return Results.Json(Tokens.Issue(claims, TimeSpan.FromMinutes(data_.token_minutes)));
        }

        static async Task<IResult> CrashReport(HttpRequest request, ClaimsPrincipal user)
        {
            string report = await new StreamReader(request.Body).ReadToEndAsync();
            string file = Path.Combine(data_dir_, "crash-reports.txt");
            lock (data_)
            {
                File.AppendAllText(file, $"--- {DateTime.UtcNow:u} user {user.FindFirst("sub").Value}\n{report}\n");
            }
            Console.WriteLine($"crash report from user {user.FindFirst("sub").Value} ({report.Length} characters) kept in {file}");
            return Results.Ok();
        }

        static uint BranchId(ClaimsPrincipal user)
        {
            return uint.Parse(user.FindFirst("branch_id").Value);
        }

        static bool IsSupport(ClaimsPrincipal user)
        {
            return user.FindFirst("support")?.Value == "true";
        }

        static IEnumerable<object> Mowers(uint branch)
        {
            return data_.mowers.Where(m => m.BranchId == branch).Select(m => new
            {
                m.MachineSerialNumber, m.BranchId, m.Latitude, m.Longitude, CurrentVersion = DataServer.InstalledVersion((uint)m.MachineSerialNumber) ?? m.CurrentVersion,
                m.VehicleInfo, m.LastOnlineTime, m.TimePositionUpdated
            });
        }

        /// <summary>
        /// The plans of the user's own branch; a support user, who may act for any branch, sees all.
        /// </summary>
        static bool CanSee(ClaimsPrincipal user, Plan plan)
        {
            return IsSupport(user) || plan.CompanyId == BranchId(user);
        }

        static IResult Plans(ClaimsPrincipal user, bool archived)
        {
            lock (data_)
            {
                return Results.Json(data_.plans.Where(p => CanSee(user, p) && (p.DeletionTime != default) == archived).ToList());
            }
        }

        static IResult Change(int id, ClaimsPrincipal user, Func<Plan, bool> change)
        {
            lock (data_)
            {
                Plan plan = data_.plans.Find(p => p.Id == id && CanSee(user, p));
                if (plan == null)
                {
                    return Results.NotFound();
                }
                if (!change(plan))
                {
                    return Results.BadRequest();
                }
                plan.ModificationTime = DateTime.UtcNow;
                File.WriteAllText(plans_file_, JsonSerializer.Serialize(data_.plans, options_));
                Console.WriteLine($"plan {id} ({plan.PlanName}) changed");
            }
            return Results.Ok();
        }

        static async Task<byte[]> ReadBody(HttpRequest request)
        {
            var body = new MemoryStream();
            await request.Body.CopyToAsync(body);
            return body.ToArray();
        }

        static bool IsJsonObject(string text)
        {
            try
            {
                return JsonDocument.Parse(text ?? "").RootElement.ValueKind == JsonValueKind.Object;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        /// <summary>
        /// Keepouts are records of a UInt32 point count and that many latitude/longitude pairs;
        /// each needs 3 points and the records must fill the bytes exactly.
        /// </summary>
        static bool SetKeepouts(Plan plan, byte[] keepouts)
        {
            var reader = new BinaryReader(new MemoryStream(keepouts));
            while (reader.BaseStream.Position < keepouts.Length)
            {
                if (keepouts.Length - reader.BaseStream.Position < 4)
                {
                    return false;
                }
                long count = reader.ReadUInt32();
                if (count < 3 || keepouts.Length - reader.BaseStream.Position < count * 16)
                {
                    return false;
                }
                reader.BaseStream.Position += count * 16;
            }
            plan.OriginalMowPlan.ExclusionPoints = keepouts.Length == 0 ? null : keepouts;
            return true;
        }

        /// <summary>
        /// An outline saved anew (a perimeter recorded with a mower) makes a newly recorded plan: the
        /// data server tells the users of the plan's branch (NewMowerPlan, the app's "plan N" notification).
        /// </summary>
        static bool NewPlan(Plan plan)
        {
            DataServer.Broadcast(plan.CompanyId, DataServer.Frame(M.NewMowerPlan, 0, w => w.Write(plan.Id)));
            return true;
        }

        /// <summary>
        /// The outline is back-to-back latitude/longitude pairs, at least 3; the plan's centre
        /// follows it.
        /// </summary>
        static bool SetOutline(Plan plan, byte[] outline)
        {
            if (outline.Length % 16 != 0 || outline.Length < 3 * 16)
            {
                return false;
            }
            var reader = new BinaryReader(new MemoryStream(outline));
            double lat = 0, lon = 0;
            for (int i = 0; i < outline.Length / 16; i++)
            {
                lat += reader.ReadDouble();
                lon += reader.ReadDouble();
            }
            plan.CenterLat = lat / (outline.Length / 16);
            plan.CenterLon = lon / (outline.Length / 16);
            plan.OriginalMowPlan.Points = outline;
            return true;
        }
    }
}
