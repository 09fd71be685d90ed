// Stand-in for FishNet (FishNet.Runtime, FishNet.Serializing): Writer and Reader over a real byte buffer
// (little-endian; strings as an Int32 UTF-8 byte length, -1 for null, then the bytes) and the registries of custom
// serializers that the mod fills with SetWrite/SetRead.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using FishNet.Managing;
using UnityEngine;

namespace FishNet.Serializing {
  public class Writer {
    byte[] _buf = new byte[64];
    public int Length { get; private set; }

    Span<byte> Take(int n) {
      if (Length + n > _buf.Length) Array.Resize(ref _buf, Math.Max(_buf.Length * 2, Length + n));
      var s = _buf.AsSpan(Length, n);
      Length += n;
      return s;
    }

    public ArraySegment<byte> GetArraySegment() => new(_buf, 0, Length);
    public void WriteByte(byte value) => Take(1)[0] = value;
    public void WriteBoolean(bool value) => WriteByte(value ? (byte)1 : (byte)0);
    public void WriteInt32(int value) => BinaryPrimitives.WriteInt32LittleEndian(Take(4), value);
    public void WriteSingle(float value) => BinaryPrimitives.WriteSingleLittleEndian(Take(4), value);
    public void WriteString(string value) {
      if (value == null) { WriteInt32(-1); return; }
      var b = Encoding.UTF8.GetBytes(value);
      WriteInt32(b.Length);
      b.CopyTo(Take(b.Length));
    }
    public void WriteVector3(Vector3 value) { WriteSingle(value.x); WriteSingle(value.y); WriteSingle(value.z); }
  }

  public class Reader {
    readonly byte[] _buf;
    public int Position { get; private set; }
    public int Remaining => _buf.Length - Position;
    public NetworkManager NetworkManager { get; }

    public Reader(byte[] bytes, NetworkManager networkManager) { _buf = bytes; NetworkManager = networkManager; }

    ReadOnlySpan<byte> Take(int n) {
      if (n > Remaining) throw new EndOfStreamException($"Read of {n} bytes at {Position} passes the end of a {_buf.Length}-byte message.");
      var s = _buf.AsSpan(Position, n);
      Position += n;
      return s;
    }

    public byte ReadByte() => Take(1)[0];
    public bool ReadBoolean() => ReadByte() != 0;
    public int ReadInt32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
    public float ReadSingle() => BinaryPrimitives.ReadSingleLittleEndian(Take(4));
    public string ReadString() {
      int n = ReadInt32();
      return n < 0 ? null : Encoding.UTF8.GetString(Take(n));
    }
    public Vector3 ReadVector3() => new(ReadSingle(), ReadSingle(), ReadSingle());
  }

  public static class GenericWriter<T> {
    public static Action<Writer, T> Write { get; private set; }
    public static void SetWrite(Action<Writer, T> value) => Write = value;
  }

  public static class GenericReader<T> {
    public static Func<Reader, T> Read { get; private set; }
    public static void SetRead(Func<Reader, T> value) => Read = value;
  }
}

// src only has `using FishNet.Serializing.Helping;`: this attribute is here so that namespace exists.
namespace FishNet.Serializing.Helping {
  public class NotSerializerAttribute : Attribute {}
}
