using System.Net.Http;
using System.Net.Http.Json;
using TouchPOS.Models;

namespace TouchPOS.Services;

/// <summary>
/// SumUp Solo card readers for Touch POS.
///
/// The reader is the terminal: Touch POS sends it a checkout, the customer pays on it
/// (tap / insert / swipe), and we read the result by client_transaction_id. No card
/// data ever touches the app, and no SumUp SDK or DLL is involved -
/// just the SumUp API over HTTPS.
///
/// Auth is an API key from the settings, sent as a Bearer token.
/// SumUp's API base URL is https://api.sumup.com.
/// </summary>
public static class SumUpSoloService
{
    /// <summary>
    /// Every request is built from this base plus a versioned path; merchant calls use v0.1,
    /// transaction lookups v2.1.
    /// </summary>
    private const string Api = "https://api.sumup.com";
    /// <summary>
    /// One shared client for all calls. The 20 second timeout covers each single request, not the
    /// whole checkout wait, which ChargeAsync limits on its own.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// All three values are trimmed before the check, so whitespace-only settings count as not
    /// configured.
    /// </summary>
    public static bool IsConfigured(AppSettings s) =>
        s.SumUpApiKey.Trim().Length > 0
        && s.SumUpMerchantCode.Trim().Length > 0
        && s.SumUpReaderId.Trim().Length > 0;

