// Stand-in for the desktop app that sends effect requests to the 001_TallaVex plug-in.
// Listens on 127.0.0.1 (port: first argument, default 51337), waits for the plug-in to connect,
// then sends one request per line of standard input ("code [duration_ms]") as one JSON line and
// prints each response line as it comes. At the end of input it waits for the outstanding
// responses (up to 15 s) and closes the connection.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;

int port = args.Length > 0 ? int.Parse(args[0]) : 51337;
TcpListener listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"Control server listening on 127.0.0.1:{port}, waiting for the plug-in...");
using TcpClient client = listener.AcceptTcpClient();
listener.Stop();
Console.WriteLine("Plug-in connected.");

NetworkStream stream = client.GetStream();
StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
int pending = 0;
Thread reader = new Thread(() =>
{
    StreamReader r = new StreamReader(stream, Encoding.UTF8);
    string line;
    try
    {
        while ((line = r.ReadLine()) != null)
        {
            Console.WriteLine("< " + line);
            Interlocked.Decrement(ref pending);
        }
    }
    catch (IOException) { }
    Console.WriteLine("Plug-in disconnected.");
}) { IsBackground = true };
reader.Start();

int id = 0;
string input;
while ((input = Console.ReadLine()) != null)
{
    string[] parts = input.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (parts.Length == 0)
    {
        continue;
    }
    int duration = parts.Length > 1 ? int.Parse(parts[1]) : 0;
    string json = JsonSerializer.Serialize(new { id = ++id, code = parts[0], duration });
    Interlocked.Increment(ref pending);
    Console.WriteLine("> " + json);
    try
    {
        writer.WriteLine(json);
    }
    catch (IOException)
    {
        Console.WriteLine("Plug-in disconnected.");
        return;
    }
}

for (int i = 0; i < 150 && Volatile.Read(ref pending) > 0 && reader.IsAlive; i++)
{
    Thread.Sleep(100);
}
