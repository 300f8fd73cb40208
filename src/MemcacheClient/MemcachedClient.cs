using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;

namespace bravebex.MemcacheClient
{
    /// <summary>
    /// Named clients of a memcached server, speaking its text protocol over one TCP connection a
    /// call; values are stored serialized with BinaryFormatter.
    /// </summary>
    public class MemcachedClient
    {
        private static Dictionary<string, MemcachedClient> instances = new Dictionary<string, MemcachedClient>();

        /// <summary>
        /// Creates the instance name for server, given as "host:port".
        /// </summary>
        public static void Setup(string name, string server)
        {
            lock (instances)
            {
                instances[name] = new MemcachedClient(server);
            }
        }

        public static bool Exists(string name)
        {
            lock (instances)
            {
                return instances.ContainsKey(name);
            }
        }

        public static MemcachedClient GetInstance(string name)
        {
            lock (instances)
            {
                return instances[name];
            }
        }

        private string host;
        private int port;

        private MemcachedClient(string server)
        {
            string[] hp = server.Split(':');
            host = hp[0];
            port = int.Parse(hp[1]);
        }

        /// <summary>
        /// Returns the stored object, or null when the key is not there.
        /// </summary>
        public object Get(string key)
        {
            using (TcpClient tc = new TcpClient(host, port))
            {
                NetworkStream ns = tc.GetStream();
                byte[] cmd = Encoding.UTF8.GetBytes("get " + key + "\r\n");
                ns.Write(cmd, 0, cmd.Length);

                // "VALUE <key> <flags> <bytes>", then the data, or "END" when there is none.
                string[] head = readLine(ns).Split(' ');
                if (head[0] != "VALUE")
                    return null;
                byte[] data = new byte[int.Parse(head[3])];
                int n = 0;
                while (n < data.Length)
                {
                    int r = ns.Read(data, n, data.Length - n);
                    if (r <= 0)
                        throw new IOException("memcached closed the connection");
                    n += r;
                }
                return new BinaryFormatter().Deserialize(new MemoryStream(data));
            }
        }

        /// <summary>
        /// Stores value for the whole seconds of expiry; true when the server answers STORED.
        /// </summary>
        public bool Set(string key, object value, TimeSpan expiry)
        {
            MemoryStream ms = new MemoryStream();
            new BinaryFormatter().Serialize(ms, value);
            byte[] head = Encoding.UTF8.GetBytes("set " + key + " 0 " + (long)expiry.TotalSeconds + " " + ms.Length + "\r\n");
            ms.Write(Encoding.UTF8.GetBytes("\r\n"), 0, 2);
            byte[] data = ms.ToArray();

            using (TcpClient tc = new TcpClient(host, port))
            {
                NetworkStream ns = tc.GetStream();
                ns.Write(head, 0, head.Length);
                ns.Write(data, 0, data.Length);
                return readLine(ns) == "STORED";
            }
        }

        private static string readLine(Stream s)
        {
            MemoryStream line = new MemoryStream();
            int b;
            while ((b = s.ReadByte()) >= 0 && b != '\n')
            {
                if (b != '\r')
                    line.WriteByte((byte)b);
            }
            return Encoding.UTF8.GetString(line.ToArray());
        }
    }
}