    /// <summary>
    /// The key is trimmed here too, so stray spaces pasted into Settings don't break auth. A null
    /// body sends no content at all.
    /// </summary>
    private static HttpRequestMessage Req(HttpMethod m, string path, AppSettings s, object? body = null)
    {
        var req = new HttpRequestMessage(m, Api + path);
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
            "Bearer", s.SumUpApiKey.Trim());
        if (body != null) req.Content = JsonContent.Create(body);
        return req;
    }

    /// <summary>
    /// The merchant code is escaped because it becomes a path segment.
    /// </summary>
    private static string Merchant(AppSettings s) =>
        "/v0.1/merchants/" + Uri.EscapeDataString(s.SumUpMerchantCode.Trim());

    /// <summary>Turn SumUp's error response into wording a human can act on.</summary>
    private static async Task<string> ErrorText(HttpResponseMessage resp)
    {
        // 401 and 403 are answered before the body is read, because the fixed wording is more
        // useful than whatever SumUp sends.
        if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            return "SumUp didn't accept the API key - check it in Settings, SumUp.";
        if (resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
            return "This SumUp API key isn't allowed to use card readers - check its permissions in SumUp.";

        // A body that is empty or not JSON throws here; the empty catch drops through to the
        // status-code wording below.
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(
                await resp.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            // SumUp's reader errors nest the human text under errors.detail.
            // Top-level detail has to stay the fallback or it shadows the nested text.
            foreach (var path in new[] { new[] { "errors", "detail" }, new[] { "detail" },
                                         new[] { "message" }, new[] { "error_message" }, new[] { "title" } })
            {
                // Walks one candidate path; it fails if any step isn't an object or lacks the
                // property, and the next candidate is tried.
                var el = root;
                var ok = true;
                foreach (var p in path)
                    if (el.ValueKind == System.Text.Json.JsonValueKind.Object && el.TryGetProperty(p, out var next))
                        el = next;
                    else { ok = false; break; }
                // Only a string value counts, so a detail given as an object or array is skipped.
                if (ok && el.ValueKind == System.Text.Json.JsonValueKind.String)
                    return el.GetString() ?? "";
            }
        }
        catch { }
        // The 401 and 403 arms can't be reached after the early returns above; only 404 and the
        // generic code remain live.
        return resp.StatusCode switch
        {
            System.Net.HttpStatusCode.Unauthorized => "SumUp didn't accept the API key.",
            System.Net.HttpStatusCode.Forbidden => "This API key isn't allowed to use readers (check its permissions in SumUp).",
            System.Net.HttpStatusCode.NotFound => "SumUp couldn't find that merchant code or reader.",
            _ => $"SumUp answered {(int)resp.StatusCode}."
        };
    }

    /// <summary>
    /// Pair a reader by its pairing code (shown on the reader).
    /// Returns the reader id, or the reason it failed.
    /// </summary>
    public static async Task<(string? readerId, string? error)> PairAsync(
        AppSettings s, string pairingCode, string name)
    {
        try
        {
            // The pairing code is upper-cased so a code typed in lower case still matches the one
            // on the reader.
            var resp = await Http.SendAsync(Req(HttpMethod.Post,
                Merchant(s) + "/readers", s,
                new { pairing_code = pairingCode.Trim().ToUpperInvariant(), name = name.Trim() }));
            if (!resp.IsSuccessStatusCode)
                return (null, await ErrorText(resp));
            using var doc = System.Text.Json.JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            // Some responses wrap the object in "data" and some don't; both shapes are accepted.
            var root = doc.RootElement.TryGetProperty("data", out var d) ? d : doc.RootElement;
            return root.TryGetProperty("id", out var id) ? (id.GetString(), null)
                                                         : (null, "SumUp didn't return a reader.");
        }
        catch (Exception ex) { return (null, "Couldn't reach SumUp: " + ex.Message); }
    }

    /// <summary>What the paired reader itself reports right now (registration status).</summary>
    public static async Task<string> ReaderStatusAsync(AppSettings s)
    {
        // Without full settings there is no reader to ask, so no request is made.
        if (!IsConfigured(s)) return "No reader paired.";
        try
        {
            var resp = await Http.SendAsync(Req(HttpMethod.Get,
                Merchant(s) + "/readers/" + Uri.EscapeDataString(s.SumUpReaderId), s));
            if (!resp.IsSuccessStatusCode) return await ErrorText(resp);
            using var doc = System.Text.Json.JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var root = doc.RootElement.TryGetProperty("data", out var d) ? d : doc.RootElement;
            var pairing = root.TryGetProperty("status", out var pr) ? pr.GetString() : "";

            // The reader's own state and battery level.
            var live = "";
            // The live status call is best effort: if it fails, the answer still reports the
            // pairing state, just without state or battery.
            try
            {
                var sresp = await Http.SendAsync(Req(HttpMethod.Get,
                    Merchant(s) + "/readers/" + Uri.EscapeDataString(s.SumUpReaderId) + "/status", s));
                if (sresp.IsSuccessStatusCode)
                {
                    using var sdoc = System.Text.Json.JsonDocument.Parse(
                        await sresp.Content.ReadAsStringAsync());
                    var sroot = sdoc.RootElement.TryGetProperty("data", out var sd) ? sd : sdoc.RootElement;
                    var lstate = sroot.TryGetProperty("status", out var st) ? st.GetString() : "";
                    var battery = sroot.TryGetProperty("battery_level", out var b)
                               && b.ValueKind == System.Text.Json.JsonValueKind.Number
                                  ? $", battery {b.GetDouble():0}%" : "";
                    // Example: state "ONLINE" with battery 87.4 gives " · online, battery 87%".
                    live = " · " + (lstate ?? "").ToLowerInvariant() + battery;
                }
            }
            catch { /* no live status: the pairing state is still shown */ }

            // Anything that isn't a known pairing state is shown as SumUp sent it, with the live
            // text added.
            return (pairing ?? "") switch
            {
                "paired" => $"Paired{live}",
                "processing" => "Pairing — finish it on the reader",
                "expired" => "Pairing expired — pair again",
                _ => $"{pairing ?? "Unknown"}{live}"
            };
        }
        catch (Exception ex) { return "Couldn't reach SumUp: " + ex.Message; }
    }

    /// <summary>
    /// Returns null on success. A 404 also counts as success, since a reader that is already gone
    /// is the result unpairing wants.
    /// </summary>
    public static async Task<string?> UnpairAsync(AppSettings s)
    {
        try
        {
            var resp = await Http.SendAsync(Req(HttpMethod.Delete,
                Merchant(s) + "/readers/" + Uri.EscapeDataString(s.SumUpReaderId), s));
            return resp.IsSuccessStatusCode || resp.StatusCode == System.Net.HttpStatusCode.NotFound
                ? null : await ErrorText(resp);
        }
        catch (Exception ex) { return "Couldn't reach SumUp: " + ex.Message; }
    }

    /// <summary>SumUp wants an ISO currency code, not the till's £ symbol.</summary>
    public static string CurrencyCode(string symbol) => symbol.Trim() switch
    {
        "£" or "GBP" => "GBP",
        "€" or "EUR" => "EUR",
        "$" or "USD" => "USD",
        var s when s.Length == 3 => s.ToUpperInvariant(),
        _ => "GBP"
    };

    /// <summary>
    /// Run one card checkout on the reader and wait for the customer to finish.
    ///
    /// Money moves on the reader, so an answer that never comes back is DANGER rather
    /// than just "try again": a customer can have paid while the till decides otherwise.
    /// No answer within the time limit comes back as Unknown, never as Declined.
    /// </summary>
    public static async Task<CardOutcome> ChargeAsync(AppSettings s, decimal amount,
        string description, Action<string> status, CancellationToken cancel)
    {
        // Example: "TP-20240101120000123-4821". Millisecond time plus a four-digit random number
        // keeps two quick charges apart. It is only sent as the affiliate foreign id.
        var reference = "TP-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff")
                      + "-" + Random.Shared.Next(1000, 9999);
        // Amount goes in minor units: 12.345 rounds away from zero to 1235 with minor_unit 2.
        var body = new Dictionary<string, object?>
        {
            ["total_amount"] = new
            {
                value = (long)decimal.Round(amount * 100, MidpointRounding.AwayFromZero),
                currency = CurrencyCode(s.Currency),
                minor_unit = 2
            },
            ["description"] = description,
        };
        // Affiliate block, sent only when an affiliate key is set.
        if (s.SumUpAffiliateKey.Trim().Length > 0)
            body["affiliate"] = new
            {
                app_id = s.SumUpAppId.Trim(),
                affiliate_key = s.SumUpAffiliateKey.Trim(),
                foreign_transaction_id = reference
            };

        // The payment is tracked by the client_transaction_id from SumUp, not by the local
        // reference.
        string clientTxId;
        try
        {
            status("Sending to the card reader...");
            var resp = await Http.SendAsync(Req(HttpMethod.Post,
                Merchant(s) + "/readers/" + Uri.EscapeDataString(s.SumUpReaderId) + "/checkout",
                s, body));
            if (!resp.IsSuccessStatusCode)
                return new CardOutcome(CardResult.Error, await ErrorText(resp));
            using var doc = System.Text.Json.JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var root = doc.RootElement.TryGetProperty("data", out var d) ? d : doc.RootElement;
            clientTxId = root.TryGetProperty("client_transaction_id", out var t)
                         ? t.GetString() ?? "" : "";
            // A checkout without a transaction id can't be polled, so this counts as an error, not
            // as unknown.
            if (clientTxId == "")
                return new CardOutcome(CardResult.Error, "SumUp didn't start the payment.");
        }
        catch (Exception ex)
        {
            return new CardOutcome(CardResult.Error, "Couldn't reach SumUp: " + ex.Message);
        }

        status("Customer: tap, insert or swipe the card on the reader.");
        // The status text and the terminate request are sent only once, however long the poll
        // keeps going after a cancel.
        var askedToStop = false;
        var started = DateTime.UtcNow;
        while (true)
        {
            // On cancel, ask the reader to abort its transaction once; the poll
            // below still decides the outcome.
            if (cancel.IsCancellationRequested && !askedToStop)
            {
                askedToStop = true;
                status("Cancelling on the reader...");
                try
                {
                    // Terminate only asks the reader to stop; a card already tapped can still go
                    // through, so the poll result decides.
                    await Http.SendAsync(Req(HttpMethod.Post,
                        Merchant(s) + "/readers/" + Uri.EscapeDataString(s.SumUpReaderId) + "/terminate", s));
                }
                catch { /* fall through to the poll - the answer still decides */ }
            }

            // The delay ignores the cancel token on purpose, so a cancel can never skip polling
            // and leave a paid charge unseen.
            try { await Task.Delay(2000, CancellationToken.None); } catch { }

            // A failed lookup gives a null status and the loop just goes round again.
            var (txStatus, code) = await LookupAsync(s, clientTxId);
            switch (txStatus)
            {
                // Statuses are upper-cased in LookupAsync, so these matches don't depend on case.
                case "SUCCESSFUL":
                    return new CardOutcome(CardResult.Approved, "Card payment approved.", code);
                // FAILED is reported as Declined even after a cancel; only the wording changes.
                case "FAILED":
                    // After a Cancel press a FAILED read is the cancel landing on the reader.
                    return new CardOutcome(CardResult.Declined, askedToStop
                        ? "Payment cancelled on the reader."
                        : "Card declined or payment failed on the reader.");
                case "CANCELLED":
                    return new CardOutcome(CardResult.Cancelled, "Payment cancelled.");
            }
            // PENDING, or the lookup itself failed: keep watching until SumUp says.
            if (DateTime.UtcNow - started > TimeSpan.FromMinutes(4))
                return new CardOutcome(CardResult.Unknown,
                    "No answer from SumUp yet. Check the reader screen or the SumUp app before taking payment again.");
        }
    }

    /// <summary>Current status and (on success) transaction code for one client_transaction_id.</summary>
    private static async Task<(string? status, string? code)> LookupAsync(AppSettings s, string clientTxId)
    {
        try
        {
            var path = "/v2.1/merchants/" + Uri.EscapeDataString(s.SumUpMerchantCode.Trim())
                     + "/transactions?client_transaction_id=" + Uri.EscapeDataString(clientTxId);
            var resp = await Http.SendAsync(Req(HttpMethod.Get, path, s));
            if (!resp.IsSuccessStatusCode) return (null, null);
            using var doc = System.Text.Json.JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            // Status and code are read from the top level of the response, with no "data"
            // unwrapping.
            var status = root.TryGetProperty("status", out var st) ? st.GetString()?.ToUpperInvariant() : null;
            var code = root.TryGetProperty("transaction_code", out var tc)
                       && tc.ValueKind == System.Text.Json.JsonValueKind.String ? tc.GetString() : null;
            return (status, code);
        }
        catch { return (null, null); }
    }
}
