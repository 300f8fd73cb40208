/*
 * Provides a line-oriented TCP server and client over asynchronous sockets, where messages are
 * UTF-8 text separated by a configurable delimiter. AsyncSocketServer listens on a port, wraps
 * each accepted socket in an AsyncSocketClient, gives it the server's delimiter and event
 * handlers, adds it to connectClientList and starts its receive loop. Each AsyncSocketClient keeps
 * one receive pending at a time, splits decoded text on the delimiter and raises OnReaded per
 * message; sends go out one at a time, with later data queued until the previous send completes.
 * Failures in the send and receive callbacks close the connection and raise OnClosed with a coded
 * reason instead of throwing.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Text.RegularExpressions;
using bravebex.com;
using bravebex.file;

namespace bravebex.net
{
    public class AsyncSocketBase
    {
        /// <summary>
        /// Raised once per complete received message with the client it arrived on; the delimiter
        /// is not included.
        /// </summary>
        public delegate void StringDataAcceptHandler(AsyncSocketClient 客户端, string str);
        /// <summary>
        /// Used for close, error and send notifications: the connection's mID plus a text message.
        /// </summary>
        public delegate void AsySocketEventHandler(string mID, string EventMessage);

        /// <summary>
        /// Delimiter as a string of two-digit decimal character codes: "1310" is carriage return
        /// then line feed, "00" a single NUL; each pair becomes one char.
        /// </summary>
        public string EndChars
        {
            set
            {
                int len = value.Length;
                Regex regex = new Regex(@"^\d*$");
                // Odd-length or non-digit text clears the delimiter, making endStr empty; an empty
                // value keeps the current delimiter.
                if (len % 2 != 0 || regex.IsMatch(value) == false)
                {
                    endChars = new char[0]; 
                }
                else if (len > 1)
                {
                    int arrLen = len / 2;
                    endChars = new char[arrLen];
                    for (int i = 0; i < arrLen; i++)
                    {
                        // Each pair parses as a decimal byte, so codes range from 00 to 99.
                        byte cc = Byte.Parse(value.Substring(i * 2, 2));
                        endChars[i] = (char)cc;
                    }
                }
                // endStr is what sending appends and receiving splits on; it is rebuilt from
                // endChars on every set, including an empty value.
                endStr = new string(endChars);
            }
            get
            {
                string rt = "";
                for (int i = 0; i < endChars.Length; i++)
                {
                    // Codes below 10 are zero-padded so the result reads back through the setter:
                    // {13, 10} gives "1310" and {9} gives "09".
                    byte cc = (byte)endChars[i];
                    if (cc < 10)
                    {
                        rt += "0" + cc.ToString();
                    }else
                       rt += cc.ToString();
                }
                return rt;
            }
        }             

        public AsyncSocketBase()
        {
            // Each instance starts with a unique id; the server replaces it with "address,port"
            // for accepted clients.
            mID = Guid.NewGuid().ToString();
        }

        public string mID = "";

        /// <summary>
        /// The connected or listening socket; null means inactive, and close and deinit reset it to
        /// null.
        /// </summary>
        protected Socket mSocket;
        protected StringDataAcceptHandler onReaded;

        protected AsySocketEventHandler onClosed;
        protected AsySocketEventHandler onError;
        protected AsySocketEventHandler onSended;

        /// <summary>
        /// Kept alongside endStr so EndChars can report the codes; both describe the same
        /// delimiter.
        /// </summary>
        protected char[] endChars = "\r\n".ToCharArray();
        /// <summary>
        /// Default delimiter used until EndChars is set; EndChars then reads "1310".
        /// </summary>
        protected string endStr = "\r\n";
    }

    public class AsyncSocketServer : AsyncSocketBase
    {
        /// <summary>
        /// Every accepted client is added here; removal happens only in ConnectClientList.count,
        /// for closed or idle clients.
        /// </summary>
        public ConnectClientList connectClientList = new ConnectClientList();

        public delegate void AcceptEventHandler(AsyncSocketClient AcceptedSocket);

        /// <summary>
        /// Listening port, 373 until changed; a change takes effect at the next init.
        /// </summary>
        private int port = 373;

        public int Port
        {
            get { return port; }
            set
            {
                if (value < 1 || value > 65535)
                    throw new Exception("端口设置错误");
                port = value;
            }
        }

        /// <summary>
        /// True from a successful init until deinit.
        /// </summary>
        public bool Active
        {
            get
            {
                return mSocket != null;
            }
        }

        private int backlog = 300;
        public int BackLog
        {
            get
            {
                return backlog;
            }
            set
            {
                // Changes are ignored while listening, since Listen has already used the value.
                if (Active == false)
                    backlog = value;
            }
        }

        private AcceptEventHandler onAccept;


        public void init()
        {
            // Calling init while already listening does nothing.
            if (mSocket == null)
            {
                try
                {
                    mSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    // Binds to every local IPv4 address on the configured port.
                    IPEndPoint ipep = new IPEndPoint(IPAddress.Any, port);
                    mSocket.Bind(ipep);
                    mSocket.Listen(backlog);
                    mSocket.NoDelay = true;
                    // Only one accept is pending at a time; AcceptCallBack starts the next.
                    mSocket.BeginAccept(new AsyncCallback(AcceptCallBack), null);
                }
                catch (Exception ex)
                {
                    try
                    {
                        mSocket.Close();
                    }catch{}
                    // The socket is reset to null before rethrowing, so Active is false and init
                    // can be retried.
                    mSocket = null;
                    throw ex;
                }
            }
        }

        public void deinit()
        {
            if (mSocket != null)
            {
                // Connected clients are closed before the listener; closing the listener completes
                // the pending accept with an error in AcceptCallBack.
                connectClientList.closeall();
                mSocket.Close();
                mSocket = null;
            }
        }

        private void AcceptCallBack(IAsyncResult ar)
        {
            AsyncSocketClient client = new AsyncSocketClient();
            // The delimiter is copied through its code string, so the client splits and terminates
            // messages as the server is configured.
            client.EndChars = EndChars;
            try
            {
                client.socket = mSocket.EndAccept(ar);
                client.socket.NoDelay = true;

                // The client is listed before its id and handlers are set.
                connectClientList.add(client);
                IPEndPoint rip = (IPEndPoint)client.socket.RemoteEndPoint;
                // The GUID id is replaced by the remote address and port joined by a comma, which
                // handlers then receive as mID.
                client.mID = rip.Address.ToString() + "," + rip.Port.ToString();
                // The server's current handlers are copied onto the client; handlers added to the
                // server later do not reach clients already accepted.
                if(onClosed != null)
                    client.OnClosed += onClosed;
                if(onReaded != null)
                    client.OnReaded += onReaded;
                if (onError != null)
                    client.OnError += onError;
                if (onSended != null)
                    client.OnSended += onSended;

                // OnAccept runs before receiving starts, so a handler can set tag or add handlers
                // before the first OnReaded.
                if(onAccept!=null)
                    onAccept( client);

                client.BeginAcceptData();
            }catch(Exception ex){
                if (onError != null)
                    onError("BeginAcceptData 155", ex.Message);
                try
                {
                    // The failed client may already be in connectClientList; close nulls its
                    // socket, so count later removes it.
                    client.close();
                }catch{}
            }

            try
            {
                // The next accept is started even after a failed client, so one bad connection
                // does not stop the server.
                mSocket.BeginAccept(new AsyncCallback(AcceptCallBack), null);
            }
            catch (Exception ex)
            {
                // If the next accept cannot start, for example after deinit closed the listener,
                // the server shuts down and logs the port.
                deinit();
                Log.write("socket服务退出164,端口=" + port.ToString() + "; 异常信息" + ex.Message);
            }
        }

        public event AcceptEventHandler OnAccept
        {
            add
            {
                onAccept += value;
            }
            remove
            {
                onAccept -= value;
            }
        }

        public event StringDataAcceptHandler OnReaded
        {
            add
            {
                onReaded += value;
            }
            remove
            {
                onReaded -= value;
            }
        }

        public event AsySocketEventHandler OnClosed
        {
            add
            {
                onClosed += value;
            }
            remove
            {
                onClosed -= value;
            }
        }

        public event AsySocketEventHandler OnError
        {
            add
            {
                onError += value;
            }
            remove
            {
                onError -= value;
            }
        }

        public event AsySocketEventHandler OnSended
        {
            add
            {
                onSended += value;
            }
            remove
            {
                onSended -= value;
            }
        }
    }



    public class AsyncSocketClient : AsyncSocketBase
    {
        /// <summary>
        /// Not read by this class; free for callers to attach their own state to a connection.
        /// </summary>
        public object tag;

        public Socket socket
        {
            get { return mSocket; }
            set { mSocket = value; }
        }

        /// <summary>
        /// 传输缓冲
        /// </summary>
        private StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Text of the send in flight, kept so SendCallBack can report it through OnSended.
        /// </summary>
        string sendmsg = "";
        /// <summary>
        /// True when no send is in flight; Send starts a send only then and otherwise queues into
        /// sb.
        /// </summary>
        public bool sendReady = true;


        /// <summary>
        /// open a connection
        /// </summary>
        public void open()
        {
            try
            {
                // The socket family follows the resolved address, so an IPv6 address also works.
                mSocket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                mSocket.NoDelay = true;
                // The connect is synchronous and throws on failure; receiving starts only once
                // connected.
                mSocket.Connect(address, port);
                BeginAcceptData();
            }
            catch (Exception ex)
            {
                try
                {
                    mSocket.Close();
                }catch{}
                mSocket = null;
                throw ex;
            }
        }

        /// <summary>
        /// close this connection
        /// </summary>
        public void close()
        {
            // A second call does nothing, and this overload never raises OnClosed; close(msg)
            // does.
            if (mSocket != null)
            {
                try
                {
                    mSocket.Close();
                }
                catch { }
                mSocket = null;
            }
        }

        public void close(string msg)
        {
            close();
            // OnClosed is raised on every call, even when the socket was already closed.
            if (onClosed != null)
                onClosed(mID, msg);
        }

        public void Send(string SendData)
        {
            // The lock is shared with SendCallBack and is re-entrant, so the Send("") that
            // SendCallBack makes while holding it does not block.
            lock (this)
            {
                // Sending on a closed connection is silently dropped.
                if (Active == false)
                    return;

                if (mSocket == null)
                    throw new Exception("连接不存在310");

                if (sendReady)
                {
                    // While idle, data over 512 characters is queued with its endStr and sent in
                    // chunks of up to 512 characters, never splitting a surrogate pair; only a
                    // chunk that ends with SendData gets endStr appended.
                    if (SendData.Length > 512)
                    {
                        sb.Append(SendData);
                        sb.Append(endStr);
                        SendData = "";
                    }

                    // Example: 600 characters with a two-character endStr queue 602; this send
                    // carries 512 and SendCallBack later sends the other 90.
                    if (sb.Length > 512)
                    {
                        // If character 511 is a high surrogate, 511 characters are taken so the
                        // pair stays together in sb.
                        int n = char.IsHighSurrogate(sb[511]) ? 511 : 512;
                        sendmsg = sb.ToString(0, n) + SendData;
                        sb.Remove(0, n);
                    }
                    else if (sb.Length > 0)
                    {
                        sendmsg = sb.ToString() + SendData;
                        sb.Length = 0;
                    }
                    else
                    {
                        sendmsg = SendData;
                    }

                    // Nothing queued and nothing given: no send is started and sendReady stays
                    // true.
                    if (sendmsg.Equals(""))
                        return;

                    // Send("abc") when idle with nothing queued sends "abc" plus endStr, while a
                    // chunk drawn only from sb is sent as is, its delimiters having been queued
                    // with the data.
                    Byte[] data = System.Text.Encoding.UTF8.GetBytes(SendData.Equals("") ? sendmsg : sendmsg + endStr);
                    // Cleared before BeginSend, so data passed to Send until SendCallBack runs is
                    // queued.
                    sendReady = false;

                    mSocket.BeginSend(data, 0, data.Length, SocketFlags.None, new AsyncCallback(SendCallBack), mSocket);
                    // Sending counts as activity for the idle check in ConnectClientList.count.
                    lastActiveTime = Fun.DateTimeToUTC(DateTime.Now);
                }
                else
                {
                    if (SendData.Equals(""))
                        return;
                    // While busy, queued text over 102,400 characters closes the connection and
                    // the new data is dropped; otherwise it is queued with its endStr.
                    if (sb.Length > 1024 * 100)
                    {
                        close("发送缓存超过1M 337，断开客户端链接");
                    }
                    else
                    {
                        sb.Append(SendData);
                        sb.Append(endStr);
                    }
                }
            }
        }

        private void SendCallBack(IAsyncResult ar)
        {
            try
            {
                if (mSocket == null)
                {
                    close("355 msnull");
                }
                else if (ar == null)
                {
                    close("359 arnull");
                }
                else
                {
                    mSocket.EndSend(ar);
                    // Captured before the lock because Send("") below replaces sendmsg with the
                    // next chunk.
                    string tsendmsg = sendmsg;
                    // Locked like Send, so a Send on another thread cannot queue data after the
                    // check below. sendReady must be true before Send("") below or the queued data
                    // would only be appended again.
                    lock (this)
                    {
                        sendReady = true;

                        if (sb.Length > 0)
                        {
                            Send("");
                        }
                    }
                    // OnSended reports the chunk just completed, after the next one has been
                    // started.
                    if(onSended != null)
                        onSended(mID, tsendmsg);
                }
            }
            catch (SocketException e)
            {
                // Any failure closes the connection with a coded reason passed to OnClosed;
                // sendReady stays false, but Send returns early once closed.
                close("367;" + e.Message);
            }
            catch (ObjectDisposedException)
            {
                close("369;");
            }
            catch (NullReferenceException e)
            {
                close("371;" + e.Message);
            }
            catch (Exception e)
            {
                close("373;" + e.Message);
            }
        }

        public void BeginAcceptData()
        {
            try
            {
                if (Active == false)
                    return;
                // A fresh StateObject per receive loop; ReceiveCallback reuses it so unfinished
                // text and decoder state carry from read to read.
                StateObject so = new StateObject();
                so.workSocket = mSocket;
                // Reads up to 1024 bytes; an error here closes the connection instead of throwing.
                mSocket.BeginReceive(so.buffer, 0, StateObject.BufferSize, SocketFlags.None, new AsyncCallback(ReceiveCallback), so);
            }
            catch (Exception ex)
            {
                close("387 = " + ex.Message);
            }
        }

        private void ReceiveCallback(IAsyncResult ar)
        {
            try
            {
                StateObject so = ar.AsyncState as StateObject;
                int bytesRead = mSocket.EndReceive(ar);

                // Without an OnReaded handler the connection is closed rather than read.
                if (onReaded == null)
                {
                    close("395:服务器没有数据接收事件，断开连接");
                    return;
                }
                // Receiving counts as activity, including the zero-byte read of a peer close.
                lastActiveTime = Fun.DateTimeToUTC(DateTime.Now);
                if (bytesRead > 0)
                {
                    // The stateful decoder holds back the bytes of a UTF-8 character split across
                    // reads and emits it with the next read.
                    so.sb.Append(so.chars, 0, so.decoder.GetChars(so.buffer, 0, bytesRead, so.chars, 0));
                    // Split treats each delimiter character separately and drops empty entries:
                    // with "\r\n", "a\r\n\r\nb\n" gives ["a", "b"], so blank messages never reach
                    // OnReaded. An empty endStr makes Split use white space instead.
                    string[] ss = so.sb.ToString().Split(endStr.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                    // A buffer of only delimiter characters gives no entries and is kept; later
                    // data is split past them.
                    if (ss.Length > 0)
                    {
                        // A buffer that does not end on a delimiter character ends in an unfinished
                        // message, kept until the next read, up to 102,400 characters.
                        bool lastComplete = endStr.IndexOf(so.sb[so.sb.Length - 1]) >= 0;
                        if (ss.Length == 1)
                        {
                            string s = ss[0];
                            // One piece with no delimiter at the end: the whole buffer is an
                            // unfinished message and stays for the next read.
                            if (!lastComplete)
                            {
                                if (so.sb.Length > 1024 * 100)
                                {
                                    close("411:客户端数据超出限制，断开连接");
                                }
                            }
                            else
                            {
                                so.sb.Length = 0;
                                onReaded(this, s);
                            }
                        }
                        else
                        {
                            // Example: buffer "hello\r\nwor" gives ["hello", "wor"]; "hello" is
                            // raised and "wor" is kept, so the next read "ld\r\n" completes
                            // "world".
                            so.sb.Length = 0;
                            for (int i = 0; i < ss.Length - 1; i++)
                            {
                                onReaded(this, ss[i]);
                            }
                            string s = ss[ss.Length - 1];
                            if (lastComplete)
                            {
                                onReaded(this, s);
                            }
                            else
                            {
                                so.sb.Append(s);
                            }
                        }
                    }
                    // The next receive reuses so, keeping unfinished text and decoder state; only
                    // one receive is pending at a time.
                    mSocket.BeginReceive(so.buffer, 0, StateObject.BufferSize, SocketFlags.None, new AsyncCallback(ReceiveCallback), so);
                }
                else
                {
                    // Zero bytes means the peer closed its side.
                    close("客户端关闭 428");
                }
            }
            catch (SocketException sockerr)
            {
                // Socket errors include the error code in the close reason; every failure here
                // closes the connection and is reported only through OnClosed.
                close(sockerr.ErrorCode.ToString() + " 431;" + sockerr.Message);
            }
            catch (ObjectDisposedException)
            {
                close("433");
            }
            catch (NullReferenceException)
            {
                close("435");
            }
            catch (Exception ex)
            {
                close("437" + ex.Message);
            }
        }

        public int Port
        {
            get { return port; }
            set
            {
                // Remote port used by open, limited to the valid range 1 to 65535.
                if (value < 1 || value > 65535)
                    throw new Exception("端口设置错误");
                port = value;
            }
        }

        public string Address
        {
            get
            {
                return address.ToString();
            }
            set
            {
                // Ignored while connected; otherwise the name or address text is resolved and the
                // first result is kept, which may be IPv6.
                if (mSocket == null)
                {
                    address = Dns.GetHostAddresses(value)[0];
                }
            }
        }

        public bool Active
        {
            get
            {
                return mSocket != null;
            }
        }

        private int port = 373;
        /// <summary>
        /// Defaults to the loopback address on port 373.
        /// </summary>
        private IPAddress address = Dns.GetHostAddresses("127.0.0.1")[0];

        //客户端最后活动时间
        public double lastActiveTime = Fun.DateTimeToUTC(DateTime.Now);

        /// <summary>
        /// Each client has its own handler lists; the server copies its handlers in at accept time.
        /// </summary>
        public event StringDataAcceptHandler OnReaded
        {
            add { onReaded += value; }
            remove { onReaded -= value; }
        }

        public event AsySocketEventHandler OnClosed
        {
            add { onClosed += value; }
            remove { onClosed -= value; }
        }

        public event AsySocketEventHandler OnError
        {
            add { onError += value; }
            remove { onError -= value; }
        }
        public event AsySocketEventHandler OnSended
        {
            add { onSended += value; }
            remove { onSended -= value; }
        }



    }

    /// <summary>
    /// Per-receive state: a 1024-byte read buffer, the text not yet ended by a delimiter, and a
    /// decoder that carries a UTF-8 character split across two reads over to the next.
    /// </summary>
    class StateObject
    {
        public Socket workSocket = null;
        public const int BufferSize = 1024;
        public byte[] buffer = new byte[BufferSize];
        public StringBuilder sb = new StringBuilder();
        public Decoder decoder = Encoding.UTF8.GetDecoder();
        public char[] chars = new char[BufferSize + 1];
    }


   



}
