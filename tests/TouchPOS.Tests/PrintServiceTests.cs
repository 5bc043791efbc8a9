/*
 * Drives PrintService against a TcpListener on a loopback port chosen by the OS, so each test
 * reads back the exact bytes a network printer would receive. JobAsync points both the receipt and
 * kitchen printer settings at that port and starts an accept-and-read task before printing. It
 * returns once the print call has reported success and the connection has closed. The sample order
 * has two lines, a 2.00 discount and 20.00 paid in cash. The tests check receipt text, the kitchen
 * ticket, failure on an unset or closed printer, and each mode's cut bytes.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using TouchPOS.Models;
using TouchPOS.Services;

namespace TouchPOS.Tests;

/// <summary>Receipts and kitchen tickets as they reach a printer on raw TCP, here a listener the
/// test owns.</summary>
public class PrintServiceTests
{
    /// <summary>
    /// The byte sequences the tests expect at a cut, one per printer mode. Each must appear only in
    /// its own mode.
    /// </summary>
    private static readonly byte[] EscPosCut = { 0x1D, 0x56, 66, 0 };
    private static readonly byte[] StarCut = { 0x1B, (byte)'d', 3 };

    private static Order Order() => new()
    {
        DailyNumber = 7, OrderType = OrderType.EatIn, TableNumber = "4", PaymentMethod = PaymentMethod.Cash,
        DiscountAmount = 2.00m, AmountPaid = 20.00m, KitchenNote = "Birthday table",
        Items =
        {
            new OrderItem { Name = "Burger", UnitPrice = 8.50m, Quantity = 2, OptionsCharge = 0.50m, Options = { "Extras::Cheese" } },
            new OrderItem { Name = "Chips", UnitPrice = 3.00m, Quantity = 1, Notes = "well done" },
        },
    };

    /// <summary>Runs one print against a fresh listener and returns the bytes the printer got.</summary>
    private static async Task<byte[]> JobAsync(Func<AppSettings, Task<bool>> print, bool star = false)
    {
        // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint after Start.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var settings = new AppSettings
            {
                ReceiptPrinterIp = "127.0.0.1", ReceiptPrinterPort = port,
                KitchenPrinterIp = "127.0.0.1", KitchenPrinterPort = port, PrinterStarMode = star,
            };
            // The accept runs on its own task, started before printing, so the printer's connect
            // can complete. CopyToAsync returns only when the sending side closes the socket,
            // which is how the whole job is captured.
            var received = Task.Run(async () =>
            {
                using var client = await listener.AcceptTcpClientAsync();
                var bytes = new MemoryStream();
                await client.GetStream().CopyToAsync(bytes);
                return bytes.ToArray();
            });
            Assert.True(await print(settings));
            // The 5-second wait makes a job that never closes its connection fail instead of
            // hanging the test.
            return await received.WaitAsync(TimeSpan.FromSeconds(5));
        }
        finally { listener.Stop(); }
    }

    private static string Text(byte[] job)
    {
        // Code-page encodings are not available on .NET Core until CodePagesEncodingProvider is
        // registered. Code page 858 turns the job back into text, pound signs included, for
        // matching.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return Encoding.GetEncoding(858).GetString(job);
    }

    [Fact]
    public async Task ReceiptCarriesLinesTotalsAndChange()
    {
        string text = Text(await JobAsync(s => PrintService.PrintReceiptAsync(Order(), s)));

        // Burger is (8.50 + 0.50) x 2 = 18.00, so the subtotal is 21.00 and the total after the
        // 2.00 discount is 19.00. The included VAT of 3.50 is 21.00 / 6, worked out before the
        // discount. Change is 20.00 - 19.00 = 1.00. The " +" in each pattern allows any padding
        // between label and amount.
        Assert.Matches(@"2 x Burger +£18\.00", text);
        Assert.Contains("Cheese", text);
        Assert.Matches(@"1 x Chips +£3\.00", text);
        Assert.Matches(@"Subtotal +£21\.00", text);
        Assert.Matches(@"Discount +-£2\.00", text);
        Assert.Matches(@"VAT included @ 20% +£3\.50", text);
        Assert.Matches(@"TOTAL +£19\.00", text);
        Assert.Matches(@"Paid by Cash +£20\.00", text);
        Assert.Matches(@"Change +£1\.00", text);
    }

    [Fact]
    public async Task KitchenTicketCarriesItemsAndNotesButNoPrices()
    {
        string text = Text(await JobAsync(s => PrintService.PrintKitchenAsync(Order(), s)));

        Assert.Contains("2 x Burger", text);
        Assert.Contains("Cheese", text);
        Assert.Contains("1 x Chips", text);
        Assert.Contains("well done", text);
        Assert.Contains("Birthday table", text);
        // The ticket must not contain a pound sign or a unit price anywhere.
        Assert.DoesNotContain("£", text);
        Assert.DoesNotContain("8.50", text);
    }

    [Fact]
    public async Task UnconfiguredOrUnreachablePrinterReturnsFalse()
    {
        // With default AppSettings no printer is set, so the receipt call returns false. For the
        // same case, TestPrintAsync returns something non-null.
        Assert.False(await PrintService.PrintReceiptAsync(Order(), new AppSettings()));
        Assert.NotNull(await PrintService.TestPrintAsync("Test", new AppSettings(), kitchen: true));

        // Starting and then stopping a listener gives a port that was just free and now has
        // nothing listening. The connect is refused, and the receipt call must return false rather
        // than throw.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int closed = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var settings = new AppSettings { ReceiptPrinterIp = "127.0.0.1", ReceiptPrinterPort = closed };
        Assert.False(await PrintService.PrintReceiptAsync(Order(), settings));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task EachModeSendsItsOwnCut(bool star)
    {
        byte[] job = await JobAsync(s => PrintService.PrintReceiptAsync(Order(), s), star);

        Assert.Equal(star, Contains(job, StarCut));
        Assert.Equal(!star, Contains(job, EscPosCut));
    }

    /// <summary>
    /// Searches the whole job, so the sequence may sit anywhere in it.
    /// </summary>
    private static bool Contains(byte[] job, byte[] part) => job.AsSpan().IndexOf(part) >= 0;
}
