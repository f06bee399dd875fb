// Replacement of the SIPSorcery library for this project: SIP messages (RFC 3261) — URIs, headers,
// requests and responses, parsed from and written to their text form.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SIPSorcery.SIP;

/// <summary>
/// This stub has only UDP and TCP; the library's enum also lists tls, ws and wss.
/// </summary>
public enum SIPProtocolsEnum { udp, tcp }

/// <summary>
/// This stub has only these nine methods, so a method such as SUBSCRIBE, MESSAGE, INFO, PRACK or
/// UPDATE parses to UNKNOWN here, while the library's enum names them.
/// </summary>
public enum SIPMethodsEnum { UNKNOWN, INVITE, ACK, BYE, CANCEL, OPTIONS, REGISTER, REFER, NOTIFY }

/// <summary>
/// This stub names only these nine codes, while the library's enum names the standard status codes,
/// such as NotFound (404); a cast of any other number gives an unnamed value here.
/// </summary>
public enum SIPResponseStatusCodesEnum
{
    Trying = 100,
    Ringing = 180,
    Ok = 200,
    CallLegTransactionDoesNotExist = 481,
    BusyHere = 486,
    RequestTerminated = 487,
    NotAcceptableHere = 488,
    NotImplemented = 501,
    Decline = 603,
}

/// <summary>A transport address: protocol, IP address and port.</summary>
public sealed record SIPEndPoint(SIPProtocolsEnum Protocol, IPAddress Address, int Port)
{
    internal IPEndPoint GetIPEndPoint() => new(Address, Port);
    public override string ToString() => $"{Protocol}:{(Address.AddressFamily == AddressFamily.InterNetworkV6 ? $"[{Address}]" : Address.ToString())}:{Port}";
}

/// <summary>A sip: URI: user, host[:port] and any ;parameters kept as written.</summary>
public class SIPURI
{
    public string Scheme { get; set; } = "sip";
    public string? User { get; set; }
    /// <summary>Host with its port when it has one, e.g. "127.0.0.1:5070".</summary>
    public string Host { get; set; } = "";
    public string Parameters { get; set; } = "";

    public static SIPURI ParseSIPURI(string uri)
    {
        var text = uri.Trim().Trim('<', '>');
        int colon = text.IndexOf(':');
        if (colon <= 0) throw new FormatException($"Not a SIP URI: {uri}");
        var result = new SIPURI { Scheme = text[..colon].ToLowerInvariant() };
        var rest = text[(colon + 1)..];
        int headers = rest.IndexOf('?');
        if (headers >= 0) rest = rest[..headers];
        int at = rest.LastIndexOf('@');
        if (at >= 0) { result.User = rest[..at]; rest = rest[(at + 1)..]; }
        int semi = rest.IndexOf(';');
        if (semi >= 0) { result.Parameters = rest[semi..]; rest = rest[..semi]; }
        if (rest.Length == 0) throw new FormatException($"SIP URI without host: {uri}");
        result.Host = rest;
        return result;
    }

    /// <summary>The host without the port.</summary>
    internal string HostName => SplitHost(Host).Host;
    /// <summary>The port, or 5060 when none is written.</summary>
    internal int Port => SplitHost(Host).Port;

    internal static (string Host, int Port) SplitHost(string hostPort)
    {
        if (hostPort.StartsWith('['))
        {
            int close = hostPort.IndexOf(']');
            return (hostPort[1..close], close + 2 < hostPort.Length ? int.Parse(hostPort[(close + 2)..]) : 5060);
        }
        int colon = hostPort.LastIndexOf(':');
        return colon > 0 ? (hostPort[..colon], int.Parse(hostPort[(colon + 1)..])) : (hostPort, 5060);
    }

    /// <summary>Resolves the host (DNS A record preferred) to a UDP end point.</summary>
    internal SIPEndPoint Resolve() => ResolveHost(Host);

