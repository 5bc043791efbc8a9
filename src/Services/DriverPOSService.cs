/*
 * Stamps or clears a driver on a stored POS order at the merchant's driver endpoint without
 * waiting for a reply. Both public calls key the order by its id as a string plus its creation
 * time to the second, then pass the payload to Fire.
 */
using TouchPOS.Models;

namespace TouchPOS.Services;

/// <summary>POS↔<c>driver_pos.php</c> sidecar: stamp/clear the driver assignment on a stored
/// order (fire-and-forget).
/// </summary>
public static class DriverPOSService
{
    private static string? Endpoint => RestaurantLink.Url("api/merchant/driver_pos.php");

    /// <summary>
    /// The created_at format matches the key PosStatusMap builds for its exact lookups.
    /// </summary>
    public static void Assign(Driver d, int posOrderId, DateTime createdAt)
        => Fire(new { action = "assign", pos_order_id = posOrderId.ToString(), created_at = createdAt.ToString("yyyy-MM-dd HH:mm:ss"),
                      driver_id = d.Id, driver_name = d.Name });

    public static void Unassign(int posOrderId, DateTime createdAt)
        => Fire(new { action = "unassign", pos_order_id = posOrderId.ToString(), created_at = createdAt.ToString("yyyy-MM-dd HH:mm:ss") });

    private static void Fire(object payload)
    {
        var url = Endpoint; var token = RestaurantLink.PosToken;
        // Without a link URL or token nothing is sent, and the caller is not told.
        if (url == null || token.Length == 0) return;
        // Runs in the background. The response document is disposed unread, so the caller never
        // learns the outcome.
        _ = System.Threading.Tasks.Task.Run(async () => { (await RestHttp.PostAsync(url, token, payload)).Item2?.Dispose(); });
    }
}
