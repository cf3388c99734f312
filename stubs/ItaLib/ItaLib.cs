// Replacement for the native relay library (ITA) behind Intel.ItaLib.CsLibWrapper, compiled into
// that assembly. Initialize starts, on loopback at the addresses of the settings ItaHttpUrl
// (default http://127.0.0.1:50760/) and ItaWampAddress (default 127.0.0.1:50761), an HTTP
// listener that relays requests for registered capabilities to the callbacks, and a line-based
// TCP listener for WAMP sessions (first line: the endpoint; then one message a line). Finalize
// stops both, reports ITA_DISCONNECTED and then closes the WAMP sessions.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Intel.ItaLib;

internal static unsafe class NativeItaLib
{
    private static readonly ConcurrentDictionary<IntPtr, ItaRelay> s_Relays = new ConcurrentDictionary<IntPtr, ItaRelay>();

    public static CpObject* Initialize(CsLibWrapper.CsItaProcessHttpRequest http, CsLibWrapper.CsItaProcessAuthTokenRequest auth,
        CsLibWrapper.CsItaWampConnectionInit wampInit, CsLibWrapper.CsItaWampConnectionFinalize wampFinalize,
        CsLibWrapper.CsItaWampMsgReceive wampReceive, CsLibWrapper.CsItaOnConnectionStateChange stateChange, CsObject* csObject)
    {
        var relay = new ItaRelay(http, auth, wampInit, wampFinalize, wampReceive, stateChange, (IntPtr)csObject);
        IntPtr cp = Marshal.AllocHGlobal(sizeof(CpObject));
        s_Relays[cp] = relay;
        relay.Start(ConfigurationManager.AppSettings["ItaHttpUrl"] ?? "http://127.0.0.1:50760/",
            ConfigurationManager.AppSettings["ItaWampAddress"] ?? "127.0.0.1:50761");
        return (CpObject*)cp;
    }

    public static void Finalize(CpObject* cp)
    {
        ItaRelay relay;
        if (s_Relays.TryRemove((IntPtr)cp, out relay))
        {
            relay.Stop();
            Marshal.FreeHGlobal((IntPtr)cp);
        }
    }

    private static ItaRelay Relay(CpObject* cp)
    {
        ItaRelay relay;
        return s_Relays.TryGetValue((IntPtr)cp, out relay) ? relay : null;
    }

    private static string Ansi(sbyte* value)
    {
        return value == null ? "" : new string(value);
    }

    public static int RegisterCapability(CpObject* cp, sbyte* capability)
    {
        return Relay(cp)?.Register(Ansi(capability)) ?? 1;
    }

    public static int UnregisterCapability(CpObject* cp, sbyte* capability)
    {
        return Relay(cp)?.Unregister(Ansi(capability)) ?? 1;
    }

    public static int RegisterAuthenticationPath(CpObject* cp, sbyte* capability, sbyte* authPath)
    {
        return Relay(cp)?.SetAuthPath(Ansi(capability), Ansi(authPath)) ?? 1;
    }

    public static CpConnectionState GetConnectionState(CpObject* cp)
    {
        return Relay(cp) != null ? CpConnectionState.ITA_CONNECTED : CpConnectionState.ITA_DISCONNECTED;
    }

    public static int SendHttpResponse(CpObject* cp, ulong requestId, ushort status, sbyte* headers, sbyte* content)
    {
        return Relay(cp)?.Answer(requestId, status, Ansi(headers), Bytes(content)) ?? 1;
    }

    public static int SendAuthenticationResponse(CpObject* cp, ulong requestId, ushort status, sbyte* headers, sbyte* content)
    {
        return SendHttpResponse(cp, requestId, status, headers, content);
    }

    public static int SendWampMessage(CpObject* cp, ulong sessionId, sbyte* message)
    {
        return Relay(cp)?.SendWamp(sessionId, Bytes(message)) ?? 1;
    }

    private static byte[] Bytes(sbyte* value)
    {
        if (value == null) return new byte[0];
        int length = 0;
        while (value[length] != 0) length++;
        byte[] bytes = new byte[length];
        Marshal.Copy((IntPtr)value, bytes, 0, length);
        return bytes;
    }
}

internal unsafe class ItaRelay
{
    private class Reply
    {
        public ushort Status;
        public string Headers = "";
        public byte[] Content = new byte[0];
    }

    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(60);

