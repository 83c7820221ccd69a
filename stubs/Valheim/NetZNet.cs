// Stand-in for Valheim's network (the game's servers can't be had here): ZNet, a dedicated server or a client over TCP on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

public partial class ZNet : MonoBehaviour
{
    private const string HandshakeRpc = "PeerInfo";
    public static ZNet instance;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    // Connections whose handshake hasn't finished.
    private readonly List<ZRpc> m_pending = new List<ZRpc>();
    private readonly HashSet<string> m_adminList = new HashSet<string>();
    private TcpListener m_listener;
    private ZRoutedRpc m_routed;
    private bool m_isServer = true;
    private bool m_localAdmin;
    private long m_uid = 1;
    private long m_nextUid = 2;
    private string m_id = "";

    private void Awake()
    {
        instance = this;
        m_routed = ZRoutedRpc.instance = new ZRoutedRpc(true, m_uid);
    }

    private void OnDestroy()
    {
        foreach (var rpc in m_pending) rpc.GetSocket().Close();
        foreach (var peer in m_peers) peer.m_socket.Close();
        m_pending.Clear();
        m_peers.Clear();
        m_listener?.Stop();
        m_listener = null;
        DestroyRemotePlayers();
        if (instance == this) instance = null;
        if (ZRoutedRpc.instance == m_routed) ZRoutedRpc.instance = null;
    }

    // host: makes this world a dedicated server listening on 127.0.0.1:port (0 picks a free port).
    public bool StartServer(int port, IEnumerable<string> adminIds)
    {
        m_adminList.Clear();
        if (adminIds != null) m_adminList.UnionWith(adminIds);
        try
        {
            m_listener = new TcpListener(IPAddress.Loopback, port);
            m_listener.Start();
        }
        catch (SocketException x)
        {
            m_listener = null;
            Console.WriteLine("[net] can't listen on 127.0.0.1:" + port + ": " + x.Message);
            return false;
        }
        Console.WriteLine("[net] listening on 127.0.0.1:" + ((IPEndPoint)m_listener.LocalEndpoint).Port);
        return true;
    }

    // host: connects to the server on 127.0.0.1:port as id (trying for about 5 s); the handshake ends in a later Update.
    public bool StartClient(int port, string id)
    {
        m_isServer = false;
        m_routed.m_server = false;
        m_id = id ?? "";
        var giveUp = DateTime.UtcNow.AddSeconds(5);
        TcpClient client;
        while (true)
        {
            client = new TcpClient(AddressFamily.InterNetwork);
            try
            {
                client.Connect(IPAddress.Loopback, port);
                break;
            }
            catch (SocketException)
            {
                client.Close();
                if (DateTime.UtcNow > giveUp)
                {
                    Console.WriteLine("[net] can't connect to 127.0.0.1:" + port);
                    return false;
                }
                Thread.Sleep(100);
            }
        }
        var rpc = new ZRpc(new ZSocket(client, "server"));
        rpc.Register<ZPackage>(HandshakeRpc, RPC_ClientHandshake);
        m_pending.Add(rpc);
        var pkg = new ZPackage();
        pkg.Write(m_id);
        rpc.Invoke(HandshakeRpc, pkg);
        return true;
    }

    public bool IsServer() => m_isServer;

    public List<ZNetPeer> GetPeers() => m_peers;

    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);

    public ZNetPeer GetServerPeer() => m_isServer || m_peers.Count == 0 ? null : m_peers[0];

    public bool IsAdmin(string hostName) => hostName != null && m_adminList.Contains(hostName);

    public bool LocalPlayerIsAdminOrHost() => m_isServer || m_localAdmin;

    private void Update()
    {
        while (m_listener != null && m_listener.Pending())
        {
            var rpc = new ZRpc(new ZSocket(m_listener.AcceptTcpClient(), ""));
            rpc.Register<ZPackage>(HandshakeRpc, RPC_ServerHandshake);
            m_pending.Add(rpc);
        }
        // Whether it was open is read before the queue is emptied, so nothing sent before a close is lost.
        foreach (var rpc in m_pending.ToArray())
        {
            var open = rpc.IsConnected();
            rpc.Update();
            if (open || !m_pending.Remove(rpc)) continue;
            if (!m_isServer) ServerGone();
        }
        foreach (var peer in m_peers.ToArray())
        {
            var open = peer.m_rpc.IsConnected();
            peer.m_rpc.Update();
            if (!open && m_peers.Contains(peer)) Disconnect(peer);
        }
        if (!m_isServer) SendPlayerState();
    }

    private void RPC_ServerHandshake(ZRpc rpc, ZPackage pkg)
    {
        if (!m_pending.Remove(rpc)) return;
        var id = pkg.ReadString();
        var peer = new ZNetPeer(rpc, m_nextUid++, id);
        ((ZSocket)rpc.GetSocket()).m_hostName = id;
        var answer = new ZPackage();
        answer.Write(m_uid);
        answer.Write(peer.m_uid);
        answer.Write(IsAdmin(id));
        rpc.Invoke(HandshakeRpc, answer);
        m_peers.Add(peer);
        Console.WriteLine("[net] " + id + " joined");
        ServerPlayersJoin(peer);
        m_routed.AddPeer(peer);
    }

    private void RPC_ClientHandshake(ZRpc rpc, ZPackage pkg)
    {
        if (!m_pending.Remove(rpc)) return;
        var serverUid = pkg.ReadLong();
        m_routed.m_id = m_uid = pkg.ReadLong();
        m_localAdmin = pkg.ReadBool();
        var peer = new ZNetPeer(rpc, serverUid, "server");
        m_peers.Add(peer);
        Console.WriteLine("[net] connected to the server as " + m_id);
        ClientPlayersJoin(peer);
        m_routed.AddPeer(peer);
    }

    private void Disconnect(ZNetPeer peer)
    {
        if (!m_isServer)
        {
            ServerGone();
            return;
        }
        m_peers.Remove(peer);
        m_routed.RemovePeer(peer);
        peer.m_socket.Close();
        Console.WriteLine("[net] " + peer.m_playerName + " left");
        ServerPlayerLeft(peer);
    }

    // The mod sees the client left the server: no peers and no routed rpc; it stays a client.
    private void ServerGone()
    {
        Console.WriteLine("[net] the server is gone");
        foreach (var peer in m_peers)
        {
            peer.m_socket.Close();
            m_routed.RemovePeer(peer);
        }
        m_peers.Clear();
        m_localAdmin = false;
        DestroyRemotePlayers();
        if (ZRoutedRpc.instance == m_routed) ZRoutedRpc.instance = null;
    }
}
