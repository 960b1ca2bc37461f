using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// The app's link binds one fixed UDP port, so only one copy of the app runs at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenroMex.Tests
{
    /// <summary>
    /// Runs the app as the start command does: the stand-in servers once for the test run, on ports
    /// of their own, and for each script the app under the phone stand-in as its own process.
    /// </summary>
    public static class Phone
    {
        public const int BackendPort = 25080, DataServerPort = 25000, TestDataServerPort = 25001, CasterPort = 22101;

        static readonly Lazy<Process> servers_ = new Lazy<Process>(StartServers);

        public static string NewDataDir() => Directory.CreateTempSubdirectory("fenromex-").FullName;

        static Process Start(string program, string data_dir)
        {
            var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, program))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            var env = new Dictionary<string, string>
            {
                ["FENROMEX_DATA_DIR"] = data_dir,
                ["HOME"] = data_dir,
                ["FENROMEX_BACKEND_PORT"] = BackendPort.ToString(),
                ["FENROMEX_DATA_SERVER_PORT"] = DataServerPort.ToString(),
                ["FENROMEX_TEST_DATA_SERVER_PORT"] = TestDataServerPort.ToString(),
                ["FENROMEX_CASTER_PORT"] = CasterPort.ToString(),
                ["FENROMEX_BACKEND"] = $"http://127.0.0.1:{BackendPort}/",
                ["FENROMEX_TEST_BACKEND"] = $"http://127.0.0.1:{BackendPort}/",
                ["FENROMEX_DATA_SERVER"] = "127.0.0.1",
                ["FENROMEX_DATA_SERVER_THUMBPRINT"] = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data-server.thumbprint")).Trim(),
            };
            foreach (var pair in env)
            {
                info.Environment[pair.Key] = pair.Value;
            }
            return Process.Start(info);
        }

        static Process StartServers()
        {
            Process servers = Start("Servers", NewDataDir());
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => servers.Kill();
            // Ready once the data server, the last to start, has said so.
            string line;
            while ((line = servers.StandardOutput.ReadLine()) != null && !line.StartsWith("data server on"))
            {
            }
            new Thread(() => servers.StandardOutput.ReadToEnd()) { IsBackground = true }.Start();
            return servers;
        }

        /// <summary>
        /// Runs the app with one command a line and gives back what it showed. A run that
        /// quits or crashes ends the process.
        /// </summary>
        public static string Run(string script, string data_dir = null)
        {
            _ = servers_.Value;
            using Process app = Start("FenroMexHost", data_dir ?? NewDataDir());
            app.StandardInput.Write(script.Replace("; ", "\n") + "\nquit\n");
            app.StandardInput.Close();
            string output = app.StandardOutput.ReadToEnd() + app.StandardError.ReadToEnd();
            Assert.True(app.WaitForExit(120000), "the app did not end");
            return output;
        }

        /// <summary>Signs Alice (operator, branch North) in, as the login page asks.</summary>
        public const string LogInAlice = "type PhoneNumber 5550100001; tap ButtonSendCode; wait 1; type PinNumber 4821; tap ButtonSignIn; wait 2";
    }
}