    private readonly CsLibWrapper.CsItaProcessHttpRequest m_Http;
    private readonly CsLibWrapper.CsItaProcessAuthTokenRequest m_Auth;
    private readonly CsLibWrapper.CsItaWampConnectionInit m_WampInit;
    private readonly CsLibWrapper.CsItaWampConnectionFinalize m_WampFinalize;
    private readonly CsLibWrapper.CsItaWampMsgReceive m_WampReceive;
    private readonly CsLibWrapper.CsItaOnConnectionStateChange m_StateChange;
    private readonly CsObject* m_CsObject;

    // capability -> authentication path ("" for none)
    private readonly Dictionary<string, string> m_Capabilities = new Dictionary<string, string>();
    private readonly ConcurrentDictionary<ulong, TaskCompletionSource<Reply>> m_Pending = new ConcurrentDictionary<ulong, TaskCompletionSource<Reply>>();
    private readonly ConcurrentDictionary<ulong, TcpClient> m_Sessions = new ConcurrentDictionary<ulong, TcpClient>();
    private HttpListener m_HttpListener;
    private TcpListener m_WampListener;
    private long m_NextId;

    public ItaRelay(CsLibWrapper.CsItaProcessHttpRequest http, CsLibWrapper.CsItaProcessAuthTokenRequest auth,
        CsLibWrapper.CsItaWampConnectionInit wampInit, CsLibWrapper.CsItaWampConnectionFinalize wampFinalize,
        CsLibWrapper.CsItaWampMsgReceive wampReceive, CsLibWrapper.CsItaOnConnectionStateChange stateChange, IntPtr csObject)
    {
        m_Http = http;
        m_Auth = auth;
        m_WampInit = wampInit;
        m_WampFinalize = wampFinalize;
        m_WampReceive = wampReceive;
        m_StateChange = stateChange;
        m_CsObject = (CsObject*)csObject;
    }

    public void Start(string httpUrl, string wampAddress)
    {
        m_HttpListener = new HttpListener();
        m_HttpListener.Prefixes.Add(httpUrl);
        m_HttpListener.Start();
        string[] hostPort = wampAddress.Split(':');
        m_WampListener = new TcpListener(IPAddress.Parse(hostPort[0]), int.Parse(hostPort[1]));
        m_WampListener.Start();
        new Thread(AcceptHttp) { IsBackground = true }.Start();
        new Thread(AcceptWamp) { IsBackground = true }.Start();
        m_StateChange(CpConnectionState.ITA_CONNECTED, m_CsObject);
    }

    public void Stop()
    {
        m_HttpListener.Close();
        m_WampListener.Stop();
        m_StateChange(CpConnectionState.ITA_DISCONNECTED, m_CsObject);
        foreach (TcpClient client in m_Sessions.Values)
            client.Close();
    }

    public int Register(string capability)
    {
        lock (m_Capabilities)
        {
            if (!m_Capabilities.ContainsKey(capability)) m_Capabilities[capability] = "";
            return 0;
        }
    }

    public int Unregister(string capability)
    {
        lock (m_Capabilities)
            return m_Capabilities.Remove(capability) ? 0 : 1;
    }

    public int SetAuthPath(string capability, string authPath)
    {
        lock (m_Capabilities)
        {
            if (!m_Capabilities.ContainsKey(capability)) return 1;
            m_Capabilities[capability] = authPath;
            return 0;
        }
    }

    public int Answer(ulong requestId, ushort status, string headers, byte[] content)
    {
        TaskCompletionSource<Reply> pending;
        if (!m_Pending.TryGetValue(requestId, out pending)) return 1;
        pending.TrySetResult(new Reply { Status = status, Headers = headers, Content = content });
        return 0;
    }

    public int SendWamp(ulong sessionId, byte[] message)
    {
        TcpClient client;
        if (!m_Sessions.TryGetValue(sessionId, out client)) return 1;
        try
        {
            NetworkStream stream = client.GetStream();
            lock (client)
            {
                stream.Write(message, 0, message.Length);
                stream.WriteByte((byte)'\n');
            }
            return 0;
        }
        catch (Exception)
        {
            return 1;
        }
    }

    private void AcceptHttp()
    {
        try
        {
            while (true)
            {
                HttpListenerContext context = m_HttpListener.GetContext();
                Task.Run(() => Serve(context));
            }
        }
        catch (Exception)
        {
            // the listener was closed
        }
    }

