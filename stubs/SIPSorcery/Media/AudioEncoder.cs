// Replacement of the SIPSorcery library for this project: G.711 µ-law (PCMU) and A-law (PCMA) codec.
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Media;

/// <summary>Encodes 16-bit PCM to G.711 and back (ITU-T G.711, 8000 Hz).</summary>
public class AudioEncoder
{
    internal static readonly AudioFormat Pcmu = new(AudioCodecsEnum.PCMU, 0, 8000, 8000);
    internal static readonly AudioFormat Pcma = new(AudioCodecsEnum.PCMA, 8, 8000, 8000);

    /// <summary>The formats this encoder handles, in order of preference.</summary>
    public List<AudioFormat> SupportedFormats { get; } = new() { Pcmu, Pcma };

    /// <summary>
    /// Only PCMU and PCMA are encoded or decoded here, at one byte per 16-bit sample; any other
    /// codec, G722 included, throws ArgumentException. The library's AudioEncoder also handles G722
    /// and offers more formats than the two in SupportedFormats.
    /// </summary>
    public byte[] EncodeAudio(short[] pcm, AudioFormat format)
    {
        var output = new byte[pcm.Length];
        for (int i = 0; i < pcm.Length; i++)
        {
            output[i] = format.Codec switch
            {
                AudioCodecsEnum.PCMU => MuLawEncode(pcm[i]),
                AudioCodecsEnum.PCMA => ALawEncode(pcm[i]),
                _ => throw new ArgumentException($"Codec {format.Codec} is not supported by this encoder.", nameof(format))
            };
        }
        return output;
    }

    public short[] DecodeAudio(byte[] encoded, AudioFormat format)
    {
        var output = new short[encoded.Length];
        for (int i = 0; i < encoded.Length; i++)
        {
            output[i] = format.Codec switch
            {
                AudioCodecsEnum.PCMU => MuLawDecode(encoded[i]),
                AudioCodecsEnum.PCMA => ALawDecode(encoded[i]),
                _ => throw new ArgumentException($"Codec {format.Codec} is not supported by this encoder.", nameof(format))
            };
        }
        return output;
    }

    private const int MuLawBias = 0x84;
    private const int MuLawClip = 32635;

    private static byte MuLawEncode(short sample)
    {
        int s = sample;
        int sign = (s >> 8) & 0x80;
        if (sign != 0) s = -s;
        if (s > MuLawClip) s = MuLawClip;
        s += MuLawBias;
        int exponent = 7;
        for (int mask = 0x4000; (s & mask) == 0 && exponent > 0; mask >>= 1) exponent--;
        int mantissa = (s >> (exponent + 3)) & 0x0F;
        return (byte)~(sign | (exponent << 4) | mantissa);
    }

    private static short MuLawDecode(byte value)
    {
        int u = ~value & 0xFF;
        int sign = u & 0x80, exponent = (u >> 4) & 0x07, mantissa = u & 0x0F;
        int magnitude = (((mantissa << 3) + MuLawBias) << exponent) - MuLawBias;
        return (short)(sign != 0 ? -magnitude : magnitude);
    }

    private static byte ALawEncode(short sample)
    {
        int s = sample;
        int sign = s >= 0 ? 0x80 : 0x00;
        if (s < 0) s = s == short.MinValue ? short.MaxValue : -s;
        s >>= 3; // 13-bit magnitude
        byte code;
        if (s < 32)
        {
            code = (byte)(s >> 1);
        }
        else
        {
            int exponent = 1;
            for (int v = s >> 5; v > 1 && exponent < 7; v >>= 1) exponent++;
            code = (byte)((exponent << 4) | ((s >> exponent) & 0x0F));
        }
        return (byte)((sign | code) ^ 0x55);
    }

    private static short ALawDecode(byte value)
    {
        int a = value ^ 0x55;
        int exponent = (a >> 4) & 0x07, mantissa = a & 0x0F;
        int magnitude = exponent == 0 ? (mantissa << 4) + 8 : ((mantissa << 4) + 0x108) << (exponent - 1);
        return (short)((a & 0x80) != 0 ? magnitude : -magnitude);
    }
}
