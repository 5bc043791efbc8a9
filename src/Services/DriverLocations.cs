using System.Linq;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;

namespace TouchPOS.Services {
    /// A driver on the road. The dashboard map shows a pin for each.
    /// AgeSec is how long ago the last position ping was.
    public record LiveDriver(int Id, string Name, double Lat, double Lng,
                             int AgeSec, System.Collections.Generic.List<(string Order, string Address)> Stops) {
        /// No ping for more than 3 minutes: not a real position any more.
        public bool IsStale    => AgeSec > 180;
        /// Stops still open right now.
        public bool IsDelivering => Stops.Count > 0;
        /// <summary>
        /// Stale wins over delivering, so a driver with open stops but no ping for over 180 seconds
        /// shows grey, not green.
        /// </summary>
        public string ColorHex => IsStale ? "#607D8B" : (IsDelivering ? "#2E7D32" : "#1E88E5");
        /// <summary>
        /// Minutes round down: 119 seconds shows "1 min ago", and anything under 60 shows "just
        /// now".
        /// </summary>
        public string AgeText  => AgeSec < 60 ? "just now" : $"{AgeSec / 60} min ago";
    }

    /// Where the drivers are on the road, for the dashboard's driver map.
    public static class DriverLocations {

        /// A null Error means the list loaded (it may be empty). An Error string is
        /// returned when the restaurant isn't linked or the website can't be reached.
        public static async Task<(System.Collections.Generic.List<LiveDriver>? Drivers, string? Error)> LoadAsync() {
            // Both the website link and the till token must be set before any request is made.
            var url = RestaurantLink.Url("api/merchant/driver_locations.php");
            var token = RestaurantLink.PosToken;
            if (url is null || token.Length == 0)
                return (null, "Link your restaurant in Settings → DrateRix to see drivers.");

            var (ok, body) = await RestHttp.GetAsync(url, token);
            using var json = body;
            // A body without a "locations" property counts as unreachable, so an error is returned
            // rather than an empty list.
            if (!ok || json is null || !json.RootElement.TryGetProperty("locations", out _))
                return (null, "Can't reach the website — showing last known positions.");

            // Entries with no driver id or a blank lat or lng are dropped before parsing, so those
            // never reach double.Parse.
            var drivers = RestHttp.Arr(json.RootElement, "locations")
                .Where(d => RestHttp.I(d, "driver_id", -1) >= 0
                            && RestHttp.S(d, "lat", "").Length > 0 && RestHttp.S(d, "lng", "").Length > 0)
                .Select(d => new LiveDriver(
                    RestHttp.I(d, "driver_id", 0),
                    RestHttp.S(d, "name", ""),
                    double.Parse(RestHttp.S(d, "lat", ""), CultureInfo.InvariantCulture),
                    double.Parse(RestHttp.S(d, "lng", ""), CultureInfo.InvariantCulture),
                    RestHttp.I(d, "age_sec", 0),
                    RestHttp.Arr(d, "deliveries")
                        .Select(x => (RestHttp.S(x, "order_number", ""), RestHttp.S(x, "address", "")))
                        .ToList()))
                .ToList();
            // An empty list with a null error means the site answered but no driver qualified.
            return (drivers, null);
        }
    }
}
