using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using TouchPOS.Models;

// The POS support layer for the ordering website.
//   - RestaurantLink — single reader of the POS config (subdomain + tokens)
//   - WebZoneService — live delivery zones
//   - ActiveDelivery / PoolDelivery — driver board rows
namespace TouchPOS.Services;

public static class RestaurantLink
{
    private static AppSettings S => App.Db.GetSettings();

    public static string Subdomain => S.RestaurantSubdomain.Trim().ToLowerInvariant();
    public static string OrdersToken => S.OrdersToken.Trim();
    // The POS token. Falls back to the orders token when no POS token is set.
    public static string PosToken
    {
        get { string p = S.RestaurantPosToken.Trim(); return p.Length > 0 ? p : OrdersToken; }
    }
    /// <summary>
    /// Linked needs both a valid subdomain and some token, from either the POS setting or the
    /// orders fallback.
    /// </summary>
    public static bool IsLinked => Url("") != null && PosToken.Length > 0;

    public static string? Url(string path)
    {
        string sub = Subdomain;
        // Only lowercase letters, digits and hyphens are allowed, so the subdomain cannot add
        // dots, slashes or other host or path parts to the URL.
        if (sub.Length == 0 || !System.Text.RegularExpressions.Regex.IsMatch(sub, "^[a-z0-9-]+$"))
            return null;
        return $"https://{sub}.orderhub.example/{path}";
    }
}

/// <summary>
/// HTTP + JsonElement glue for the website contract — compact camelCase rows.
/// Every failure comes back as (ok:false, json:null).
/// </summary>
internal static class RestHttp
{
    /// <summary>
    /// One shared client for all site calls. The 20-second timeout applies to every request.
    /// </summary>
    public static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public static async Task<(bool ok, JsonDocument? json)> GetAsync(string url, string? token)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            if (!string.IsNullOrEmpty(token))
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var r = await Http.SendAsync(req);
            string body = await r.Content.ReadAsStringAsync();
            // ok is true only when the status is a success and the body parses. An error response
            // with a JSON body returns ok:false but still hands back the document, which the
            // caller owns and must dispose.
            try { return (r.IsSuccessStatusCode, JsonDocument.Parse(body)); }
            catch { return (false, null); }
        }
        catch { return (false, null); }
    }

    public static async Task<(bool ok, JsonDocument? json)> PostAsync(string url, string token, object payload)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(payload) };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var r = await Http.SendAsync(req);
            string body = await r.Content.ReadAsStringAsync();
            try { return (r.IsSuccessStatusCode, JsonDocument.Parse(body)); }
            catch { return (false, null); }
        }
        catch { return (false, null); }
    }

    public static string S(this JsonElement e, string k, string def = "")
    {
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind != JsonValueKind.Null)
            return v.ValueKind == JsonValueKind.String ? v.GetString() ?? def : v.ToString();
        return def;
    }

    /// <summary>
    /// Integer style only, so "12.0" or "1e2" falls back to def.
    /// </summary>
    public static int I(this JsonElement e, string k, int def = 0) =>
        int.TryParse(S(e, k), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : def;

    public static decimal D(this JsonElement e, string k, decimal def = 0m) =>
        decimal.TryParse(S(e, k), NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out decimal n) ? n : def;

    /// <summary>
    /// String forms accept only "1" or lowercase "true". Any other value, including "True", gives
    /// false.
    /// </summary>
    public static bool B(this JsonElement e, string k, bool def = false)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(k, out var v)) return def;
        return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => S(e, k) is "1" or "true"
        };
    }

    public static IEnumerable<JsonElement> Arr(this JsonElement e, string k) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray()
            : Enumerable.Empty<JsonElement>();
}

/// <summary>RestHttp's JSON readers as plain methods, for callers that name them through
/// <c>using static</c> (which brings extension methods in only as extensions).</summary>
internal static class RestJson
{
    public static string S(JsonElement e, string k, string def = "") => e.S(k, def);
    public static int I(JsonElement e, string k, int def = 0) => e.I(k, def);
    public static decimal D(JsonElement e, string k, decimal def = 0m) => e.D(k, def);
    public static bool B(JsonElement e, string k, bool def = false) => e.B(k, def);
    public static IEnumerable<JsonElement> Arr(JsonElement e, string k) => e.Arr(k);
}

/// <summary>One delivery zone: name, fee and the postcodes it covers.</summary>
public record WebZone(string Name, decimal Fee, string Postcodes);

