namespace TouchPOS.Models;

/// <summary>
/// Plain settings holder; nothing here checks any of these values.
/// </summary>
public class AppSettings
{
    public string RestaurantName { get; set; } = "My Restaurant";
    public string Address { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Currency { get; set; } = "£";
    /// <summary>
    /// Rate as a fraction: 0.20 means 20%.
    /// </summary>
    public decimal TaxRate { get; set; } = 0.20m;

    // Receipt Printer (Star MCP / TCP)
    public string ReceiptPrinterIp { get; set; } = "";
    /// <summary>
    /// 9100 is the usual raw TCP printing port.
    /// </summary>
    public int ReceiptPrinterPort { get; set; } = 9100;

    // Kitchen Printer (Star MCP / TCP)
    public string KitchenPrinterIp { get; set; } = "";
    public int KitchenPrinterPort { get; set; } = 9100;

    // Windows Driver Printer
    public string ReceiptPrinterName { get; set; } = "";
    public string KitchenPrinterName { get; set; } = "";
    /// <summary>
    /// Printer jobs use Star line mode instead of ESC/POS. Kitchen and receipt printers each have
    /// both an IP and a driver name here; which one is used is decided outside this class.
    /// </summary>
    public bool PrinterStarMode { get; set; }

    // Order type toggles
    public bool OrderTypeEatIn { get; set; } = true;
    public bool OrderTypeCollection { get; set; } = true;
    public bool OrderTypeDelivery { get; set; } = true;

    // VAT mode
    public bool VatEnabled { get; set; } = true;     // true = Tax Table, false = No Tax
    /// <summary>
    /// When inclusive, menu prices already hold VAT, so a £12.00 item at 0.20 holds £2.00 of VAT.
    /// </summary>
    public bool VatInclusive { get; set; } = true;   // true = VAT already in menu price
    public bool VatOnDelivery { get; set; } = true;  // VAT applies to delivery orders

    // Receipt layout
    public int ReceiptCharWidth { get; set; } = 42;
    public string ReceiptFooter { get; set; } = "Thank you for your visit!";
    public int ReceiptCopies { get; set; } = 1;
    public string VatRegNumber { get; set; } = "";

    // Security
    public string AdminPin { get; set; } = "0000";

    // Online ordering — shared API token + restaurant subdomain
    /// <summary>
    /// This token and the two below are stored as plain text along with the other settings.
    /// </summary>
    public string OnlineApiToken { get; set; } = "";
    public string RestaurantSubdomain { get; set; } = "";
    /// <summary>Orders TV access token.</summary>
    public string OrdersToken { get; set; } = "";
    /// <summary>This POS terminal's own access token.</summary>
    public string RestaurantPosToken { get; set; } = "";
    public bool PrintOnlineOrders { get; set; } = true;
    /// <summary>Pull online orders into the till automatically (default OFF).</summary>
    public bool AutoAcceptOnlineOrders { get; set; }

    // DELIVERY -----------------------------------------------------------------

    /// <summary>
    /// Master switch - Eat-In / Collection only (default) or full delivery.
    /// </summary>
    public bool DeliveryEnabled { get; set; }

    // Card payments go through SumUp Solo card readers (see SumUpSoloService).
    /// <summary>Secret SumUp API key (Bearer auth).</summary>
    public string SumUpApiKey { get; set; } = "";
    /// <summary>SumUp merchant code - the API path names it.</summary>
    public string SumUpMerchantCode { get; set; } = "";
    /// <summary>Affiliate key; when set, sent with each checkout together with SumUpAppId.</summary>
    public string SumUpAffiliateKey { get; set; } = "";
    /// <summary>App id sent in the affiliate block of each checkout.</summary>
    public string SumUpAppId { get; set; } = "";
    /// <summary>Paired reader id (returned on pairing).</summary>
    public string SumUpReaderId { get; set; } = "";
    /// <summary>
    /// Name given to the reader when pairing; settings show it as the paired reader.
    /// </summary>
    public string SumUpReaderName { get; set; } = "";

    // DELIVERY GATES -----------------------------------------------------------
    public decimal DeliveryCharge { get; set; } = 2.50m;
    public decimal MinimumOrder { get; set; } = 15.00m;
    /// <summary>
    /// The delivery fee lapses once the subtotal reaches this; zero turns the rule off. The rule
    /// isn't applied in this class.
    /// </summary>
    public decimal FreeDeliveryThreshold { get; set; } = 30.00m;

    /// <summary>
    /// Fee and minimum from delivery area pricing instead of DeliveryCharge / MinimumOrder
    /// above. ON by default.
    /// </summary>
    public bool UseAreaPricing { get; set; } = true;
}
