using System;

namespace FenroMex
{
    /// <summary>
    /// The app's version and where its servers are. Each address, port and the data server's
    /// certificate thumbprint is a setting: the environment variable named beside it replaces the
    /// default, so that a run points the app at other servers.
    /// </summary>
    public static class Constants
    {
        public const double Version = 1.0;
        public const uint ProtocolVersion = 1;
        public const string LoginSecretKey = "fm-app-login";

        public static readonly string BackendAddress = Setting("FENROMEX_BACKEND", "https://backend.example/");
        public static readonly string TestBackendAddress = Setting("FENROMEX_TEST_BACKEND", "https://test-backend.example/");
        public static readonly string DataServerAddress = Setting("FENROMEX_DATA_SERVER", "data-server.example");
        public static readonly int DataServerPort = int.Parse(Setting("FENROMEX_DATA_SERVER_PORT", "5000"));
        public static readonly int TestDataServerPort = int.Parse(Setting("FENROMEX_TEST_DATA_SERVER_PORT", "5001"));
        public static readonly string DataServerThumbprint = Setting("FENROMEX_DATA_SERVER_THUMBPRINT", "");

        static string Setting(string name, string default_value)
        {
            return Environment.GetEnvironmentVariable(name) ?? default_value;
        }
    }
}