    internal static SIPEndPoint ResolveHost(string hostPort)
    {
        var (host, port) = SplitHost(hostPort);
        if (!IPAddress.TryParse(host, out var address))
        {
            var addresses = Dns.GetHostAddresses(host);
            address = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses.First();
        }
        return new SIPEndPoint(SIPProtocolsEnum.udp, address, port);
    }

    public override string ToString() => $"{Scheme}:{(User != null ? User + "@" : "")}{Host}{Parameters}";
}

/// <summary>A name-addr header value ("Name" &lt;uri&gt;;params) as used by From, To and Contact.</summary>
internal sealed class SIPNameAddr
{
    public string? Name;
    public SIPURI URI = new();
    public Dictionary<string, string?> Parameters = new(StringComparer.OrdinalIgnoreCase);

    public static SIPNameAddr Parse(string value)
    {
        var result = new SIPNameAddr();
        string paramText;
        int lt = value.IndexOf('<');
        if (lt >= 0)
        {
            int gt = value.IndexOf('>', lt);
            var name = value[..lt].Trim().Trim('"');
            result.Name = name.Length > 0 ? name : null;
            result.URI = SIPURI.ParseSIPURI(value[(lt + 1)..gt]);
            paramText = value[(gt + 1)..];
        }
        else
        {
            int semi = value.IndexOf(';');
            result.URI = SIPURI.ParseSIPURI(semi >= 0 ? value[..semi] : value);
            paramText = semi >= 0 ? value[semi..] : "";
        }
        foreach (var p in paramText.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            int eq = p.IndexOf('=');
            if (eq < 0) result.Parameters[p] = null; else result.Parameters[p[..eq].Trim()] = p[(eq + 1)..].Trim().Trim('"');
        }
        return result;
    }

    public string ToString(string? tag) =>
        (Name != null ? $"\"{Name}\" " : "") + $"<{URI}>" +
        string.Concat(Parameters.Where(p => !p.Key.Equals("tag", StringComparison.OrdinalIgnoreCase)).Select(p => p.Value == null ? $";{p.Key}" : $";{p.Key}={p.Value}")) +
        (tag != null ? $";tag={tag}" : "");
}

public class SIPFromHeader
{
    internal SIPNameAddr Value;
    internal SIPFromHeader(SIPNameAddr value) => Value = value;
    public SIPURI FromURI => Value.URI;
    public string? FromTag { get; set; }
    public override string ToString() => Value.ToString(FromTag);
}

public class SIPToHeader
{
    internal SIPNameAddr Value;
    internal SIPToHeader(SIPNameAddr value) => Value = value;
    public SIPURI ToURI => Value.URI;
    public string? ToTag { get; set; }
    public override string ToString() => Value.ToString(ToTag);
}

/// <summary>A Via header: sent-by, branch, and the rport/received parameters of RFC 3581.</summary>
public class SIPViaHeader
{
    public string Transport { get; set; } = "UDP";
    public string SentBy { get; set; } = "";
    public string Branch { get; set; } = "";
    public string? Received { get; set; }
    /// <summary>Present without value in a request asking for rport; the source port once a server filled it in.</summary>
    public bool RPortRequested { get; set; }
    public int? RPort { get; set; }
    internal List<string> OtherParameters { get; } = new();

    internal static SIPViaHeader Parse(string value)
    {
        var parts = value.Split(';', StringSplitOptions.TrimEntries);
        var proto = parts[0].Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries);
        var via = new SIPViaHeader { Transport = proto[0].Split('/').Last(), SentBy = proto.Length > 1 ? proto[1].Trim() : "" };
        foreach (var p in parts.Skip(1))
        {
            int eq = p.IndexOf('=');
            var key = eq < 0 ? p : p[..eq];
            var val = eq < 0 ? null : p[(eq + 1)..];
            switch (key.ToLowerInvariant())
            {
                case "branch": via.Branch = val ?? ""; break;
                case "received": via.Received = val; break;
                case "rport": via.RPortRequested = true; via.RPort = int.TryParse(val, out var port) ? port : null; break;
                default: if (p.Length > 0) via.OtherParameters.Add(p); break;
            }
        }
        return via;
    }

    public override string ToString() =>
        $"SIP/2.0/{Transport} {SentBy};branch={Branch}" +
        (Received != null ? $";received={Received}" : "") +
        (RPortRequested ? (RPort.HasValue ? $";rport={RPort}" : ";rport") : "") +
        string.Concat(OtherParameters.Select(p => ";" + p));
}

