using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace TouchPOS.Services;

/// <summary>
/// Online license check — single PC. Also exposes the activated licence key
/// to the rest of the app once it has been checked as valid.
/// </summary>
public class LicenseService
{
    private const string CheckUrl = "https://draterix.example/api/pos-license/check.php";
    private const string LinkUrl = "https://draterix.example/api/pos-license/link.php";
    // Shared with the licence server — proves the response really came from it
    private const string HmacSecret = "HMAC_SECRET_PLACEHOLDER";

    // Kept in its own key, independent of the SQLite settings — backup/restore
    // can rewrite the database, so this is the licence's own safe place.
    private const string RegPath = @"SOFTWARE\DrateRix\TouchPOS";
    private const string KeyName = "LicenseKey";
    private const string DeviceIdKey = "DeviceId";
    private const string RestaurantNameKey = "RestaurantName";
    private const string LastValidKey = "LastValidUtc";

    // The check is online-only, but a restaurant's system shouldn't stop
    // because its connection blipped for a moment. A recent successful check
    // (within the grace window below) keeps it running through the outage;
    // after that long with no internet, it stops.
    private static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(3);
    /// <summary>
    /// Shared for the process. A request past the 10-second timeout throws and is reported as
    /// NoInternet.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private LicenseService() { }
    public static LicenseService Instance { get; } = new();

    // Fires when an ongoing online re-check finds this PC no longer has a valid
    // licence — so the running app can drop back to the activation screen at
    // once, rather than staying open until it's next restarted.
    public event Action<LicenseState>? LicenseBecameInvalid;

    /// <summary>When offline mode ends if the connection doesn't come back.</summary>
    public DateTime? OfflineUntil { get; private set; }

    // When the current outage began (in memory only).
    private DateTime? _noInternetSince;

    /// <summary>
    /// volatile because the periodic loop writes it on a thread-pool thread while the UI reads
    /// ValidKey.
    /// </summary>
    private volatile bool _valid;

    /// <summary>
    /// Lets the PC keep going through a connection blip. The window starts at the
    /// last successful check (or at the start of this outage if there was none) and
    /// runs for OfflineGrace; a clock set more than ten minutes before that start
    /// gets no grace.
    /// </summary>
    private bool OfflineAllowed()
    {
        var now = DateTime.UtcNow;
        // ??= keeps the first onset across repeated calls, so each 30-second retry in one outage
        // measures from the same moment until a server answer resets it.
        _noInternetSince ??= now;                       // in-memory onset of THIS outage
        // A stored valid stamp takes precedence. If it is missing or unparseable, grace runs from
        // this outage's in-memory onset, which restarts with each app launch.
        var since = LastValidUtc ?? _noInternetSince.Value;
        var grace = since + OfflineGrace;
        // The clock may sit up to ten minutes before the window start, which allows for small
        // clock drift. Example: last valid check at 12:00 UTC on day 1 gives grace until 12:00 on
        // day 4, and a clock reading before 11:50 on day 1 gets none.
        if (now >= since - TimeSpan.FromMinutes(10) && now < grace)
        {
            OfflineUntil = grace.ToLocalTime();
            return true;
        }
        OfflineUntil = null;
        return false;
    }

    /// <summary>
    /// Re-checks the licence every 30 seconds, for as long as the app runs. The
    /// launch check alone only happens at startup — this catches a PC being pulled
    /// from the portal (or its licence going overdue) while it's already running.
    /// </summary>
    public void StartPeriodicCheck(CancellationToken ct = default)
    {
        // Fire-and-forget. Cancelling makes Task.Delay throw, which ends the loop; nothing awaits
        // the task.
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);
                if (ct.IsCancellationRequested) break;

                var key = LoadReg(KeyName);
                // With no stored key the loop keeps polling, so a key activated later gets picked
                // up without a restart.
                if (string.IsNullOrEmpty(key)) continue;

                var state = await PerformCheckAsync(key).ConfigureAwait(false);
                Remember(state);

