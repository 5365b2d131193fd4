// Stand-in for the game's networking: ZNet (one server or one client per process), its peers and
// world, the routed RPC and its packages. Routed calls really travel between a server process and
// client processes over loopback TCP (127.0.0.1, on the port the host is given); reader threads
// queue what arrives and ZNet's Update dispatches it on the frame. The server's peer id is 1, each
// client gets the next id, and the server relays calls meant for everybody or for another client.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>FNV-1a over the string's characters: the same in every process, unlike GetHashCode.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            var hash = 2166136261;
            foreach (var c in text) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public class ZPackage
{
    private readonly MemoryStream _stream = new();
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;
    public ZPackage() { _writer = new BinaryWriter(_stream); _reader = new BinaryReader(_stream); }
    public ZPackage(byte[] data) : this() { _stream.Write(data, 0, data.Length); _stream.Position = 0; }
    public void Write(int value) => _writer.Write(value);
    public void Write(long value) => _writer.Write(value);
    public void Write(byte value) => _writer.Write(value);
    public void Write(string value) => _writer.Write(value);
    public int ReadInt() => _reader.ReadInt32();
    public long ReadLong() => _reader.ReadInt64();
    public byte ReadByte() => _reader.ReadByte();
    public string ReadString() => _reader.ReadString();
    public byte[] GetArray() => _stream.ToArray();
}

public class ZNetPeer { public long m_uid; }

public class World
{
    /// <summary>
    /// The uid is the name's stable hash, so every world with one name shares it, while the game
    /// gives each new world a random uid of its own.
    /// </summary>
    public World(string name) { m_name = name; m_uid = name.GetStableHashCode(); }
    public string m_name;
    public long m_uid;
}

public class ZNet : MonoBehaviour
{
    /// <summary>
    /// Only four of the game's statuses exist here, so a lost link always shows as
    /// ErrorDisconnected, with none of the game's other error states.
    /// </summary>
    public enum ConnectionStatus { None, Connecting, Connected, ErrorDisconnected }
    public static ZNet? instance;
    public static World? World;
    private static ConnectionStatus s_status;
    private bool _server, _dedicated;
    private ZNetPeer? _serverPeer;

    public static ConnectionStatus GetConnectionStatus() => s_status;
    public bool IsServer() => _server;
    public bool IsDedicated() => _dedicated;
    public long GetWorldUID() => World?.m_uid ?? 0;
    public ZNetPeer? GetServerPeer() => _serverPeer;
    /// <summary>The port a server listens on (a free one when started with 0).</summary>
    public int Port { get; private set; }

    public static ZNet StartServer(string worldName, int port, bool dedicated)
    {
        var znet = Start();
        znet._server = true;
        znet._dedicated = dedicated;
        World = new World(worldName);
        znet.Port = ZRoutedRpc.instance!.Listen(port);
        s_status = ConnectionStatus.Connected;
        return znet;
    }

    public static ZNet StartClient(int port)
    {
        var znet = Start();
        s_status = ConnectionStatus.Connecting;
        ZRoutedRpc.instance!.Connect(port);
        return znet;
    }

    private static ZNet Start()
    {
        ZRoutedRpc.instance = new ZRoutedRpc();
        return instance = new GameObject().AddComponent<ZNet>();
    }

    internal void Joined(long serverUid, string worldName)
    {
        _serverPeer = new ZNetPeer { m_uid = serverUid };
        World = new World(worldName);
        s_status = ConnectionStatus.Connected;
    }

    internal void Lost()
    {
        _serverPeer = null;
        World = null;
        s_status = ConnectionStatus.ErrorDisconnected;
    }

    private void Update() => ZRoutedRpc.instance?.Dispatch();