public class SIPContactHeader
{
    internal SIPNameAddr Value;
    internal SIPContactHeader(SIPNameAddr value) => Value = value;
    public SIPURI ContactURI => Value.URI;
    /// <summary>The expires parameter, when present.</summary>
    public int? Expires => Value.Parameters.TryGetValue("expires", out var e) && int.TryParse(e, out var v) ? v : null;
    public override string ToString() => Value.ToString(null);
}

public class SIPHeader
{
    public List<SIPViaHeader> Vias { get; } = new();
    public SIPFromHeader From { get; set; } = new(new SIPNameAddr());
    public SIPToHeader To { get; set; } = new(new SIPNameAddr());
    public string CallId { get; set; } = "";
    public int CSeq { get; set; }
    /// <summary>Method name of the CSeq header as written (kept as text so unknown methods echo back).</summary>
    public string CSeqMethod { get; set; } = "";
    public List<SIPContactHeader> Contact { get; } = new();
    public List<string> RecordRoutes { get; } = new();
    public List<string> Routes { get; } = new();
    public int MaxForwards { get; set; } = 70;
    public string? ContentType { get; set; }
    public string? Supported { get; set; }
    public string? Require { get; set; }
    public int? Expires { get; set; }
    public string? WWWAuthenticate { get; set; }
    public string? ProxyAuthenticate { get; set; }
    public string? Authorization { get; set; }
    public string? ProxyAuthorization { get; set; }
    public string? ReferTo { get; set; }
    /// <summary>Headers this class does not model, as "Name: value" lines, written out unchanged.</summary>
    public List<string> UnknownHeaders { get; } = new();

    private static readonly Dictionary<string, string> CompactForms = new()
    {
        ["v"] = "via", ["f"] = "from", ["t"] = "to", ["i"] = "call-id", ["m"] = "contact", ["l"] = "content-length",
        ["c"] = "content-type", ["k"] = "supported", ["r"] = "refer-to"
    };

