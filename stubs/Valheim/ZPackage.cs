// Stand-in for the game's ZPackage: a plain stand-in (a binary buffer written and read in order, with base64 form).
using System;
using System.IO;
using System.Text;
using UnityEngine;

public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8, true);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8, true);
    }

    public ZPackage(byte[] data) : this()
    {
        Load(data);
    }

    public ZPackage(string base64) : this()
    {
        if (!string.IsNullOrEmpty(base64)) Load(Convert.FromBase64String(base64));
    }

    public void Load(byte[] data)
    {
        Clear();
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public void Clear()
    {
        m_writer.Flush();
        m_stream.SetLength(0);
        m_stream.Position = 0;
    }

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public string GetBase64() => Convert.ToBase64String(GetArray());
    public int Size() { m_writer.Flush(); return (int)m_stream.Length; }
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) { m_writer.Flush(); m_stream.Position = pos; }

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(ulong data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(byte data) => m_writer.Write(data);
    public void Write(char data) => m_writer.Write(data);
    /// <summary>
    /// A null string is written here as an empty one, while the game's ZPackage hands it straight
    /// to BinaryWriter.Write, which throws ArgumentNullException on null.
    /// </summary>
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(byte[] array)
    {
        // A null array is written here as length 0 with no bytes, while the game's ZPackage reads
        // its Length directly and throws on null.
        array ??= Array.Empty<byte>();
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());
    public void Write(Vector3 v3) { m_writer.Write(v3.x); m_writer.Write(v3.y); m_writer.Write(v3.z); }
    public void Write(Vector2i v2) { m_writer.Write(v2.x); m_writer.Write(v2.y); }
    public void Write(Vector2s v2) { m_writer.Write(v2.x); m_writer.Write(v2.y); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }

    private void Flushed() => m_writer.Flush();

    public int ReadInt() { Flushed(); return m_reader.ReadInt32(); }
    public uint ReadUInt() { Flushed(); return m_reader.ReadUInt32(); }
    public long ReadLong() { Flushed(); return m_reader.ReadInt64(); }
    public ulong ReadULong() { Flushed(); return m_reader.ReadUInt64(); }
    public float ReadSingle() { Flushed(); return m_reader.ReadSingle(); }
    public double ReadDouble() { Flushed(); return m_reader.ReadDouble(); }
    public bool ReadBool() { Flushed(); return m_reader.ReadBoolean(); }
    public byte ReadByte() { Flushed(); return m_reader.ReadByte(); }
    public char ReadChar() { Flushed(); return m_reader.ReadChar(); }
    public string ReadString() { Flushed(); return m_reader.ReadString(); }
    public byte[] ReadByteArray()
    {
        Flushed();
        int count = m_reader.ReadInt32();
        return m_reader.ReadBytes(count);
    }
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public Vector3 ReadVector3()
    {
        Flushed();
        float x = m_reader.ReadSingle(), y = m_reader.ReadSingle(), z = m_reader.ReadSingle();
        return new Vector3(x, y, z);
    }
    public Vector2i ReadVector2i()
    {
        Flushed();
        int x = m_reader.ReadInt32(), y = m_reader.ReadInt32();
        return new Vector2i(x, y);
    }
    public Vector2s ReadVector2s()
    {
        Flushed();
        short x = m_reader.ReadInt16(), y = m_reader.ReadInt16();
        return new Vector2s(x, y);
    }
    public Quaternion ReadQuaternion()
    {
        Flushed();
        float x = m_reader.ReadSingle(), y = m_reader.ReadSingle(), z = m_reader.ReadSingle(), w = m_reader.ReadSingle();
        return new Quaternion(x, y, z, w);
    }
    public ZDOID ReadZDOID()
    {
        Flushed();
        long user = m_reader.ReadInt64();
        uint id = m_reader.ReadUInt32();
        return new ZDOID(user, id);
    }
}