    private void Serve(HttpListenerContext context)
    {
        try
        {
            HttpListenerRequest request = context.Request;
            string resource = request.RawUrl.StartsWith("/") ? request.RawUrl.Substring(1) : request.RawUrl;
            string headers = string.Concat(request.Headers.AllKeys.Select(name => name + ": " + request.Headers[name] + "\r\n"));
            var body = new MemoryStream();
            request.InputStream.CopyTo(body);
            byte[] content = body.ToArray();

            string capability, authPath = null;
            lock (m_Capabilities)
            {
                capability = m_Capabilities.Keys.FirstOrDefault(c => resource == c || resource.StartsWith(c + "/") || resource.StartsWith(c + "?"));
                if (capability != null) authPath = m_Capabilities[capability];
            }

            Reply reply = null;
            if (capability == null)
            {
                reply = new Reply { Status = 404 };
            }
            else if (authPath != "")
            {
                Reply auth = Relay((id, v, r, h, n, c) => m_Auth(id, v, r, h, n, c, m_CsObject), request.HttpMethod, authPath, headers, content);
                if (auth.Status != 200) reply = auth;
            }
            if (reply == null)
            {
                reply = Relay((id, v, r, h, n, c) => m_Http(id, v, r, h, n, c, m_CsObject), request.HttpMethod, resource, headers, content);
            }
            Write(context.Response, reply);
        }
        catch (Exception)
        {
            context.Response.Abort();
        }
    }

    private delegate int Callback(ulong requestId, sbyte* verb, sbyte* resource, sbyte* headers, int contentLength, sbyte* content);

    // Hands one request to a callback and waits (bounded) for the answer with its request id.
    private Reply Relay(Callback callback, string verb, string resource, string headers, byte[] content)
    {
        ulong requestId = (ulong)Interlocked.Increment(ref m_NextId);
        var pending = new TaskCompletionSource<Reply>();
        m_Pending[requestId] = pending;
        IntPtr v = Marshal.StringToHGlobalAnsi(verb), r = Marshal.StringToHGlobalAnsi(resource), h = Marshal.StringToHGlobalAnsi(headers);
        IntPtr c = Marshal.AllocHGlobal(content.Length + 1);
        try
        {
            Marshal.Copy(content, 0, c, content.Length);
            callback(requestId, (sbyte*)v, (sbyte*)r, (sbyte*)h, content.Length, (sbyte*)c);
            return pending.Task.Wait(ReplyTimeout) ? pending.Task.Result : new Reply { Status = 504 };
        }
        finally
        {
            TaskCompletionSource<Reply> removed;
            m_Pending.TryRemove(requestId, out removed);
            foreach (IntPtr p in new[] { v, r, h, c })
                Marshal.FreeHGlobal(p);
        }
    }

    private static void Write(HttpListenerResponse response, Reply reply)
    {
        response.StatusCode = reply.Status;
        foreach (string line in reply.Headers.Split('\n'))
        {
            string[] field = line.Split(new[] { ':' }, 2);
            if (field.Length != 2) continue;
            string name = field[0].Trim(), value = field[1].Trim();
            if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) response.ContentType = value;
            else if (!name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) response.AppendHeader(name, value);
        }
        response.ContentLength64 = reply.Content.Length;
        response.OutputStream.Write(reply.Content, 0, reply.Content.Length);
        response.Close();
    }

    private void AcceptWamp()
    {
        try
        {
            while (true)
            {
                TcpClient client = m_WampListener.AcceptTcpClient();
                new Thread(() => RunWampSession(client)) { IsBackground = true }.Start();
            }
        }
        catch (Exception)
        {
            // the listener was stopped
        }
    }

    private void RunWampSession(TcpClient client)
    {
        ulong sessionId = (ulong)Interlocked.Increment(ref m_NextId);
        var reader = new StreamReader(client.GetStream(), new UTF8Encoding(false));
        try
        {
            string endpoint = reader.ReadLine();
            if (endpoint == null) return;
            m_Sessions[sessionId] = client;
            IntPtr e = Marshal.StringToHGlobalAnsi(endpoint);
            try { m_WampInit(sessionId, 0, sessionId << 32, (sbyte*)e, m_CsObject); }
            finally { Marshal.FreeHGlobal(e); }

            string line;
            while ((line = reader.ReadLine()) != null)
            {
                byte[] message = Encoding.UTF8.GetBytes(line);
                fixed (byte* m = message)
                    m_WampReceive(sessionId, (uint)message.Length, m, m_CsObject);
            }
        }
        catch (Exception)
        {
            // the socket was closed
        }
        finally
        {
            TcpClient removed;
            if (m_Sessions.TryRemove(sessionId, out removed))
            {
                IntPtr details = Marshal.StringToHGlobalAnsi(""), reason = Marshal.StringToHGlobalAnsi("closed");
                try { m_WampFinalize(sessionId, (sbyte*)details, (sbyte*)reason, m_CsObject); }
                finally { Marshal.FreeHGlobal(details); Marshal.FreeHGlobal(reason); }
            }
            client.Close();
        }
    }
}