    /// <summary>Splits a header value on commas that are outside quotes and angle brackets.</summary>
    private static IEnumerable<string> SplitList(string value)
    {
        int depth = 0, start = 0;
        bool quoted = false;
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            if (c == '"') quoted = !quoted;
            else if (!quoted && c == '<') depth++;
            else if (!quoted && c == '>') depth--;
            else if (!quoted && depth == 0 && c == ',') { yield return value[start..i].Trim(); start = i + 1; }
        }
        if (value[start..].Trim().Length > 0) yield return value[start..].Trim();
    }

    internal void Add(string name, string value)
    {
        var key = name.Trim().ToLowerInvariant();
        if (CompactForms.TryGetValue(key, out var full)) key = full;
        switch (key)
        {
            case "via": Vias.AddRange(SplitList(value).Select(SIPViaHeader.Parse)); break;
            case "from": var f = SIPNameAddr.Parse(value); From = new SIPFromHeader(f) { FromTag = Tag(f) }; break;
            case "to": var t = SIPNameAddr.Parse(value); To = new SIPToHeader(t) { ToTag = Tag(t) }; break;
            case "call-id": CallId = value; break;
            case "cseq":
                var cseq = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                CSeq = int.Parse(cseq[0]);
                CSeqMethod = cseq.Length > 1 ? cseq[1] : "";
                break;
            case "contact": if (value != "*") Contact.AddRange(SplitList(value).Select(v => new SIPContactHeader(SIPNameAddr.Parse(v)))); break;
            case "record-route": RecordRoutes.AddRange(SplitList(value)); break;
            case "route": Routes.AddRange(SplitList(value)); break;
            case "max-forwards": MaxForwards = int.Parse(value); break;
            case "content-type": ContentType = value; break;
            case "supported": Supported = value; break;
            case "require": Require = value; break;
            case "expires": Expires = int.TryParse(value, out var e) ? e : null; break;
            case "www-authenticate": WWWAuthenticate = value; break;
            case "proxy-authenticate": ProxyAuthenticate = value; break;
            case "authorization": Authorization = value; break;
            case "proxy-authorization": ProxyAuthorization = value; break;
            case "refer-to": ReferTo = value; break;
            case "content-length": break;
            // Headers the library models as properties of their own, such as User-Agent, Allow or
            // Event, end up here as raw "Name: value" lines in this stub.
            default: UnknownHeaders.Add($"{name.Trim()}: {value}"); break;
        }
    }

    private static string? Tag(SIPNameAddr value)
    {
        value.Parameters.Remove("tag", out var tag);
        return tag;
    }

    internal void Write(StringBuilder sb, bool isRequest, int contentLength)
    {
        foreach (var via in Vias) sb.Append("Via: ").Append(via).Append("\r\n");
        foreach (var route in Routes) sb.Append("Route: ").Append(route).Append("\r\n");
        foreach (var route in RecordRoutes) sb.Append("Record-Route: ").Append(route).Append("\r\n");
        sb.Append("From: ").Append(From).Append("\r\n");
        sb.Append("To: ").Append(To).Append("\r\n");
        sb.Append("Call-ID: ").Append(CallId).Append("\r\n");
        sb.Append($"CSeq: {CSeq} {CSeqMethod}\r\n");
        foreach (var contact in Contact) sb.Append("Contact: ").Append(contact).Append("\r\n");
        if (isRequest) sb.Append($"Max-Forwards: {MaxForwards}\r\n");
        void Line(string name, object? value) { if (value != null) sb.Append(name).Append(": ").Append(value).Append("\r\n"); }
        Line("Expires", Expires);
        Line("WWW-Authenticate", WWWAuthenticate);
        Line("Proxy-Authenticate", ProxyAuthenticate);
        Line("Authorization", Authorization);
        Line("Proxy-Authorization", ProxyAuthorization);
        Line("Refer-To", ReferTo);
        Line("Supported", string.IsNullOrEmpty(Supported) ? null : Supported);
        Line("Require", string.IsNullOrEmpty(Require) ? null : Require);
        foreach (var line in UnknownHeaders) sb.Append(line).Append("\r\n");
        Line("Content-Type", ContentType);
        sb.Append($"Content-Length: {contentLength}\r\n\r\n");
    }
}

/// <summary>What requests and responses share: headers, body, and the end points they came in on or go out to.</summary>
public abstract class SIPMessage
{
    public SIPHeader Header { get; set; } = new();
    public string? Body { get; set; }
    /// <summary>The far end: where a received message came from, or where a response goes.</summary>
    internal SIPEndPoint? RemoteSIPEndPoint { get; set; }
    /// <summary>The channel end point a received message arrived on.</summary>
    internal SIPEndPoint? LocalSIPEndPoint { get; set; }

    protected abstract string FirstLine();

    public override string ToString()
    {
        var body = Body ?? "";
        var sb = new StringBuilder(FirstLine()).Append("\r\n");
        Header.Write(sb, this is SIPRequest, Encoding.UTF8.GetByteCount(body));
        return sb.Append(body).ToString();
    }

    internal byte[] GetBytes() => Encoding.UTF8.GetBytes(ToString());

