// Replacement of the SIPSorcery library for this project: the audio part of SDP (RFC 4566) for offer/answer (RFC 3264).
using System.Net;
using System.Text;

namespace SIPSorcery.Net;

/// <summary>One audio media description: connection address, RTP port, payload types with their rtpmap and direction.</summary>
internal sealed class SDP
{
    public const string TelephoneEvent = "telephone-event";

    public IPAddress? Address { get; set; }
    public int Port { get; set; }
    /// <summary>Payload types in the order of the m= line, each with its encoding name ("PCMU", "telephone-event", …).</summary>
    public List<(int PayloadType, string Name)> Formats { get; } = new();
    public string Direction { get; set; } = "sendrecv";

    public int? TelephoneEventPayloadType =>
        Formats.Where(f => f.Name.Equals(TelephoneEvent, StringComparison.OrdinalIgnoreCase)).Select(f => (int?)f.PayloadType).FirstOrDefault();

    /// <summary>The first audio description of an SDP body, or null when it has none.</summary>
    public static SDP? Parse(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        SDP? sdp = null;
        IPAddress? sessionAddress = null;
        bool inAudio = false;
        var names = new Dictionary<int, string>();
        foreach (var raw in body.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (line.Length < 2 || line[1] != '=') continue;
            var value = line[2..];
            switch (line[0])
            {
                case 'm':
                    // Only the first audio m= line is kept: any later m= line, audio or not, ends
                    // the audio section, and its attributes are skipped. The library's SDP parser
                    // keeps every media announcement instead.
                    if (sdp != null) { inAudio = false; break; }
                    var parts = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length < 3 || parts[0] != "audio") { inAudio = false; break; }
                    inAudio = true;
                    sdp = new SDP { Port = int.Parse(parts[1].Split('/')[0]), Address = sessionAddress };
                    foreach (var pt in parts.Skip(3)) if (int.TryParse(pt, out var n)) sdp.Formats.Add((n, ""));
                    break;
                case 'c':
                    var c = value.Split(' ');
                    if (c.Length >= 3 && IPAddress.TryParse(c[2].Split('/')[0], out var address))
                    {
                        if (inAudio && sdp != null) sdp.Address = address; else if (sdp == null) sessionAddress = address;
                    }
                    break;
                case 'a':
                    if (sdp != null && !inAudio) break;
                    if (value.StartsWith("rtpmap:"))
                    {
                        var map = value[7..].Split(' ', 2);
                        if (map.Length == 2 && int.TryParse(map[0], out var pt)) names[pt] = map[1].Split('/')[0];
                    }
                    else if (sdp != null && value is "sendrecv" or "sendonly" or "recvonly" or "inactive")
                    {
                        sdp.Direction = value;
                    }
                    break;
            }
        }
        if (sdp == null) return null;
        for (int i = 0; i < sdp.Formats.Count; i++)
        {
            int pt = sdp.Formats[i].PayloadType;
            sdp.Formats[i] = (pt, names.TryGetValue(pt, out var name) ? name : pt switch { 0 => "PCMU", 8 => "PCMA", _ => "" });
        }
        return sdp;
    }

    /// <summary>Writes a complete SDP body with this audio description.</summary>
    public string ToString(ulong sessionId, int version)
    {
        var ip = Address ?? IPAddress.Loopback;
        var sb = new StringBuilder();
        sb.Append("v=0\r\n");
        sb.Append($"o=- {sessionId} {version} IN IP4 {ip}\r\n");
        sb.Append("s=-\r\n");
        sb.Append($"c=IN IP4 {ip}\r\n");
        sb.Append("t=0 0\r\n");
        sb.Append($"m=audio {Port} RTP/AVP {string.Join(' ', Formats.Select(f => f.PayloadType))}\r\n");
        foreach (var (pt, name) in Formats)
        {
            sb.Append($"a=rtpmap:{pt} {name}/8000\r\n");
            if (name == TelephoneEvent) sb.Append($"a=fmtp:{pt} 0-16\r\n");
        }
        sb.Append($"a={Direction}\r\n");
        return sb.ToString();
    }
}
