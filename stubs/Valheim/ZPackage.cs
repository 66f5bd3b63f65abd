// Stand-in for the game's ZPackage (a byte buffer for saved and sent data) and Vector2i (a grid
// position). Own code written from what the plug-in and the other stand-ins call; own format.
using System;
using System.IO;
using System.Text;

[Serializable]
public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);
    public override int GetHashCode() => x * 73856093 ^ y * 19349663;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

/// <summary>A growable byte buffer with a read position; values are read back in the order written.</summary>
public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
        : this(new byte[0])
    {
    }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8, true);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8, true);
    }

    public ZPackage(string base64)
        : this(string.IsNullOrEmpty(base64) ? new byte[0] : Convert.FromBase64String(base64))
    {
    }

    public int Size() => (int)m_stream.Length;
    public int GetPos() => m_readPos;
    public void SetPos(int pos) => m_readPos = pos;
    public byte[] GetArray() => m_stream.ToArray();
    public string GetBase64() => Convert.ToBase64String(GetArray());

    // Writes always append, whatever was read before.
    private BinaryWriter Writer()
    {
        m_stream.Seek(0, SeekOrigin.End);
        return m_writer;
    }

    public void Write(int value) => Writer().Write(value);
    public void Write(float value) => Writer().Write(value);
    public void Write(bool value) => Writer().Write(value);
    public void Write(string value) => Writer().Write(value ?? "");
    public void Write(Vector2i value)
    {
        Writer().Write(value.x);
        m_writer.Write(value.y);
    }

    // Reads continue from the read position, which writes do not move.
    private int m_readPos;
    private BinaryReader Reader()
    {
        m_stream.Position = m_readPos;
        return m_reader;
    }
    private T Done<T>(T value)
    {
        m_readPos = (int)m_stream.Position;
        return value;
    }

    public int ReadInt() => Done(Reader().ReadInt32());
    public float ReadSingle() => Done(Reader().ReadSingle());
    public bool ReadBool() => Done(Reader().ReadBoolean());
    public string ReadString() => Done(Reader().ReadString());
    public Vector2i ReadVector2i() => Done(new Vector2i(Reader().ReadInt32(), m_reader.ReadInt32()));
}
