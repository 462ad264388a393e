// Stand-in for the game's ZPackage (binary message buffer) (Valheim is not available here).
using System;
using System.IO;
using System.Text;
using UnityEngine;

public partial class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8);
    }

    public ZPackage(byte[] data) : this() { Load(data); }

    public ZPackage(string base64) : this()
    {
        if (!string.IsNullOrEmpty(base64)) Load(Convert.FromBase64String(base64));
    }

    /// Replaces the content with data and rewinds to the start.
    public void Load(byte[] data)
    {
        Clear();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public void Clear()
    {
        m_stream.Position = 0;
        m_stream.SetLength(0);
    }

    public byte[] GetArray() => m_stream.ToArray();
    public string GetBase64() => Convert.ToBase64String(GetArray());
    public int Size() => (int)m_stream.Length;
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) { m_stream.Position = pos; }

    public void Write(int value) { m_writer.Write(value); }
    public void Write(uint value) { m_writer.Write(value); }
    public void Write(long value) { m_writer.Write(value); }
    public void Write(ulong value) { m_writer.Write(value); }
    public void Write(float value) { m_writer.Write(value); }
    public void Write(double value) { m_writer.Write(value); }
    public void Write(bool value) { m_writer.Write(value); }
    public void Write(byte value) { m_writer.Write(value); }
    public void Write(string value) { m_writer.Write(value ?? string.Empty); }

    /// Length (int) then the bytes.
    public void Write(byte[] array)
    {
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    /// A nested package travels as its whole buffer, whatever its read position.
    public void Write(ZPackage pkg) { Write(pkg.GetArray()); }

    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public ulong ReadULong() => m_reader.ReadUInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public byte ReadByte() => m_reader.ReadByte();
    public string ReadString() => m_reader.ReadString();

    public byte[] ReadByteArray()
    {
        int length = m_reader.ReadInt32();
        if (length < 0 || length > m_stream.Length - m_stream.Position)
            throw new EndOfStreamException("ZPackage: byte array length " + length + " runs past the end");
        return m_reader.ReadBytes(length);
    }

    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
}