    /// <summary>Parses one message from a datagram; null when the text is not a SIP message.</summary>
    internal static SIPMessage? Parse(byte[] data, int length)
    {
        var text = Encoding.UTF8.GetString(data, 0, length);
        int headerEnd = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        if (headerEnd < 0) return null;
        var lines = text[..headerEnd].Replace("\r\n ", " ").Replace("\r\n\t", " ").Split("\r\n");
        var first = lines[0].Split(' ', 3);
        if (first.Length < 3) return null;
        SIPMessage message;
        if (first[0].StartsWith("SIP/", StringComparison.Ordinal))
        {
            message = new SIPResponse { StatusCode = int.Parse(first[1]), ReasonPhrase = first[2] };
        }
        else
        {
            if (!first[2].StartsWith("SIP/", StringComparison.Ordinal)) return null;
            message = new SIPRequest(first[0], SIPURI.ParseSIPURI(first[1]));
        }
        foreach (var line in lines.Skip(1))
        {
            int colon = line.IndexOf(':');
            if (colon > 0) message.Header.Add(line[..colon], line[(colon + 1)..].Trim());
        }
        // This stub ignores Content-Length and takes everything after the blank line as the body,
        // whereas the library sizes the body by Content-Length.
        var body = text[(headerEnd + 4)..];
        message.Body = body.Length > 0 ? body : null;
        return message;
    }
}

public class SIPRequest : SIPMessage
{
    /// <summary>The method as written, e.g. "INFO" when <see cref="Method"/> is UNKNOWN.</summary>
    internal string MethodName { get; }
    public SIPMethodsEnum Method { get; }
    public SIPURI URI { get; set; }

    internal SIPRequest(string methodName, SIPURI uri)
    {
        MethodName = methodName;
        Method = Enum.TryParse<SIPMethodsEnum>(methodName, false, out var m) ? m : SIPMethodsEnum.UNKNOWN;
        URI = uri;
    }

    internal SIPRequest(SIPMethodsEnum method, SIPURI uri) : this(method.ToString(), uri) { }

    protected override string FirstLine() => $"{MethodName} {URI} SIP/2.0";
}

public class SIPResponse : SIPMessage
{
    public int StatusCode { get; set; }
    public string ReasonPhrase { get; set; } = "";

    protected override string FirstLine() => $"SIP/2.0 {StatusCode} {ReasonPhrase}";

    /// <summary>
    /// A response to <paramref name="request"/>: Via, From, To, Call-ID and CSeq copied, a To tag added
    /// to anything but 100, addressed back to where the request came from.
    /// </summary>
    public static SIPResponse GetResponse(SIPRequest request, SIPResponseStatusCodesEnum status, string? reasonPhrase)
    {
        var response = new SIPResponse
        {
            StatusCode = (int)status,
            ReasonPhrase = reasonPhrase ?? DefaultReason(status),
            RemoteSIPEndPoint = request.RemoteSIPEndPoint,
            LocalSIPEndPoint = request.LocalSIPEndPoint,
        };
        var h = response.Header;
        h.Vias.AddRange(request.Header.Vias);
        h.From = request.Header.From;
        h.To = new SIPToHeader(request.Header.To.Value) { ToTag = request.Header.To.ToTag ?? (status == SIPResponseStatusCodesEnum.Trying ? null : CallProperties.NewTag()) };
        h.CallId = request.Header.CallId;
        h.CSeq = request.Header.CSeq;
        h.CSeqMethod = request.Header.CSeqMethod;
        return response;
    }

    private static string DefaultReason(SIPResponseStatusCodesEnum status) => status switch
    {
        SIPResponseStatusCodesEnum.Ok => "OK",
        SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist => "Call/Transaction Does Not Exist",
        SIPResponseStatusCodesEnum.BusyHere => "Busy Here",
        SIPResponseStatusCodesEnum.RequestTerminated => "Request Terminated",
        SIPResponseStatusCodesEnum.NotAcceptableHere => "Not Acceptable Here",
        SIPResponseStatusCodesEnum.NotImplemented => "Not Implemented",
        _ => status.ToString(),
    };
}

/// <summary>Random identifiers for tags, branches and Call-IDs.</summary>
internal static class CallProperties
{
    public const string MagicCookie = "z9hG4bK";
    public static string NewTag() => Convert.ToHexString(Guid.NewGuid().ToByteArray(), 0, 5).ToLowerInvariant();
    public static string NewBranch() => MagicCookie + Guid.NewGuid().ToString("N")[..16];
    public static string NewCallId() => Guid.NewGuid().ToString("N");
}
