// Replacement of the SIPSorcery library for this project: HTTP digest authentication for SIP
// (RFC 2617 / RFC 3261 §22), MD5 with and without qop=auth.
using System.Security.Cryptography;
using System.Text;

namespace SIPSorcery.SIP;

internal static class SIPDigest
{
    /// <summary>
    /// Answers the challenge of a 401 or 407 by setting Authorization or Proxy-Authorization on
    /// <paramref name="request"/>. False when the response carries no MD5 digest challenge.
    /// </summary>
    public static bool Authenticate(SIPRequest request, SIPResponse challenge, string user, string password)
    {
        bool proxy = challenge.StatusCode == 407;
        var header = proxy ? challenge.Header.ProxyAuthenticate : challenge.Header.WWWAuthenticate;
        if (header == null || !header.TrimStart().StartsWith("Digest", StringComparison.OrdinalIgnoreCase)) return false;
        var p = ParseParameters(header.TrimStart()[6..]);
        var algorithm = p.GetValueOrDefault("algorithm") ?? "MD5";
        if (!algorithm.Equals("MD5", StringComparison.OrdinalIgnoreCase) || !p.TryGetValue("nonce", out var nonce)) return false;
        var realm = p.GetValueOrDefault("realm") ?? "";
        var uri = request.URI.ToString();
        var ha1 = Md5($"{user}:{realm}:{password}");
        var ha2 = Md5($"{request.MethodName}:{uri}");
        bool qopAuth = p.TryGetValue("qop", out var qop) && qop.Split(',').Any(q => q.Trim().Equals("auth", StringComparison.OrdinalIgnoreCase));
        var sb = new StringBuilder($"Digest username=\"{user}\",realm=\"{realm}\",nonce=\"{nonce}\",uri=\"{uri}\"");
        if (qopAuth)
        {
            const string nc = "00000001";
            var cnonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
            sb.Append($",response=\"{Md5($"{ha1}:{nonce}:{nc}:{cnonce}:auth:{ha2}")}\",cnonce=\"{cnonce}\",nc={nc},qop=auth");
        }
        else
        {
            sb.Append($",response=\"{Md5($"{ha1}:{nonce}:{ha2}")}\"");
        }
        sb.Append(",algorithm=MD5");
        if (p.TryGetValue("opaque", out var opaque)) sb.Append($",opaque=\"{opaque}\"");
        if (proxy) request.Header.ProxyAuthorization = sb.ToString(); else request.Header.Authorization = sb.ToString();
        return true;
    }

    private static Dictionary<string, string> ParseParameters(string text)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int i = 0;
        while (i < text.Length)
        {
            while (i < text.Length && (text[i] == ',' || char.IsWhiteSpace(text[i]))) i++;
            int eq = text.IndexOf('=', i);
            if (eq < 0) break;
            var name = text[i..eq].Trim();
            i = eq + 1;
            string value;
            if (i < text.Length && text[i] == '"')
            {
                int close = text.IndexOf('"', i + 1);
                if (close < 0) close = text.Length;
                value = text[(i + 1)..close];
                i = close + 1;
            }
            else
            {
                int comma = text.IndexOf(',', i);
                if (comma < 0) comma = text.Length;
                value = text[i..comma].Trim();
                i = comma;
            }
            result[name] = value;
        }
        return result;
    }

    private static string Md5(string text) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}
