// Stand-in for an NTRIP caster: answers "GET /" on a loopback port with the source table in casters.txt.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Servers
{
    public static class Caster
    {
        public static void Start(string table_file, int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(_ => Serve(client, table_file));
                }
            }) { IsBackground = true }.Start();
        }

        static void Serve(TcpClient client, string table_file)
        {
            using (client)
            {
                try
                {
                    client.ReceiveTimeout = 5000;
                    NetworkStream stream = client.GetStream();
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    string request = reader.ReadLine() ?? "";
                    // The rest of the header is read so that closing the socket sends no reset.
                    while (!string.IsNullOrEmpty(reader.ReadLine()))
                    {
                    }

                    // Only the source table is served: a mountpoint request gets 404 here, whereas
                    // an NTRIP caster answers it with a stream of correction data.
                    string reply = "HTTP/1.1 404 Not Found\r\nConnection: close\r\n\r\n";
                    if (request.StartsWith("GET / "))
                    {
                        string table = string.Concat(File.ReadAllLines(table_file).Where(l => l.Trim().Length > 0).Select(l => l.Trim() + "\r\n")) + "ENDSOURCETABLE\r\n";
                        reply = "SOURCETABLE 200 OK\r\nServer: NTRIP stand-in caster\r\nContent-Type: text/plain\r\nContent-Length: "
                            + Encoding.ASCII.GetByteCount(table) + "\r\nConnection: close\r\n\r\n" + table;
                    }
                    Console.WriteLine($"caster: {request} -> {reply.Substring(0, reply.IndexOf('\r'))}");
                    stream.Write(Encoding.ASCII.GetBytes(reply));
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
