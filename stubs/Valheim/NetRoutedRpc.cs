// Stand-in for Valheim's network (the game's servers can't be had here): ZRoutedRpc, calls to a peer routed through the server.
using System;
using System.Collections.Generic;

public class ZRoutedRpc
{
    private const string RoutedRpc = "RoutedRPC";
    public static ZRoutedRpc instance;
    public Action<long> m_onNewPeer;
    // Keyed by the name's stable hash; the mod removes its handlers from here.
    private readonly Dictionary<int, Action<long, object[]>> m_functions = new Dictionary<int, Action<long, object[]>>();
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    internal bool m_server;
    internal long m_id;

    public ZRoutedRpc(bool server, long id)
    {
        m_server = server;
        m_id = id;
    }

    public void Register(string name, Action<long> f) =>
        m_functions[name.GetStableHashCode()] = (sender, args) => f(sender);

    public void Register<T>(string name, Action<long, T> f) =>
        m_functions[name.GetStableHashCode()] = (sender, args) => f(sender, (T)args[0]);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var args = new ZPackage();
        ZRpc.WriteParameters(args, parameters);
        var hash = methodName.GetStableHashCode();
        if (m_server) Route(m_id, targetPeerID, hash, args, null);
        else if (m_peers.Count > 0) m_peers[0].m_rpc.Invoke(RoutedRpc, Pack(m_id, targetPeerID, hash, args));
        if (targetPeerID == m_id || targetPeerID == 0) Handle(m_id, hash, args.GetArray());
    }

    internal void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>(RoutedRpc, RPC_RoutedRPC);
        m_onNewPeer?.Invoke(peer.m_uid);
    }

    internal void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);

    private static ZPackage Pack(long sender, long target, int hash, ZPackage args)
    {
        var pkg = new ZPackage();
        pkg.Write(sender);
        pkg.Write(target);
        pkg.Write(hash);
        pkg.Write(args);
        return pkg;
    }

    // The server forwards to the target, or to every peer but the sender for everybody.
    private void Route(long sender, long target, int hash, ZPackage args, ZNetPeer from)
    {
        foreach (var peer in m_peers.ToArray())
            if (peer != from && (target == 0 || peer.m_uid == target))
                peer.m_rpc.Invoke(RoutedRpc, Pack(sender, target, hash, args));
    }

    private void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        var sender = pkg.ReadLong();
        var target = pkg.ReadLong();
        var hash = pkg.ReadInt();
        var args = pkg.ReadPackage();
        if (m_server)
        {
            // The sender is who the connection belongs to, whatever the package says.
            var from = m_peers.Find(p => p.m_rpc == rpc);
            if (from == null) return;
            sender = from.m_uid;
            if (target != m_id) Route(sender, target, hash, args, from);
            if (target != m_id && target != 0) return;
        }
        Handle(sender, hash, args.GetArray());
    }

    private void Handle(long sender, int hash, byte[] args)
    {
        if (!m_functions.TryGetValue(hash, out var f)) return;
        f(sender, ZRpc.ReadParameters(new ZPackage(args)));
    }
}
