// Stand-in for the game server: binary streams, stream modes and small collection helpers
// (PooledBinaryReader/Writer, StreamModeRead/Write, StreamUtils, PackedBoolArray, ArrayListMP,
// TextureFullArray, GeneratedTextManager). Plain in-memory behaviour.
using System;
using System.Collections.Generic;
using System.IO;

public enum StreamModeRead { Persistency, FromServer, FromClient }
public enum StreamModeWrite { Persistency, ToServer, ToClient }

/// <summary>Forwards every call to a base stream that can be swapped, so a reader or writer can be reused.</summary>
internal sealed class SwappableStream : Stream
{
    public Stream Inner;
    Stream S { get { return Inner ?? throw new InvalidOperationException("no base stream set"); } }
    // Reported as capable while no base stream is set, so a reader or writer can be made first.
    public override bool CanRead => Inner == null || Inner.CanRead;
    public override bool CanSeek => Inner == null || Inner.CanSeek;
    public override bool CanWrite => Inner == null || Inner.CanWrite;
    public override long Length => S.Length;
    public override long Position { get => S.Position; set => S.Position = value; }
    public override void Flush() { Inner?.Flush(); }
    public override int Read(byte[] buffer, int offset, int count) { return S.Read(buffer, offset, count); }
    public override long Seek(long offset, SeekOrigin origin) { return S.Seek(offset, origin); }
    public override void SetLength(long value) { S.SetLength(value); }
    public override void Write(byte[] buffer, int offset, int count) { S.Write(buffer, offset, count); }
}

public class PooledBinaryReader : BinaryReader
{
    private readonly SwappableStream swap;
    public PooledBinaryReader() : this(new SwappableStream()) { }
    private PooledBinaryReader(SwappableStream s) : base(s, System.Text.Encoding.UTF8, true) { swap = s; }
    public void SetBaseStream(Stream _stream) { swap.Inner = _stream; }
}

public class PooledBinaryWriter : BinaryWriter
{
    private readonly SwappableStream swap;
    public PooledBinaryWriter() : this(new SwappableStream()) { }
    private PooledBinaryWriter(SwappableStream s) : base(s, System.Text.Encoding.UTF8, true) { swap = s; }
    public void SetBaseStream(Stream _stream) { swap.Inner = _stream; }
}

/// <summary>Turns a length-less blob into a reader call and back.</summary>
public static class StreamUtils
{
    public static void FromBlob(MemoryStream _blob, Action<PooledBinaryReader> _read)
    {
        using (var copy = new MemoryStream(_blob.ToArray(), false))
        {
            var reader = new PooledBinaryReader();
            reader.SetBaseStream(copy);
            try { _read(reader); } finally { reader.SetBaseStream(null); }
        }
    }

    public static MemoryStream ToBlob(Action<PooledBinaryWriter> _write)
    {
        var ms = new MemoryStream();
        var writer = new PooledBinaryWriter();
        writer.SetBaseStream(ms);
        try { _write(writer); writer.Flush(); } finally { writer.SetBaseStream(null); }
        return new MemoryStream(ms.ToArray(), false);
    }

    internal static void WriteBlob(BinaryWriter _bw, MemoryStream _blob)
    {
        byte[] bytes = _blob == null ? new byte[0] : _blob.ToArray();
        _bw.Write(bytes.Length);
        _bw.Write(bytes);
    }

    internal static MemoryStream ReadBlob(BinaryReader _br)
    {
        int n = _br.ReadInt32();
        if (n < 0) throw new InvalidDataException("negative blob length");
        return new MemoryStream(_br.ReadBytes(n), false);
    }
}

public class PackedBoolArray
{
    private bool[] bits;
    public PackedBoolArray(int _length = 0) { bits = new bool[_length]; }
    public int Length => bits.Length;
    public bool this[int _i] { get => bits[_i]; set => bits[_i] = value; }
}

/// <summary>A growable list with a public backing array.</summary>
public class ArrayListMP<T>
{
    public T[] Items = new T[0];
    public int Count;
    public void Add(T _item)
    {
        if (Count == Items.Length) Array.Resize(ref Items, Math.Max(4, Items.Length * 2));
        Items[Count++] = _item;
    }
    public void Clear() { Count = 0; }
    public T[] ToArray() { var r = new T[Count]; Array.Copy(Items, r, Count); return r; }
}

/// <summary>Paint textures of a block-shaped item.</summary>
public struct TextureFullArray
{
    public long[] values;
    public TextureFullArray(long _fill) { values = new[] { _fill }; }
    public bool IsDefault => values == null || Array.TrueForAll(values, v => v == 0);
}

public static class GeneratedTextManager
{
    public enum BbCodeSupportMode { NotSupported, Supported, SupportedAndStripped }

    /// <summary>Removes [..] codes from a text, as the chat does for SupportedAndStripped.</summary>
    public static string StripBbCode(string _text)
    {
        if (string.IsNullOrEmpty(_text)) return _text;
        var sb = new System.Text.StringBuilder();
        int depth = 0;
        foreach (char c in _text)
        {
            if (c == '[') { depth++; continue; }
            if (c == ']' && depth > 0) { depth--; continue; }
            if (depth == 0) sb.Append(c);
        }
        return sb.ToString();
    }
}
