// Stand-in for Valheim's network (the game's servers can't be had here): ZRpc, the calls over one connection, and ZNetPeer.
using System;
using System.Collections.Generic;

public class ZRpc
{
    private readonly ISocket m_socket;
    // Keyed by the name's stable hash; the mod removes its handlers from here.
    private readonly Dictionary<int, Action<ZRpc, object[]>> m_functions = new Dictionary<int, Action<ZRpc, object[]>>();

    public ZRpc(ISocket socket)
    {
        m_socket = socket;
    }

    public ISocket GetSocket() => m_socket;

    public bool IsConnected() => m_socket.IsConnected();

    public void Register(string name, Action<ZRpc> f) =>
        m_functions[name.GetStableHashCode()] = (rpc, args) => f(rpc);

    /// <summary>
    /// Takes handlers with one parameter, cast from the first argument; the game's ZRpc also
    /// registers handlers with several.
    /// </summary>
    public void Register<T>(string name, Action<ZRpc, T> f) =>
        m_functions[name.GetStableHashCode()] = (rpc, args) => f(rpc, (T)args[0]);

    public void Invoke(string method, params object[] parameters)
    {
        if (!IsConnected()) return;
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        WriteParameters(pkg, parameters);
        m_socket.Send(pkg);
    }

    // Runs every call that has arrived (on the main thread, from ZNet.Update); an unknown one is ignored.
    internal void Update()
    {
        ZPackage pkg;
        while ((pkg = m_socket.Recv()) != null)
        {
            try
            {
                var hash = pkg.ReadInt();
                var args = ReadParameters(pkg);
                if (m_functions.TryGetValue(hash, out var f)) f(this, args);
            }
            catch (Exception x) { Console.Error.WriteLine("[net] a call failed: " + x); }
        }
    }

    /// <summary>
    /// Each parameter is preceded by a type number, unlike the game's ZRpc, which writes bare
    /// values and reads them back by the handler's parameter types, so these packages don't follow
    /// the game's format.
    /// </summary>
    internal static void WriteParameters(ZPackage pkg, object[] parameters)
    {
        parameters = parameters ?? new object[0];
        pkg.Write(parameters.Length);
        foreach (var p in parameters)
        {
            switch (p)
            {
                case int i: pkg.Write(1); pkg.Write(i); break;
                case long l: pkg.Write(2); pkg.Write(l); break;
                case float f: pkg.Write(3); pkg.Write(f); break;
                case bool b: pkg.Write(4); pkg.Write(b); break;
                case string s: pkg.Write(5); pkg.Write(s); break;
                case byte[] a: pkg.Write(6); pkg.Write(a); break;
                case ZPackage z: pkg.Write(7); pkg.Write(z); break;
                default: throw new ArgumentException("an RPC can't carry " + (p?.GetType().Name ?? "null"));
            }
        }
    }

    internal static object[] ReadParameters(ZPackage pkg)
    {
        var args = new object[pkg.ReadInt()];
        for (var i = 0; i < args.Length; i++)
        {
            switch (pkg.ReadInt())
            {
                case 1: args[i] = pkg.ReadInt(); break;
                case 2: args[i] = pkg.ReadLong(); break;
                case 3: args[i] = pkg.ReadSingle(); break;
                case 4: args[i] = pkg.ReadBool(); break;
                case 5: args[i] = pkg.ReadString(); break;
                case 6: args[i] = pkg.ReadByteArray(); break;
                case 7: args[i] = pkg.ReadPackage(); break;
                default: throw new InvalidOperationException("unknown parameter type");
            }
        }
        return args;
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public string m_playerName;

    public ZNetPeer(ZRpc rpc, long uid, string playerName)
    {
        m_rpc = rpc;
        m_socket = rpc.GetSocket();
        m_uid = uid;
        m_playerName = playerName;
    }
}
