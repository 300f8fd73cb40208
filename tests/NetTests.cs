using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using bravebex.net;
using Xunit;

namespace bravebex.tests
{
    public class NetTests
    {
        List<string> serverGot = new List<string>(), clientGot = new List<string>();
        List<string> serverEvents = new List<string>();
        AsyncSocketServer server = new AsyncSocketServer();

        public NetTests()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            server.Port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();

            server.OnAccept += c => add(serverEvents, "accept");
            server.OnSended += (id, s) => add(serverEvents, "sended " + s);
            server.OnClosed += (id, s) => add(serverEvents, "closed");
            server.OnReaded += (c, s) => add(serverGot, s);
            server.init();
        }

        static void add(List<string> list, string s)
        {
            lock (list) list.Add(s);
        }

        AsyncSocketClient connect(List<string> closed)
        {
            AsyncSocketClient client = new AsyncSocketClient();
            client.Address = "127.0.0.1";
            client.Port = server.Port;
            client.OnReaded += (c, s) => add(clientGot, s);
            client.OnClosed += (id, s) => add(closed, s);
            client.open();
            return client;
        }

        [Fact]
        public void server_accepts_reads_replies_and_sees_the_client_close()
        {
            server.OnReaded += (c, s) => c.Send("echo " + s);
            AsyncSocketClient client = connect(new List<string>());
            client.Send("a b");
            client.Send("c");

            Assert.True(Wait.until(() => clientGot.Count == 2));
            Assert.Equal(new[] { "a b", "c" }, serverGot);
            Assert.Equal(new[] { "echo a b", "echo c" }, clientGot);
            Assert.Contains("accept", serverEvents);
            Assert.Contains("sended echo a b", serverEvents);
            Assert.Equal(1, server.connectClientList.count());

            client.close();
            Assert.True(Wait.until(() => serverEvents.Contains("closed")));
            Assert.Equal(0, server.connectClientList.count());
            server.deinit();
        }

        [Fact]
        public void count_drops_idle_clients_and_deinit_closes_all()
        {
            List<string> closed = new List<string>();
            connect(closed);
            connect(closed);
            Assert.True(Wait.until(() => server.connectClientList.ccl.Count == 2));

            ((AsyncSocketClient)server.connectClientList.ccl[0]).lastActiveTime -= 61;
            Assert.Equal(1, server.connectClientList.count());
            Assert.True(Wait.until(() => closed.Count == 1));

            server.deinit();
            Assert.True(Wait.until(() => closed.Count == 2));
        }

        [Fact]
        public void client_queues_sends_in_flight_and_sends_long_text_in_pieces()
        {
            AsyncSocketClient client = connect(new List<string>());
            string text = new string('x', 600);
            client.Send("first");
            client.Send(text);
            client.Send("last");

            Assert.True(Wait.until(() => string.Concat(serverGot.ToArray()).Length == 609));
            Assert.Equal("first" + text + "last", string.Concat(serverGot.ToArray()));
            Assert.All(serverGot, s => Assert.True(s.Length <= 512));
            client.close();
            server.deinit();
        }
    }
}
