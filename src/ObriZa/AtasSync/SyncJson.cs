/*
 * Holds the HTTP result type, a strict JSON reader and writer on Json.NET, and the rule for which
 * server addresses may be used. Deserialize reads exactly one value and rejects duplicate property
 * names and trailing text. It returns plain dictionaries, lists, strings and numbers that callers
 * cast. SyncEndpointPolicy validates origins and request URLs and returns either a normalized
 * origin or the checked Uri.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObriZa.AtasSync;

public sealed class SyncHttpResult {
    public int StatusCode;
    public string Body;
    /// <summary>
    /// Read by the journal sender, which waits this many seconds, bounded to 2 through 300, after a
    /// transient failure.
    /// </summary>
    public int RetryAfterSeconds;
    public string ProtocolError;

    /// <summary>No answer (status 0), 408, 429 or any 5xx: the request may be sent again later.</summary>
    public bool IsTransient => StatusCode == 0 || StatusCode == 408 || StatusCode == 429 || StatusCode >= 500;
}

/// <summary>
/// JSON through Json.NET: objects come back as Dictionary&lt;string, object&gt;, arrays as lists, whole
/// numbers as int (long past int) and other numbers as decimal.
/// </summary>
public sealed class SyncJson {
    /// <summary>
    /// The limit is in characters and defaults to 2097152. The journal sender lowers it to 65536
    /// for server answers.
    /// </summary>
    public int MaxJsonLength = 2097152;

    public T Deserialize<T>(string input) {
        if (input == null || input.Length > MaxJsonLength) throw new ArgumentException("JSON_TOO_LONG");
        // Dates stay strings and non-integers are read as decimal, so a value like 1.10 keeps its
        // exact digits instead of passing through double.
        using (var reader = new JsonTextReader(new StringReader(input)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal }) {
            var token = JToken.ReadFrom(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
            // Anything after the first value makes the text invalid.
            if (reader.Read()) throw new JsonReaderException("JSON_TRAILING_CONTENT");
            return (T)Convert(token);
        }
    }

    public string Serialize(object value) { return JsonConvert.SerializeObject(value, Formatting.None); }

    private static object Convert(JToken token) {
        switch (token.Type) {
            // Duplicate names were already refused while reading, so ToDictionary never meets a
            // duplicate key here.
            case JTokenType.Object: return ((JObject)token).Properties().ToDictionary(p => p.Name, p => Convert(p.Value), StringComparer.Ordinal);
            case JTokenType.Array: return token.Select(Convert).ToList();
            case JTokenType.Integer:
                var whole = ((JValue)token).Value;
                // Json.NET yields BigInteger for whole numbers beyond long, and these are refused
                // rather than narrowed.
                if (whole is System.Numerics.BigInteger) throw new JsonReaderException("JSON_NUMBER_OUT_OF_RANGE");
                var number = System.Convert.ToInt64(whole, CultureInfo.InvariantCulture);
                // Values that fit stay int and larger ones become long: 5 gives int 5, while
                // 3000000000 gives long.
                return number >= int.MinValue && number <= int.MaxValue ? (object)(int)number : number;
            case JTokenType.Float: return System.Convert.ToDecimal(((JValue)token).Value, CultureInfo.InvariantCulture);
            case JTokenType.String: return (string)token;
            case JTokenType.Boolean: return (bool)token;
            case JTokenType.Null: return null;
            default: throw new JsonReaderException("JSON_TOKEN_UNSUPPORTED");
        }
    }
}

public static class SyncEndpointPolicy {
    public static string NormalizeOrigin(string origin, bool allowLoopbackHttp) {
        var uri = Check(origin, allowLoopbackHttp);
        // An origin may carry only scheme, host and port; a path other than "/" or any query
        // throws.
        if (uri.AbsolutePath != "/" || uri.Query.Length != 0) throw new InvalidOperationException("SYNC_SETTINGS_INVALID");
        // The result has no trailing slash and omits the scheme's default port: 443 over https is
        // dropped, while 8443 is kept.
        return uri.Scheme + "://" + uri.Host + (uri.IsDefaultPort ? "" : ":" + uri.Port.ToString(CultureInfo.InvariantCulture));
    }

    public static Uri RequestUri(string url, bool allowLoopbackHttp) {
        var uri = Check(url, allowLoopbackHttp);
        // Request URLs may have a path but never a query.
        if (uri.Query.Length != 0) throw new InvalidOperationException("SYNC_SETTINGS_INVALID");
        return uri;
    }

    private static Uri Check(string value, bool allowLoopbackHttp) {
        Uri uri;
        // https always; plain http only when allowed and the host is this machine.
        if (string.IsNullOrWhiteSpace(value) || value != value.Trim() || value.Any(char.IsControl) ||
            !Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.UserInfo.Length != 0 || uri.Fragment.Length != 0 || value.Contains('#') ||
            !(uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp && allowLoopbackHttp && IsLoopback(uri)))
            throw new InvalidOperationException("SYNC_SETTINGS_INVALID");
        return uri;
    }

    private static bool IsLoopback(Uri uri) {
        IPAddress address;
        // Accepts "localhost" in any letter case or a loopback IP address. Brackets around an IPv6
        // host are stripped before parsing.
        return string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase) ||
            IPAddress.TryParse(uri.Host.Trim('[', ']'), out address) && IPAddress.IsLoopback(address);
    }
}