public static class WebZoneService
{
    private const string CacheKey = "WebZones.Zones";
    private static List<WebZone>? _zones;

    /// <summary>
    /// Loaded lazily from the stored copy, so zones are available before the first successful
    /// refresh.
    /// </summary>
    public static List<WebZone> Zones => _zones ??= Parse(App.Db.GetSyncValue(CacheKey));
    private static DateTime _lastFetch = DateTime.MinValue;

    /// <summary>
    /// Pulls the delivery zones from the site's app settings endpoint and
    /// caches the raw zone JSON. Zones must be enabled and named to be kept.
    /// </summary>
    public static async Task RefreshAsync(bool force = false)
    {
        // At most one fetch per five minutes; a force refresh always goes to the wire.
        if (!force && DateTime.UtcNow - _lastFetch < TimeSpan.FromMinutes(5)) return;

        string? url = RestaurantLink.Url("api/app_settings.php");
        // Without a valid subdomain there is no site to ask, so the cached zones are cleared
        // rather than kept.
        if (url == null) { _zones = new List<WebZone>(); App.Db.SetSyncValue(CacheKey, ""); return; }

        var (ok, json) = await RestHttp.GetAsync(url, null);
        using (json)
        {
            if (!ok || json == null) return;   // keep last-good cache
            var root = json.RootElement;
            JsonElement settings = root.TryGetProperty("settings", out var s) &&
                                   s.ValueKind == JsonValueKind.Object
                ? s : root;
            // `delivery_zones` may arrive as a JSON string or as parsed JSON. Accept both.
            if (!settings.TryGetProperty("delivery_zones", out var zonesEl))
                return;   // field absent — keep last-good cache
            // A string value holds JSON text, and an array value is re-serialised. Either way the
            // cache stores JSON text that Parse can read.
            string raw = zonesEl.ValueKind == JsonValueKind.String
                ? zonesEl.GetString() ?? "[]"
                : zonesEl.GetRawText();

            // The fetch time is stamped only after a usable response. Failed or incomplete fetches
            // are therefore retried on the next call instead of waiting five minutes.
            _lastFetch = DateTime.UtcNow;
            App.Db.SetSyncValue(CacheKey, raw);
            _zones = Parse(raw);
        }
    }

    /// <summary>
    /// Empty text, malformed JSON or a non-array root all give an empty list, never an exception.
    /// </summary>
    private static List<WebZone> Parse(string? raw)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(raw)) return new List<WebZone>();
            using var doc = JsonDocument.Parse(raw);
            return doc.RootElement.EnumerateArray()
                .Where(z => z.B("enabled") && z.S("name").Trim().Length > 0)
                .Select(z => new WebZone(z.S("name").Trim(), z.D("fee"), z.S("postcodes")))
                .ToList();
        }
        catch { return new List<WebZone>(); }
    }

    /// <summary>
    /// Finds the zone for an address. The longest matching postcode or zone
    /// name wins; matching is case-insensitive and on whole words.
    /// </summary>
    public static WebZone? Match(string address)
    {
        if (string.IsNullOrWhiteSpace(address)) return null;
        WebZone? best = null;
        int bestLen = 0;
        foreach (var z in Zones)
        {
            // Longest match wins: for an address containing both a zone named "North" (5 chars)
            // and a postcode "AB12" (4 chars), "North" wins. On equal lengths the earlier zone in
            // the list keeps the match, because the comparison is strict.
            foreach (var raw in new[] { z.Name }.Concat(z.Postcodes.Split(',')))
            {
                string pc = raw.Trim();
                if (pc.Length == 0) continue;
                // The \b word boundaries stop a short postcode such as "AB1" from matching inside
                // "AB12". The escape makes any regex characters in a postcode or name match
                // literally.
                if (System.Text.RegularExpressions.Regex.IsMatch(
                        address, @"\b" + System.Text.RegularExpressions.Regex.Escape(pc) + @"\b",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                    && pc.Length > bestLen)
                { best = z; bestLen = pc.Length; }
            }
        }
        return best;
    }
}

// ---------- driver board rows ----------

public record ActiveDelivery(
    int DoId, int DriverId, int OrderId,
    string DriverName, string OrderNumber, string CustomerName,
    string DeliveryAddress, decimal Total, string PaymentMethod,
    string CompletedAt);

public record PoolDelivery(
    int Id, string OrderNumber, string CustomerName,
    string DeliveryAddress, decimal Total, string PaymentMethod);
