/*
 * Tests AsyncSocketServer and AsyncSocketClient over the loopback interface. Each test instance
 * starts a server on a free port, and the server's events are recorded into locked lists that
 * tests poll with Wait.until. The tests check message order and framing, idle-client eviction,
 * closing, and IPv6 connection. Every test ends with deinit so the server's port and clients are
 * released.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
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
            // Binding port 0 lets the OS pick a free port. The listener is stopped at once so the
            // server can bind that port.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            server.Port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();

            // Handlers are attached before init so no early event is missed.
            server.OnAccept += c => add(serverEvents, "accept");
            server.OnSended += (id, s) => add(serverEvents, "sended " + s);
            server.OnClosed += (id, s) => add(serverEvents, "closed");
            server.OnReaded += (c, s) => add(serverGot, s);
            server.init();
        }

        static void add(List<string> list, string s)
        {
            // Events arrive on socket threads while tests read the lists, so each add is locked.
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
            // This handler runs alongside the constructor's handler, so serverGot still records
            // each message while the client gets the echo.
            server.OnReaded += (c, s) => c.Send("echo " + s);
            AsyncSocketClient client = connect(new List<string>());
            client.Send("a b");
            client.Send("c");

            Assert.True(Wait.until(() => clientGot.Count == 2));
            // "a b" arrives whole, so a space does not split a message. The order of sends is
            // kept.
            Assert.Equal(new[] { "a b", "c" }, serverGot);
            Assert.Equal(new[] { "echo a b", "echo c" }, clientGot);
            Assert.Contains("accept", serverEvents);
            Assert.Contains("sended echo a b", serverEvents);
            // count() reports the one connected client.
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
            // ccl holds the server-side client objects, so this waits until both connections are
            // accepted.
            Assert.True(Wait.until(() => server.connectClientList.ccl.Count == 2));

            ((AsyncSocketClient)server.connectClientList.ccl[0]).lastActiveTime -= 61;
            // After one client's lastActiveTime is set back 61, count() must drop it and count 1.
            // Closing it must reach that client's OnClosed.
            Assert.Equal(1, server.connectClientList.count());
            Assert.True(Wait.until(() => closed.Count == 1));

            server.deinit();
            // deinit closes the remaining connection too, bringing the closed events to 2.
            Assert.True(Wait.until(() => closed.Count == 2));
        }

        [Fact]
        public void client_queues_sends_in_flight_and_long_text_arrives_whole()
        {
            AsyncSocketClient client = connect(new List<string>());
            // A surrogate pair at characters 511 and 512, where the text is cut into pieces.
            string text = new string('x', 511) + "\U0001F600" + new string('y', 88);
            client.Send("first");
            client.Send(text);
            // The three sends are issued while earlier ones are still in flight, so the client
            // must queue them in order.
            client.Send("last");

            Assert.True(Wait.until(() => serverGot.Contains("last")));
            Assert.Equal(new[] { "first", text, "last" }, serverGot);
            client.close();
            server.deinit();
        }

        [Fact]
        public void server_keeps_a_message_whose_delimiter_or_character_is_split_across_reads()
        {
            // The 12 bytes are written in three 4-byte pieces. The first is "abc\r" and the second
            // is "\n", "de" and the first byte of é. The third is é's second byte, "f" and "\r\n".
            byte[] data = Encoding.UTF8.GetBytes("abc\r\nde\u00e9f\r\n");
            using (TcpClient peer = new TcpClient("127.0.0.1", server.Port))
            {
                peer.GetStream().Write(data, 0, 4);
                // "abc" must be reported from the first piece alone, before its "\n" arrives.
                Assert.True(Wait.until(() => serverGot.Count == 1));
                peer.GetStream().Write(data, 4, 4);
                // The pause makes the half character likely to be read on its own before the rest
                // of it arrives.
                Thread.Sleep(200);
                peer.GetStream().Write(data, 8, 4);
                Assert.True(Wait.until(() => serverGot.Count == 2));
            }
            // The stray "\n" yields no empty message, and é is rebuilt from its two split bytes.
            Assert.Equal(new[] { "abc", "de\u00e9f" }, serverGot);
            server.deinit();
        }

        [Fact]
        public void client_opens_a_connection_to_an_IPv6_address()
        {
            TcpListener peer = new TcpListener(IPAddress.IPv6Loopback, 0);
            peer.Start();
            AsyncSocketClient client = new AsyncSocketClient();
            client.Address = "::1";
            client.Port = ((IPEndPoint)peer.LocalEndpoint).Port;
            client.open();
            // Opening to "::1" must succeed against the IPv6 loopback listener and leave the
            // client Active.
            Assert.True(client.Active);
            client.close();
            peer.Stop();
            server.deinit();
        }
    }
}
