using System;
using System.Threading;
using bravebex.net;

/// <summary>
/// Starts an AsyncSocketServer on the port given first, connects an AsyncSocketClient to it,
/// sends each further argument as a message and prints what the server echoes back.
/// </summary>
class Program
{
    static void Main(string[] args)
    {
        AsyncSocketServer server = new AsyncSocketServer();
        server.Port = int.Parse(args[0]);
        server.OnReaded += (c, s) => c.Send(s);
        server.init();

        CountdownEvent left = new CountdownEvent(args.Length - 1);
        AsyncSocketClient client = new AsyncSocketClient();
        client.Address = "127.0.0.1";
        client.Port = server.Port;
        client.OnReaded += (c, s) => { Console.WriteLine("echo: " + s); left.Signal(); };
        client.open();
        for (int i = 1; i < args.Length; i++)
            client.Send(args[i]);

        left.Wait(10000);
        client.close();
        server.deinit();
    }
}
