// Part of the SQL Server stand-in: TDS packets (8-byte header, then payload) and the
// stream that carries the TLS handshake inside PRELOGIN packets, as TDS 7.x does.
using System.Buffers.Binary;

namespace SqlServerStandIn;

public static class TdsPacket
{
    public const byte PreLogin = 0x12;
    public const byte Reply = 0x04;
    private const int MaxPayload = 4096 - 8;

    /// <summary>Reads one whole message (packets up to the one marked end of message); null when the connection closed.</summary>
    public static (byte Type, byte[] Payload)? ReadMessage(Stream stream)
    {
        using MemoryStream payload = new();
        byte type;
        byte status;
        do
        {
            byte[] header = new byte[8];
            if (stream.ReadAtLeast(header, 8, throwOnEndOfStream: false) < 8) return null;
            // Each packet's type is taken as read, and its header length is not checked against
            // the 8-byte minimum that TDS sets, so only the last packet's type is returned.
            type = header[0];
            status = header[1];
            byte[] data = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            stream.ReadExactly(data);
            payload.Write(data);
        } while ((status & 0x01) == 0);
        return (type, payload.ToArray());
    }

    public static void WriteMessage(Stream stream, byte type, ReadOnlySpan<byte> payload)
    {
        int offset = 0;
        byte packetId = 1;
        do
        {
            int length = Math.Min(MaxPayload, payload.Length - offset);
            byte[] packet = new byte[length + 8];
            packet[0] = type;
            packet[1] = (byte)(offset + length == payload.Length ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            packet[6] = packetId++;
            payload.Slice(offset, length).CopyTo(packet.AsSpan(8));
            stream.Write(packet);
            offset += length;
        } while (offset < payload.Length);
        stream.Flush();
    }
}

/// <summary>Carries TLS records in PRELOGIN packets until the handshake is done, then passes them through.</summary>
public sealed class TdsHandshakeStream(Stream inner) : Stream
{
    private byte[] _payload = [];
    private int _offset;

    public bool HandshakeDone { get; set; }

    public override int Read(byte[] buffer, int offset, int count)
    {
        if (HandshakeDone) return inner.Read(buffer, offset, count);
        if (_offset == _payload.Length)
        {
            (byte Type, byte[] Payload)? message = TdsPacket.ReadMessage(inner);
            // The message type is not checked, so a message that is not PRELOGIN is still passed
            // to TLS as handshake data.
            if (message == null) return 0;
            _payload = message.Value.Payload;
            _offset = 0;
        }
        int length = Math.Min(count, _payload.Length - _offset);
        Array.Copy(_payload, _offset, buffer, offset, length);
        _offset += length;
        return length;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        if (HandshakeDone) inner.Write(buffer, offset, count);
        else TdsPacket.WriteMessage(inner, TdsPacket.PreLogin, buffer.AsSpan(offset, count));
    }

    public override void Flush() => inner.Flush();
    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