                if (state.Status == LicenseStatus.NoInternet)
                {
                    // Couldn't reach the server at THIS moment, but if we have a
                    // recent good result the offline grace window keeps the session
                    // alive — a blip shouldn't drop the PC back to the activation
                    // screen mid-service. Past the window, falls through to the
                    // invalid path below, same as a real rejection.
                    if (OfflineAllowed()) continue;
                }
                // Connected to a working licence server — reset the outage clocks.
                else { _noInternetSince = null; OfflineUntil = null; }

                // Raised on the UI thread for handlers that touch windows. It repeats every 30
                // seconds while the state stays invalid. With no WPF Application it isn't raised
                // at all.
                if (state.Status != LicenseStatus.Valid)
                    System.Windows.Application.Current?.Dispatcher.Invoke(
                        () => LicenseBecameInvalid?.Invoke(state));
            }
        }, ct);
    }

    public string StoredKey => LoadReg(KeyName) ?? "";

    /// <summary>The stored key, but only while the licence is known to be valid.</summary>
    public string ValidKey => _valid ? StoredKey : "";

    /// <summary>
    /// Last result from an actual successful server check — never overwritten by a
    /// NoInternet failure (see Remember()). Null until the first check completes.
    /// </summary>
    public LicenseState? LastState { get; private set; }

    private void Remember(LicenseState state)
    {
        // A NoInternet outcome is a FAILED check, not a fresh answer — never
        // let it wipe out what we already knew was valid (_valid) or what the
        // last successful check actually said (LastState).
        if (state.Status != LicenseStatus.NoInternet)
        {
            // Only a real server answer changes _valid and LastState; NoInternet leaves both as
            // they were.
            _valid = state.Status == LicenseStatus.Valid;
            LastState = state;
        }
        // Stamp when this licence was last seen as genuinely valid. A revoked key
        // clears it outright, so a later connection dropout can't lean on an old
        // valid check. (Deliberately not touched on NoInternet.)
        if (state.Status == LicenseStatus.Valid)
        {
            SaveReg(LastValidKey, DateTime.UtcNow.ToString("o"));
            OfflineUntil = null;
            _noInternetSince = null;
        }
        if (state.Status == LicenseStatus.Invalid)
        {
            // This overwrites the stamp with an unparseable value, so LastValidUtc reads as null
            // afterwards.
            SaveReg(LastValidKey, "");
            OfflineUntil = null;
        }
    }

    private DateTime? LastValidUtc
    {
        get
        {
            // RoundtripKind keeps the UTC kind written by the "o" format, so the grace arithmetic
            // stays in UTC.
            return DateTime.TryParse(LoadReg(LastValidKey),
                CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d) ? d : null;
        }
    }

    /// <summary>
    /// Lets the app open while the licence server can't be reached, within the
    /// offline grace window. Requires a stored key.
    /// </summary>
    public bool StartOffline() => !string.IsNullOrEmpty(StoredKey) && OfflineAllowed();
    public string? StoredRestaurantName => LoadReg(RestaurantNameKey);

    // ── Export / import the licence registry values, so they can be carried
    // across an app update on the same PC.
    private static readonly string[] BackupKeys =
        { KeyName, DeviceIdKey, RestaurantNameKey, LastValidKey };

    /// <summary>
    /// Empty or missing values are dropped, so a cleared valid stamp isn't carried over.
    /// </summary>
    public Dictionary<string, string> ExportRegistry() =>
        BackupKeys.Select(k => (Name: k, Value: LoadReg(k)))
                  .Where(x => !string.IsNullOrEmpty(x.Value))
                  .ToDictionary(x => x.Name, x => x.Value!);

    /// <summary>
    /// Writes back licence values exported by ExportRegistry().
    /// </summary>
    public void ImportRegistry(Dictionary<string, string> values)
    {
        // Keys absent from the dictionary keep their current registry values, and unknown keys are
        // ignored.
        foreach (var k in BackupKeys)
            if (values.TryGetValue(k, out var v))
                SaveReg(k, v);
    }

    /// <summary>Call on app launch — verifies the saved key silently, with the offline grace fallback.</summary>
    public async Task<LicenseState> CheckOnLaunchAsync()
    {
        var key = LoadReg(KeyName);
        if (string.IsNullOrEmpty(key))
            return new LicenseState { Status = LicenseStatus.NotActivated };
        var state = await PerformCheckAsync(key);
        Remember(state);
        // Offline grace only applies when we genuinely couldn't reach the server —
        // not when we reached it and got a real rejection (revoked, unpaid, unknown
        // key, etc.).
        if (state.Status == LicenseStatus.NoInternet && StartOffline())
            _valid = true;
        // Re-register whatever restaurant/device this licence is now sitting on.
        if (state.Status == LicenseStatus.Valid)
            await LinkRestaurantAsync();
        return state;
    }

    /// <summary>Call when the user enters a key in settings — checks and saves on success.</summary>
    public async Task<LicenseState> ActivateAsync(string key)
    {
        // Normalized before both the check and the save, so whitespace-only input counts as empty.
        key = key.Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(key))
            return new LicenseState { Status = LicenseStatus.Invalid, Message = "Please enter a licence key." };
        var state = await PerformCheckAsync(key);
        Remember(state);
        if (state.Status == LicenseStatus.Valid)
        {
            // The key is saved only after a valid answer, so a rejected entry never replaces the
            // stored key.
            SaveReg(KeyName, key);
            if (!string.IsNullOrEmpty(state.RestaurantName)) SaveReg(RestaurantNameKey, state.RestaurantName);
            await LinkRestaurantAsync();
        }
        return state;
    }

    /// <summary>
    /// Registers this PC on the licence server by licence key and takes over the
    /// restaurant's online ordering details it sends back.
    /// Best-effort: a failure here shouldn't block the licence itself.
    /// </summary>
    public async Task LinkRestaurantAsync()
    {
        var key = LoadReg(KeyName);
        if (string.IsNullOrEmpty(key)) return;
        try
        {
            var res = await Http.PostAsJsonAsync(LinkUrl,
                new { key, device_id = PersistentDeviceId() });
            if (!res.IsSuccessStatusCode) return;
            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            if (!root.TryGetProperty("linked", out var linked) || linked.ValueKind != JsonValueKind.True) return;

            var subdomain   = root.TryGetProperty("subdomain",    out var s) ? s.GetString() ?? "" : "";
            var ordersToken = root.TryGetProperty("orders_token", out var o) ? o.GetString() ?? "" : "";
            var posToken    = root.TryGetProperty("pos_token",    out var p) ? p.GetString() ?? "" : "";
            // All three values are required; a partial reply leaves the settings untouched.
            if (subdomain == "" || ordersToken == "" || posToken == "") return;

            var settings = App.Db.GetSettings();
            // When nothing changed, the save and the online-orders restart are skipped.
            if (settings.RestaurantSubdomain == subdomain && settings.OrdersToken == ordersToken && settings.RestaurantPosToken == posToken) return;

            settings.RestaurantSubdomain   = subdomain;
            settings.OrdersToken           = ordersToken;
            settings.RestaurantPosToken    = posToken;
            App.Db.SaveSettings(settings);
            // Pick up the new token straight away rather than waiting for the
            // next online-orders poll to happen to notice.
            OnlineOrdersService.Restart();
        }
        catch { /* best-effort — retried on the next launch/activation */ }
    }

    public void ClearKey() => DeleteReg(KeyName);

    private async Task<LicenseState> PerformCheckAsync(string key)
    {
        var payload = new { key, device_id = PersistentDeviceId(), machine_id = Environment.MachineName };
        try
        {
            var res = await Http.PostAsJsonAsync(CheckUrl, payload);
            // A non-success HTTP status counts as unreachable, not as a rejection, so it falls
            // under offline grace.
            if (!res.IsSuccessStatusCode) return new LicenseState { Status = LicenseStatus.NoInternet };

            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            // GetBoolean throws if "valid" isn't a JSON boolean; the catch below turns that into
            // NoInternet.
            var valid = root.TryGetProperty("valid", out var v) && v.GetBoolean();

            if (valid)
            {
                // A genuine "valid" answer MUST be signed, and the signature must check out.
                // DO NOT add: else { skip verification } — it silently re-opens a forged-response bypass.
                if (!root.TryGetProperty("sig", out var sigEl)) return new LicenseState { Status = LicenseStatus.NoInternet };
                var sig = sigEl.GetString() ?? "";
                if (!VerifySignature(root, sig)) return new LicenseState { Status = LicenseStatus.NoInternet };
            }

            var status = root.TryGetProperty("status", out var s) ? s.GetString() ?? "" : "";
            if (valid)
            {
                // GetInt32 throws on a non-integer and the whole check becomes NoInternet. -1
                // means the server sent no count.
                var days   = root.TryGetProperty("days_remaining", out var d) ? d.GetInt32() : -1;
                var warn   = root.TryGetProperty("warning", out var w) ? w.GetString() : null;
                var rname  = root.TryGetProperty("restaurant_name", out var r) ? r.GetString() : null;
                return new LicenseState { Status = LicenseStatus.Valid, StatusText = status,
                                          DaysRemaining = days, Warning = warn, RestaurantName = rname };
            }
            var reason = root.TryGetProperty("message", out var m) ? m.GetString() ?? "Licence check failed." : "Licence check failed.";
            return new LicenseState { Status = LicenseStatus.Invalid, StatusText = status, Message = reason };
        }
        catch
        {
            return new LicenseState { Status = LicenseStatus.NoInternet };
        }
    }

    // Mirrors the server's signature — top-level keys sorted bytewise (ordinal), re-serialized
    // to compact JSON without "sig", object values unsorted, then lowercase-hex HMAC-SHA256
    // over the UTF-8 bytes.
    //
    // NEVER add JsonSerializerOptions here — WriteIndented or custom encoders change the
    // serialized text and break signature verification.
    private static bool VerifySignature(JsonElement root, string sig)
    {
        var payload = new SortedDictionary<string, object?>(StringComparer.Ordinal);
        foreach (var p in root.EnumerateObject())
        {
            if (p.Name == "sig") continue;
            payload[p.Name] = p.Value.ValueKind switch
            {
                JsonValueKind.True  => true,
                JsonValueKind.False => false,
                JsonValueKind.Number => p.Value.TryGetInt64(out var l) ? l : p.Value.GetDouble(),
                JsonValueKind.Null   => null,
                _ => p.Value.GetString()
            };
        }
        var compact = JsonSerializer.Serialize(payload);
        // This is an exact, case-sensitive string match, so the server's hex must be lowercase
        // too.
        return HmacSha256Hex(Encoding.UTF8.GetBytes(compact), HmacSecret) == sig;
    }

    private static string HmacSha256Hex(byte[] data, string secret)
    {
        using var h = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        // Convert.ToHexString returns uppercase, so it is lowercased here to match the server.
        return Convert.ToHexString(h.ComputeHash(data)).ToLowerInvariant();
    }

    private static string PersistentDeviceId()
    {
        var id = LoadReg(DeviceIdKey);
        if (!string.IsNullOrEmpty(id)) return id;
        // Generated once and kept in the registry, so later checks send the same id unless an
        // import replaces it.
        id = Guid.NewGuid().ToString();
        SaveReg(DeviceIdKey, id);
        return id;
    }

    private static void SaveReg(string name, string value)
    {
        // CreateSubKey opens the key or creates it on the first write.
        using var k = Registry.CurrentUser.CreateSubKey(RegPath);
        k.SetValue(name, value);
    }
    private static string? LoadReg(string name)
    {
        using var k = Registry.CurrentUser.OpenSubKey(RegPath);
        // Returns null when the key or value is missing, or when the value isn't a string.
        return k?.GetValue(name) as string;
    }
    private static void DeleteReg(string name)
    {
        using var k = Registry.CurrentUser.OpenSubKey(RegPath, writable: true);
        k?.DeleteValue(name, throwOnMissingValue: false);
    }
}
