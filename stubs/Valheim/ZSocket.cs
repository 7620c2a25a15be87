// Stand-in for the game's ZSocket: a plain stand-in (a TCP connection carrying whole packages, each sent with its length; polled each frame, never blocking).
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

/// <summary>
/// Carries whole ZPackages over a non-blocking TCP socket, each prefixed by its length in four
/// bytes: Send queues one and Flush writes what the socket takes, and Recv gathers the available
/// bytes and returns one complete package or null. An error closes it for good.
/// </summary>
public class ZSocket
{
    public Socket m_socket;
    private readonly List<byte> m_received = new List<byte>();
    private readonly List<byte> m_toSend = new List<byte>();
    private readonly byte[] m_buffer = new byte[65536];
    private bool m_closed;

    public ZSocket(Socket socket)
    {
        m_socket = socket;
        m_socket.NoDelay = true;
        m_socket.Blocking = false;
    }

    // Null when nobody listens there (yet).
    public static ZSocket Connect(IPEndPoint at)
    {
        Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        try
        {
            socket.Connect(at);
            return new ZSocket(socket);
        }
        catch (SocketException)
        {
            socket.Dispose();
            return null;
        }
    }

    public bool IsConnected() => !m_closed;

    public void Send(ZPackage pkg)
    {
        if (m_closed) return;
        byte[] data = pkg.GetArray();
        m_toSend.AddRange(BitConverter.GetBytes(data.Length));
        m_toSend.AddRange(data);
        Flush();
    }

    public void Flush()
    {
        if (m_closed || m_toSend.Count == 0) return;
        try
        {
            int sent = m_socket.Send(m_toSend.ToArray(), SocketFlags.None, out SocketError error);
            if (error != SocketError.Success && error != SocketError.WouldBlock) { Close(); return; }
            if (sent > 0) m_toSend.RemoveRange(0, sent);
        }
        catch (Exception) { Close(); }
    }

    // The next whole package that came, or null.
    public ZPackage Recv()
    {
        if (!m_closed)
        {
            try
            {
                // Readable with nothing to read: the other end closed.
                if (m_socket.Poll(0, SelectMode.SelectRead) && m_socket.Available == 0) Close();
                else
                    while (m_socket.Available > 0)
                    {
                        int n = m_socket.Receive(m_buffer, SocketFlags.None, out SocketError error);
                        if (error != SocketError.Success || n <= 0) break;
                        m_received.AddRange(new ArraySegment<byte>(m_buffer, 0, n));
                    }
            }
            catch (Exception) { Close(); }
        }
        if (m_received.Count < 4) return null;
        int length = BitConverter.ToInt32(m_received.GetRange(0, 4).ToArray(), 0);
        if (m_received.Count < 4 + length) return null;
        byte[] data = m_received.GetRange(4, length).ToArray();
        m_received.RemoveRange(0, 4 + length);
        return new ZPackage(data);
    }

    public void Close()
    {
        if (m_closed) return;
        m_closed = true;
        try { m_socket.Shutdown(SocketShutdown.Both); } catch (Exception) { }
        m_socket.Dispose();
    }
}
