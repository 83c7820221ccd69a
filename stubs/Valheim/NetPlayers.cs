// Stand-in for Valheim's network (the game's servers can't be had here): the players' states relayed by the server, shown as remote players.
using System.Collections.Generic;
using UnityEngine;

public partial class ZNet
{
    private const string StateRpc = "PlayerState", GoneRpc = "PlayerGone";
    // Server: the latest state of each client, by uid.
    private readonly Dictionary<long, byte[]> m_states = new Dictionary<long, byte[]>();
    // Client: one remote player per other client.
    private readonly Dictionary<long, Remote> m_remotes = new Dictionary<long, Remote>();
    private byte[] m_sentState;

    private sealed class Remote
    {
        public Player m_player;
        public string m_item;
    }

    private void ServerPlayersJoin(ZNetPeer peer)
    {
        peer.m_rpc.Register<ZPackage>(StateRpc, RPC_ServerState);
        foreach (var state in m_states)
            peer.m_rpc.Invoke(StateRpc, Relayed(state.Key, state.Value));
    }

    private void ServerPlayerLeft(ZNetPeer peer)
    {
        m_states.Remove(peer.m_uid);
        foreach (var other in m_peers) other.m_rpc.Invoke(GoneRpc, peer.m_uid);
    }

    private void RPC_ServerState(ZRpc rpc, ZPackage state)
    {
        var from = m_peers.Find(p => p.m_rpc == rpc);
        if (from == null) return;
        var data = m_states[from.m_uid] = state.GetArray();
        foreach (var other in m_peers)
            if (other != from) other.m_rpc.Invoke(StateRpc, Relayed(from.m_uid, data));
    }

    private static ZPackage Relayed(long uid, byte[] state)
    {
        var pkg = new ZPackage();
        pkg.Write(uid);
        pkg.Write(state);
        return pkg;
    }

    private void ClientPlayersJoin(ZNetPeer server)
    {
        m_sentState = null;
        server.m_rpc.Register<ZPackage>(StateRpc, RPC_ClientState);
        server.m_rpc.Register<long>(GoneRpc, (rpc, uid) => DestroyRemotePlayer(uid));
    }

    // Sent whenever it changed: name, place, facing, look, wielded item, ZDO floats.
    private void SendPlayerState()
    {
        var server = GetServerPeer();
        var me = Player.m_localPlayer;
        if (server == null || me == null) return;
        var pkg = new ZPackage();
        pkg.Write(m_id);
        pkg.Write(me.transform.position);
        pkg.Write(me.transform.rotation);
        pkg.Write(me.m_eye != null ? me.m_eye.rotation : me.transform.rotation);
        var item = me.GetCurrentWeapon();
        pkg.Write(item != null && item.m_dropPrefab != null ? Utils.GetPrefabName(item.m_dropPrefab) : "");
        var view = me.GetComponent<ZNetView>();
        var zdo = view != null ? view.GetZDO() : null;
        var floats = zdo != null ? zdo.m_floats : new Dictionary<int, float>();
        pkg.Write(floats.Count);
        foreach (var kv in floats)
        {
            pkg.Write(kv.Key);
            pkg.Write(kv.Value);
        }
        var data = pkg.GetArray();
        if (m_sentState != null && Same(data, m_sentState)) return;
        m_sentState = data;
        server.m_rpc.Invoke(StateRpc, pkg);
    }

    private static bool Same(byte[] a, byte[] b)
    {
        if (a.Length != b.Length) return false;
        for (var i = 0; i < a.Length; i++)
            if (a[i] != b[i]) return false;
        return true;
    }

    private void RPC_ClientState(ZRpc rpc, ZPackage pkg)
    {
        var uid = pkg.ReadLong();
        var state = pkg.ReadPackage();
        if (uid == m_uid) return;
        var name = state.ReadString();
        var position = state.ReadVector3();
        var rotation = state.ReadQuaternion();
        var look = state.ReadQuaternion();
        var item = state.ReadString();
        var floats = new Dictionary<int, float>();
        for (var n = state.ReadInt(); n > 0; n--) floats[state.ReadInt()] = state.ReadSingle();

        if (!m_remotes.TryGetValue(uid, out var remote) || remote.m_player == null)
        {
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : null;
            if (prefab == null) return;
            var go = Instantiate(prefab);
            go.name = "Player(" + name + ")";
            if (!go.activeSelf) go.SetActive(true);
            var made = go.GetComponent<Player>();
            if (made == null)
            {
                Destroy(go);
                return;
            }
            made.m_playerName = name;
            m_remotes[uid] = remote = new Remote { m_player = made };
        }
        var player = remote.m_player;
        player.transform.position = position;
        player.transform.rotation = rotation;
        if (player.m_eye != null) player.m_eye.rotation = look;
        if (item != remote.m_item)
        {
            remote.m_item = item;
            Wield(player, item);
        }
        var view = player.GetComponent<ZNetView>();
        var zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            zdo.m_floats.Clear();
            foreach (var kv in floats) zdo.m_floats[kv.Key] = kv.Value;
            zdo.m_revision++;
        }
    }

    private static void Wield(Player player, string item)
    {
        player.UnequipAll();
        if (item == "") return;
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
        if (prefab == null && ZNetScene.instance != null) prefab = ZNetScene.instance.GetPrefab(item);
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return;
        var data = drop.m_itemData.Clone();
        data.m_dropPrefab = prefab;
        player.EquipItem(data);
    }

    private void DestroyRemotePlayer(long uid)
    {
        if (!m_remotes.TryGetValue(uid, out var remote)) return;
        m_remotes.Remove(uid);
        if (remote.m_player != null) Destroy(remote.m_player.gameObject);
    }

    private void DestroyRemotePlayers()
    {
        foreach (var uid in new List<long>(m_remotes.Keys)) DestroyRemotePlayer(uid);
    }
}