    private void OnDestroy()
    {
        ZRoutedRpc.instance?.Close();
        ZRoutedRpc.instance = null;
        instance = null;
        World = null;
        s_status = ConnectionStatus.None;
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0;
    private const long ServerUid = 1;
    private const string Hello = "ZNet_Hello";
    public static ZRoutedRpc? instance;
    private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new();
    private readonly ConcurrentQueue<Action> _inbox = new();
    private readonly List<Link> _links = new();
    private TcpListener? _listener;
    private long _id, _lastPeer = ServerUid;

    private sealed class Link
    {
        public Link(TcpClient client, long uid) { Client = client; Uid = uid; Writer = new BinaryWriter(client.GetStream()); }
        public readonly TcpClient Client;
        public readonly BinaryWriter Writer;
        public readonly long Uid;
    }

    private sealed class Message
    {
        public Message(long sender, long target, string method, byte[] data) { Sender = sender; Target = target; Method = method; Data = data; }
        public readonly long Sender, Target;
        public readonly string Method;
        public readonly byte[] Data;
    }

    /// <summary>
    /// Unlike the game's Register, which decodes a typed argument from the package, T must itself
    /// be a package, and the handler gets the received package cast to it.
    /// </summary>
    public void Register<T>(string name, Action<long, T> handler) where T : ZPackage =>
        m_functions.Add(name.GetStableHashCode(), (sender, package) => handler(sender, (T)package));

    /// <summary>Calls the server.</summary>
    public void InvokeRoutedRPC(string method, ZPackage package) => InvokeRoutedRPC(ServerUid, method, package);

    /// <summary>
    /// Takes a single package, where the game's InvokeRoutedRPC takes any list of parameters and
    /// packs them itself.
    /// </summary>
    public void InvokeRoutedRPC(long target, string method, ZPackage package) => Route(null, new Message(_id, target, method, package.GetArray()));

    internal int Listen(int port)
    {
        _id = ServerUid;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Background(() =>
        {
            while (true)
            {
                var link = new Link(_listener.AcceptTcpClient(), Interlocked.Increment(ref _lastPeer));
                _inbox.Enqueue(() => Join(link));
                Read(link);
            }
        });
        return ((IPEndPoint)_listener.LocalEndpoint).Port;
    }

    internal void Connect(int port)
    {
        var link = new Link(new TcpClient("127.0.0.1", port), ServerUid);
        _links.Add(link);
        Read(link);
    }

    internal void Dispatch() { while (_inbox.TryDequeue(out var action)) action(); }

    internal void Close()
    {
        _listener?.Stop();
        foreach (var link in _links) link.Client.Close();
        _links.Clear();
    }

    private void Join(Link link)
    {
        _links.Add(link);
        var hello = new ZPackage();
        hello.Write(ZNet.World!.m_name);
        Send(link, new Message(_id, link.Uid, Hello, hello.GetArray()));
    }

    private void Read(Link link) => Background(() =>
    {
        try
        {
            var reader = new BinaryReader(link.Client.GetStream());
            while (true)
            {
                var message = new Message(reader.ReadInt64(), reader.ReadInt64(), reader.ReadString(), reader.ReadBytes(reader.ReadInt32()));
                _inbox.Enqueue(() => Route(link, message));
            }
        }
        catch (Exception) { _inbox.Enqueue(() => Lost(link)); }
    });

    private void Lost(Link link)
    {
        _links.Remove(link);
        if (_listener == null) ZNet.instance?.Lost();
    }

    /// <summary>
    /// Handles a call meant for this peer or for everybody; a client sends everything else to the
    /// server, and the server relays it to the client it names, or to all but its origin.
    /// </summary>
    private void Route(Link? from, Message message)
    {
        if (message.Method == Hello) { _id = message.Target; ZNet.instance?.Joined(message.Sender, new ZPackage(message.Data).ReadString()); return; }
        if (message.Target == Everybody || message.Target == _id)
            if (m_functions.TryGetValue(message.Method.GetStableHashCode(), out var function)) function(message.Sender, new ZPackage(message.Data));
        if (message.Target == _id || from != null && _listener == null) return;
        foreach (var link in _links.ToArray())
            if (link != from && (message.Target == Everybody || message.Target == link.Uid || _listener == null)) Send(link, message);
    }

    private static void Send(Link link, Message message)
    {
        try
        {
            link.Writer.Write(message.Sender);
            link.Writer.Write(message.Target);
            link.Writer.Write(message.Method);
            link.Writer.Write(message.Data.Length);
            link.Writer.Write(message.Data);
            link.Writer.Flush();
        }
        catch (IOException) { }
    }

    private static void Background(Action work) => new Thread(() => { try { work(); } catch (Exception) { } }) { IsBackground = true }.Start();
}
