// Stand-in for Valheim's network (the game's servers can't be had here): ISocket and its one TCP kind, on 127.0.0.1.
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Threading;

public interface ISocket
{
    bool IsConnected();
    void Send(ZPackage pkg);
    ZPackage Recv();
    int GetSendQueueSize();
    string GetHostName();
    void Close();
}

// Length-prefixed frames; a background thread reads them into a queue that the main thread empties.
public class ZSocket : ISocket
{
    private const int MaxFrame = 64 * 1024 * 1024;
    private readonly TcpClient m_client;
    private readonly NetworkStream m_stream;
    private readonly ConcurrentQueue<byte[]> m_received = new ConcurrentQueue<byte[]>();
    private readonly object m_sendLock = new object();
    private volatile bool m_closed;
    // The server learns the client's id in the handshake; a client calls its server "server".
    internal string m_hostName;

    public ZSocket(TcpClient client, string hostName)
    {
        m_client = client;
        m_client.NoDelay = true;
        m_stream = client.GetStream();
        m_hostName = hostName;
        new Thread(Receive) { IsBackground = true, Name = "ZSocket" }.Start();
    }

    private void Receive()
    {
        try
        {
            var head = new byte[4];
            while (ReadAll(head))
            {
                var size = BitConverter.ToInt32(head, 0);
                if (size < 0 || size > MaxFrame) break;
                var data = new byte[size];
                if (!ReadAll(data)) break;
                m_received.Enqueue(data);
            }
        }
        catch (Exception) { }
        Close();
    }

    private bool ReadAll(byte[] buffer)
    {
        for (int read = 0, n; read < buffer.Length; read += n)
            if ((n = m_stream.Read(buffer, read, buffer.Length - read)) <= 0) return false;
        return true;
    }

    public void Send(ZPackage pkg)
    {
        if (m_closed) return;
        var data = pkg.GetArray();
        var frame = new byte[data.Length + 4];
        BitConverter.GetBytes(data.Length).CopyTo(frame, 0);
        data.CopyTo(frame, 4);
        lock (m_sendLock)
        {
            try { m_stream.Write(frame, 0, frame.Length); }
            catch (Exception) { Close(); }
        }
    }

    public ZPackage Recv() => m_received.TryDequeue(out var data) ? new ZPackage(data) : null;

    public bool IsConnected() => !m_closed;

    // Writes are synchronous: once Send returns nothing waits in a queue of ours.
    public int GetSendQueueSize() => 0;

    public string GetHostName() => m_hostName;

    public void Close()
    {
        m_closed = true;
        try { m_client.Close(); }
        catch (Exception) { }
    }
}
