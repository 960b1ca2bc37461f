using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

// The app's link binds one fixed UDP port, so only one copy of the app runs at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenroMex.Tests
{
    /// <summary>
    /// The stand-in servers as the start command starts them, on ports of the tests' own: a shared
    /// set for the whole test run, or a fresh set for one test whose mowers keep what it does to them.
    /// </summary>
    public sealed class Servers : IDisposable
    {
        public static readonly Servers Shared = new Servers(25000);

        public readonly int BackendPort, DataServerPort;
        readonly int base_;
        readonly string data_dir_ = Phone.NewDataDir();
        Process process_;

        /// <summary>Fresh servers, on the ports that follow 27000.</summary>
        public Servers() : this(27000)
        {
        }

        Servers(int base_port)
        {
            base_ = base_port;
            BackendPort = base_port + 80;
            DataServerPort = base_port;
            Start();
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Kill();
        }

        public Process Program(string program, string data_dir)
        {
            var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, program)) { RedirectStandardInput = true, RedirectStandardOutput = true };
            string backend = $"http://127.0.0.1:{BackendPort}/";
            foreach (var (name, value) in new[] { ("FENROMEX_DATA_DIR", data_dir), ("HOME", data_dir),
                ("FENROMEX_BACKEND_PORT", BackendPort.ToString()), ("FENROMEX_DATA_SERVER_PORT", DataServerPort.ToString()),
                ("FENROMEX_TEST_DATA_SERVER_PORT", (base_ + 1).ToString()), ("FENROMEX_CASTER_PORT", (base_ + 2).ToString()),
                ("FENROMEX_BACKEND", backend), ("FENROMEX_TEST_BACKEND", backend), ("FENROMEX_DATA_SERVER", "127.0.0.1"),
                ("FENROMEX_DATA_SERVER_THUMBPRINT", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data-server.thumbprint")).Trim()) })
            {
                info.Environment[name] = value;
            }
            return Process.Start(info);
        }

        /// <summary>Starts the servers again on the same data; ready once the data server, the last to start, says so.</summary>
        public void Start()
        {
            process_ = Program("Servers", data_dir_);
            while (process_.StandardOutput.ReadLine()?.StartsWith("data server on") == false)
            {
            }
            Process process = process_;
            new Thread(() => process.StandardOutput.ReadToEnd()) { IsBackground = true }.Start();
        }

        public void Kill()
        {
            if (!process_.HasExited)
            {
                process_.Kill();
                process_.WaitForExit();
            }
        }

        public void Dispose() => Kill();

        /// <summary>
        /// Runs the app with one command a line (commands separated by "; ") and gives back what
        /// it showed; on_line sees each line as it comes. A run that quits or crashes ends it.
        /// </summary>
        public string Run(string script, string data_dir = null, Action<string> on_line = null)
        {
            using Process app = Program("FenroMexHost", data_dir ?? Phone.NewDataDir());
            app.StandardInput.Write(script.Replace("; ", "\n") + "\nquit\n");
            app.StandardInput.Close();
            var output = new StringBuilder();
            for (string line; (line = app.StandardOutput.ReadLine()) != null; output.Append(line + "\n"))
            {
                on_line?.Invoke(line);
            }
            Assert.True(app.WaitForExit(120000), "the app did not end");
            return output.ToString();
        }
    }

    public static class Phone
    {
        public static string NewDataDir() => Directory.CreateTempSubdirectory("fenromex-").FullName;

        /// <summary>Runs app code in this process on the preferences and login kept in data_dir.</summary>
        public static T InDataDir<T>(string data_dir, Func<T> run)
        {
            Environment.SetEnvironmentVariable("FENROMEX_DATA_DIR", data_dir);
            try
            {
                return run();
            }
            finally
            {
                Environment.SetEnvironmentVariable("FENROMEX_DATA_DIR", null);
            }
        }

        /// <summary>Runs the app against the shared servers.</summary>
        public static string Run(string script, string data_dir = null) => Servers.Shared.Run(script, data_dir);

        /// <summary>Signs Alice (operator, branch North) in, as the login page asks.</summary>
        public const string LogInAlice = "type PhoneNumber 5550100001; tap ButtonSendCode; wait 1; type PinNumber 4821; tap ButtonSignIn; wait 2";
    }
}
