/*
 * Fetches or saves one month's VAT return on the restaurant's website and turns the JSON reply
 * into a VatReturnData for the till to show. LoadAsync sends a GET with the month in the query
 * string, and SaveAsync posts the flat rate and capital-goods figures. Both stop with a message
 * before any request when the link URL or POS token is missing. Both then pass the reply to
 * Handle, which disposes the JSON document and fills in defaults for fields the reply leaves out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace TouchPOS.Services {

    /// The VAT summary for one month, online and till takings, with the figures
    /// for the VAT return box by box. The server does the VAT arithmetic
    /// (api/merchant/vat_return.php); the till only shows the result.
    public record VatLine(string Method, int Count, decimal Gross);

    public record VatReturnData(
        string Month, int OnlineCount, decimal OnlineGross, List<VatLine> OnlineLines,
        int PosCount, decimal PosGross, List<VatLine> PosLines, decimal GrossTotal,
        decimal FlatRate, decimal CapitalVat, decimal CapitalNet, decimal StandardVat,
        Dictionary<string, decimal> Boxes);

    public static class VatReturnApi {

        public static async Task<(VatReturnData? Data, string? Error)> LoadAsync(string month) {
            var url = RestaurantLink.Url("api/merchant/vat_return.php");
            var token = RestaurantLink.PosToken;
            if (url is null || token.Length == 0)
                return (null, "Link your restaurant in Settings → DrateRix first.");
            var (ok, j) = await RestHttp.GetAsync(url + "?month=" + month, token);
            return Handle(ok, j);
        }

        /// Saves the flat rate and capital-goods adjustments for the month.
        public static async Task<(VatReturnData? Data, string? Error)> SaveAsync(string month,
                decimal flatRate, decimal capitalVat, decimal capitalNet) {
            var url = RestaurantLink.Url("api/merchant/vat_return.php");
            var token = RestaurantLink.PosToken;
            if (url is null || token.Length == 0)
                return (null, "Link your restaurant in Settings → DrateRix first.");
            var body = new {
                month, flatRate,
                capitalVat, capitalNet,
            };
            var (ok, j) = await RestHttp.PostAsync(url, token, body);
            return Handle(ok, j);
        }

        private static (VatReturnData? Data, string? Error) Handle(bool ok, JsonDocument? j) {
            // The using disposes the document on every return path below, and it accepts a null
            // document.
            using (j) {
                // A null document means there was no body to read. This is checked before ok,
                // because the failure branch below needs the body to get the server's error text.
                if (j is null) return (null, "Can't reach the website — check the internet connection.");
                var r = j.RootElement;
                // A section that is absent or isn't an object gives an empty list, not a failure.
                List<VatLine> Lines(string section) => r.TryGetProperty(section, out var o) && o.ValueKind == JsonValueKind.Object
                    ? [.. RestHttp.Arr(o, "by_method").Select(x =>
                        new VatLine(RestHttp.S(x, "method", ""), RestHttp.I(x, "count", 0), RestHttp.D(x, "gross", 0m)))]
                    : new List<VatLine>();
                // When the section is absent, Obj returns a default JsonElement, and the count and
                // gross reads below get that element.
                JsonElement Obj(string section) => r.TryGetProperty(section, out var o) ? o : default;
                // A reply with a body but without success true shows the server's "error" text, or
                // the generic message if there is none.
                if (!ok || !RestHttp.B(r, "success", false))
                    return (null, RestHttp.S(r, "error", "Couldn't load the VAT return."));
                var boxes = new Dictionary<string, decimal>();
                if (r.TryGetProperty("boxes", out var bx) && bx.ValueKind == JsonValueKind.Object)
                    foreach (var p in bx.EnumerateObject()) boxes[p.Name] = RestHttp.D(bx, p.Name, 0m);
                var online = Obj("online"); var pos = Obj("pos");
                return (new VatReturnData(
                    RestHttp.S(r, "month", ""),
                    RestHttp.I(online, "count", 0), RestHttp.D(online, "gross", 0m), Lines("online"),
                    RestHttp.I(pos, "count", 0), RestHttp.D(pos, "gross", 0m), Lines("pos"),
                    RestHttp.D(r, "gross_total", 0m),
                    RestHttp.D(r, "flat_rate", 12.5m), RestHttp.D(r, "capital_vat", 0m),
                    RestHttp.D(r, "capital_net", 0m), RestHttp.D(r, "standard_vat_in_takings", 0m),
                    boxes), null);
            }
        }
    }
}
