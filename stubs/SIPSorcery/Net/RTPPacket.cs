// Replacement of the SIPSorcery library for this project: RTP packet (RFC 3550) without extensions it does not need.
using System.Buffers.Binary;

namespace SIPSorcery.Net;

/// <summary>A version 2 RTP packet with a fixed 12-byte header plus CSRCs and header extension skipped on read.</summary>
public class RTPPacket
{
    public int PayloadType { get; init; }
    public bool Marker { get; init; }
    public ushort SequenceNumber { get; init; }
    public uint Timestamp { get; init; }
    public uint SSRC { get; init; }
    public byte[] Payload { get; init; } = Array.Empty<byte>();

    public byte[] GetBytes()
    {
        var buffer = new byte[12 + Payload.Length];
        buffer[0] = 0x80;
        buffer[1] = (byte)((Marker ? 0x80 : 0) | (PayloadType & 0x7F));
        BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(2), SequenceNumber);
        BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(4), Timestamp);
        BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(8), SSRC);
        Payload.CopyTo(buffer, 12);
        return buffer;
    }

    /// <summary>Parses an RTP packet; null for anything that is not RTP version 2 or is RTCP (types 200–204).</summary>
    public static RTPPacket? Parse(ReadOnlySpan<byte> data)
    {
        if (data.Length < 12 || data[0] >> 6 != 2) return null;
        int payloadType = data[1] & 0x7F;
        if (data[1] >= 200 && data[1] <= 204) return null;
        int offset = 12 + 4 * (data[0] & 0x0F);
        if ((data[0] & 0x10) != 0)
        {
            if (data.Length < offset + 4) return null;
            offset += 4 + 4 * BinaryPrimitives.ReadUInt16BigEndian(data.Slice(offset + 2));
        }
        int end = data.Length;
        if ((data[0] & 0x20) != 0 && end > offset) end -= data[end - 1];
        if (end < offset) return null;
        return new RTPPacket
        {
            PayloadType = payloadType,
            Marker = (data[1] & 0x80) != 0,
            SequenceNumber = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(2)),
            Timestamp = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(4)),
            SSRC = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(8)),
            Payload = data[offset..end].ToArray()
        };
    }
}
