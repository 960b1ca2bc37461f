// Stand-in for the app's servers on this machine: the backend, the NTRIP caster and the data server,
// each on a 127.0.0.1 port. Argument: the data file (default data.json beside the program).
using Servers;

string data_file = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "data.json");
int backend_port = Port("FENROMEX_BACKEND_PORT", 5080);
int data_server_port = Port("FENROMEX_DATA_SERVER_PORT", 5000);
int test_data_server_port = Port("FENROMEX_TEST_DATA_SERVER_PORT", 5001);
int caster_port = Port("FENROMEX_CASTER_PORT", 2101);

WebApplication backend = Backend.Start(data_file, backend_port);
Console.WriteLine($"backend listening on http://127.0.0.1:{backend_port}/");
Caster.Start(Path.Combine(AppContext.BaseDirectory, "casters.txt"), caster_port);
Console.WriteLine($"NTRIP caster listening on 127.0.0.1:{caster_port}");
DataServer.Start(data_file, data_server_port, test_data_server_port);
backend.WaitForShutdown();

static int Port(string name, int default_port)
{
    string value = Environment.GetEnvironmentVariable(name);
    return string.IsNullOrEmpty(value) ? default_port : int.Parse(value);
}
