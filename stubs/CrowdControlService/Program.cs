// Stand-in for the Crowd Control app: the server on 127.0.0.1:51337 that the plug-in connects
// to. Each line typed, CODE [DURATION_MS], goes out as a start request with a new id; every
// message from the plug-in is printed, one a line; a keep-alive goes out every 5 s.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;

TcpListener listener = new TcpListener(IPAddress.Loopback, 51337);
listener.Start();
Console.WriteLine("Listening on 127.0.0.1:51337");

Socket plugin = null;
object sendLock = new object();
uint nextId = (uint)Random.Shared.Next(1, 100000);

new Thread(() =>
{
    while (true)
    {
        Socket socket = listener.AcceptSocket();
        plugin = socket;
        Console.WriteLine("Plug-in connected");
        new Thread(() => Read(socket)) { IsBackground = true }.Start();
    }
}) { IsBackground = true }.Start();

new Thread(() =>
{
    while (true)
    {
        Thread.Sleep(5000);
        Send(new Dictionary<string, object> { { "id", 0 }, { "type", 255 } });
    }
}) { IsBackground = true }.Start();

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (parts.Length == 0)
    {
        continue;
    }
    Dictionary<string, object> request = new Dictionary<string, object>
    {
        { "id", nextId++ }, { "code", parts[0] }, { "viewer", "viewer" }, { "type", 1 }
    };
    if (parts.Length > 1)
    {
        request["duration"] = int.Parse(parts[1]);
    }
    if (!Send(request))
    {
        Console.WriteLine("No plug-in connected");
    }
}

bool Send(Dictionary<string, object> message)
{
    byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message) + '\0');
    lock (sendLock)
    {
        try
        {
            plugin?.Send(bytes);
            return plugin != null;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}

void Read(Socket socket)
{
    List<byte> message = new List<byte>();
    byte[] buffer = new byte[4096];
    try
    {
        int count;
        while ((count = socket.Receive(buffer)) > 0)
        {
            for (int i = 0; i < count; i++)
            {
                if (buffer[i] != 0)
                {
                    message.Add(buffer[i]);
                    continue;
                }
                Console.WriteLine(Encoding.UTF8.GetString(message.ToArray()));
                message.Clear();
            }
        }
    }
    catch (SocketException)
    {
    }
    Console.WriteLine("Plug-in disconnected");
}
