/*
 * Lays out till printouts and sends them to a thermal printer. Each public print method builds its
 * bytes in a Ticket, which appends style commands and encoded text while tracking the current line
 * width, then passes the finished array to SendAsync. SendAsync picks the receipt or kitchen
 * printer's settings and routes the job to SendToSpooler, which uses the winspool.drv calls
 * declared at the end, or to SendTcpAsync. Both report success as null and failure as a message,
 * and the bool methods return true only for null.
 */
using System.Globalization;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using TouchPOS.Models;

namespace TouchPOS.Services;

/// <summary>
/// Receipts, kitchen tickets, reports and the cash drawer on the till's thermal printers. Each job
/// goes out as raw printer commands (ESC/POS, or Star line mode when PrinterStarMode is set),
/// either through the Windows spooler to a named printer or straight over TCP to the printer's IP.
/// Nothing here throws to the caller: a job that can't be printed comes back as false (or, for the
/// test page, as the reason).
/// </summary>
public static class PrintService
{
    // The first entry of the printer pickers in settings: no Windows printer, use the IP.
    private const string NoWindowsPrinter = "(none — use TCP/IP below)";
    // How long an unreachable printer may hold a job up.
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(4);
    /// <summary>
    /// Dates and amounts use the invariant culture, so a printout looks the same whatever regional
    /// settings the till runs under.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    // Code page 858 (850 with the euro) holds £; each job switches the printer to it first.
    private static readonly Encoding CodePage;

    /// <summary>
    /// Must run before CodePage is used; on .NET the legacy code pages such as 858 are only
    /// available once CodePagesEncodingProvider has been registered, and GetEncoding(858) throws
    /// without it.
    /// </summary>
    static PrintService()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        CodePage = Encoding.GetEncoding(858);
    }

    public static async Task<bool> PrintReceiptAsync(Order order, AppSettings settings)
    {
        // SendAsync returns null when the job went out, so the comparison turns its message into
        // false; any exception while building the layout also ends as false.
        try { return await SendAsync(Receipt(order, settings), settings, kitchen: false) == null; }
        catch { return false; }
    }

    public static async Task<bool> PrintKitchenAsync(Order order, AppSettings settings)
    {
        try { return await SendAsync(Kitchen(order, settings), settings, kitchen: true) == null; }
        catch { return false; }
    }

    public static async Task OpenCashDrawerAsync(AppSettings settings)
    {
        // The drawer kick goes to the receipt printer, and SendAsync's result is dropped, so a
        // failed kick leaves no trace.
        try { await SendAsync(new Ticket(settings).Drawer().ToArray(), settings, kitchen: false); }
        catch { /* no drawer to open */ }
    }

    /// <summary>
    /// Only lays out figures the caller has already worked out; nothing here adds or checks them.
    /// </summary>
    public static async Task<bool> PrintZReportAsync(DateTime date, int orders, decimal revenue, decimal vat, decimal net,
        int deliveries, int collections, decimal cash, decimal card, int drawerOpens,
        List<(string name, decimal cash, decimal card)> drivers, List<ReportRow> topItems, AppSettings settings,
        (decimal otherCash, decimal collectionCash, decimal deliveryCash) cashSplit,
        (decimal onlineCharges, decimal tillCharges, int onlineCount, int tillCount) deliveryCharges,
        OnlineReportTotals online)
    {
        try
        {
            string M(decimal v) => Money(v, settings);
            var t = new Ticket(settings);
            // Size(false, false) after the title restores normal width, so the Pair lines that
            // follow use the full ReceiptCharWidth rather than half of it.
            t.Centre(true).Bold(true).Size(true, true).Wrapped("Z REPORT").Size(false, false).Bold(false)
             .Wrapped(settings.RestaurantName)
             .Line(date.ToString("dd/MM/yyyy", Inv))
             .Line("Printed " + DateTime.Now.ToString("dd/MM/yyyy HH:mm", Inv))
             .Centre(false).Rule()
             .Pair("Orders", orders.ToString(Inv))
             .Pair("Revenue", M(revenue))
             .Pair("VAT", M(vat))
             .Pair("Net", M(net))
             .Pair("Deliveries", deliveries.ToString(Inv))
             .Pair("Collections", collections.ToString(Inv))
             .Rule().Bold(true).Line("PAYMENTS").Bold(false)
             .Pair("Cash", M(cash))
             .Pair("Card", M(card))
             .Pair("  Cash eat in", M(cashSplit.otherCash))
             .Pair("  Cash collection", M(cashSplit.collectionCash))
             .Pair("  Cash delivery", M(cashSplit.deliveryCash))
             .Pair("Drawer opens", drawerOpens.ToString(Inv))
             .Rule().Bold(true).Line("DELIVERY CHARGES").Bold(false)
             .Pair($"Till ({deliveryCharges.tillCount})", M(deliveryCharges.tillCharges))
             .Pair($"Online ({deliveryCharges.onlineCount})", M(deliveryCharges.onlineCharges))
             .Rule().Bold(true).Line("ONLINE ORDERS").Bold(false)
             .Pair($"Delivery ({online.DeliveryCount})", M(online.DeliveryTotal))
             .Pair("  Cash", M(online.DeliveryCash))
             .Pair("  Card", M(online.DeliveryCard))
             .Pair("  Other", M(online.DeliveryOther))
             .Pair($"Collection ({online.CollectionCount})", M(online.CollectionTotal))
             .Pair("  Cash", M(online.CollectionCash))
             .Pair("  Card", M(online.CollectionCard))
             .Pair("  Other", M(online.CollectionOther))
             .Pair("Online total", M(online.Total));
            // The driver and top item sections appear only when their lists have entries, while
            // the fixed sections above always print, with zero amounts if need be.
            if (drivers.Count > 0)
            {
                t.Rule().Bold(true).Line("DRIVERS").Bold(false);
                foreach (var d in drivers)
                    t.Wrapped(d.name).Pair("  Cash", M(d.cash)).Pair("  Card", M(d.card));
            }
            if (topItems.Count > 0)
            {
                t.Rule().Bold(true).Line("TOP ITEMS").Bold(false);
                foreach (var i in topItems)
                    t.Pair($"{i.Quantity} x {i.ItemName}", M(i.Revenue));
            }
            t.Cut();
            return await SendAsync(t.ToArray(), settings, kitchen: false) == null;
        }
        catch { return false; }
    }

    public static async Task<bool> PrintVatQuarterAsync(int year, int quarter, List<VatMonthRow> rows, AppSettings settings)
    {
        try
        {
            string M(decimal v) => Money(v, settings);
            var t = new Ticket(settings);
            t.Centre(true).Bold(true).Size(true, true).Wrapped("VAT REPORT").Size(false, false)
             .Line($"Q{quarter} {year}").Bold(false)
             .Wrapped(settings.RestaurantName);
            if (settings.VatRegNumber != "") t.Wrapped("VAT No: " + settings.VatRegNumber);
            t.Centre(false).Rule();
            // One block per month row; with no rows the header is followed straight by a TOTAL of
            // 0 orders and zero amounts.
            foreach (var r in rows)
                t.Bold(true).Pair(r.MonthLabel, $"{r.OrderCount} orders").Bold(false)
                 .Pair("  Gross", M(r.Gross)).Pair("  VAT", M(r.Vat)).Pair("  Net", M(r.Net))
                 .Pair("  Cash", M(r.Cash)).Pair("  Card", M(r.Card));
            // The totals are summed again from the rows here, so they always match the month
            // blocks printed above.
            t.Rule().Bold(true).Pair("TOTAL", $"{rows.Sum(r => r.OrderCount)} orders").Bold(false)
             .Pair("  Gross", M(rows.Sum(r => r.Gross))).Pair("  VAT", M(rows.Sum(r => r.Vat)))
             .Pair("  Net", M(rows.Sum(r => r.Net))).Pair("  Cash", M(rows.Sum(r => r.Cash)))
             .Pair("  Card", M(rows.Sum(r => r.Card)))
             .Cut();
            return await SendAsync(t.ToArray(), settings, kitchen: false) == null;
        }
        catch { return false; }
    }

    /// <summary>The printers installed in Windows; none on a machine without the spooler.</summary>
    public static IEnumerable<string> GetInstalledPrinters()
    {
        var names = new List<string>();
        if (!OperatingSystem.IsWindows()) return names;
        try
        {
            const int flags = 2 | 4;   // PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS
            // The first call passes no buffer only to learn the size required in needed, so its
            // result is ignored; needed of 0 means there is nothing to list.
            EnumPrinters(flags, null, 4, IntPtr.Zero, 0, out int needed, out _);
            if (needed == 0) return names;
            IntPtr buffer = Marshal.AllocHGlobal(needed);
            try
            {
                // The buffer holds count PrinterInfo4 records one after another, with the strings
                // they point to stored later in the same buffer, so every name is copied out
                // before the buffer is freed.
                if (!EnumPrinters(flags, null, 4, buffer, needed, out _, out int count)) return names;
                int size = Marshal.SizeOf<PrinterInfo4>();
                for (int i = 0; i < count; i++)
                {
                    var info = Marshal.PtrToStructure<PrinterInfo4>(buffer + i * size);
                    if (!string.IsNullOrEmpty(info.PrinterName)) names.Add(info.PrinterName);
                }
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        catch { /* no spooler */ }
        return names;
    }

    /// <summary>A short test page on the receipt or kitchen printer. Null when it printed, else
    /// what went wrong.</summary>
    public static async Task<string?> TestPrintAsync(string restaurantName, AppSettings settings, bool kitchen)
    {
        try
        {
            var t = new Ticket(settings);
            // Prints the mode in use and a sample amount through Money, so the currency sign can
            // be checked on paper; with Currency set to "£" it reads "Currency: £12.34".
            t.Centre(true).Bold(true).Size(true, true).Wrapped("TEST PRINT").Size(false, false).Bold(false)
             .Wrapped(restaurantName)
             .Line(kitchen ? "Kitchen printer" : "Receipt printer")
             .Line(DateTime.Now.ToString("dd/MM/yyyy HH:mm", Inv))
             .Line(settings.PrinterStarMode ? "Star line mode" : "ESC/POS")
             .Line("Currency: " + Money(12.34m, settings))
             .Centre(false).Cut();
            // Unlike the other print methods, this returns SendAsync's message itself so settings
            // can show why the test failed.
            return await SendAsync(t.ToArray(), settings, kitchen);
        }
        catch (Exception ex) { return ex.Message; }
    }

    // ── Layouts ───────────────────────────────────────────────────

    private static byte[] Receipt(Order order, AppSettings s)
    {
        string M(decimal v) => Money(v, s);
        var t = new Ticket(s);
        // All copies go into one Ticket and so one job, each ending in its own cut; a
        // ReceiptCopies of 0 or below still gives one copy.
        for (int copy = 0; copy < Math.Max(1, s.ReceiptCopies); copy++)
        {
            t.Centre(true).Bold(true).Size(true, true).Wrapped(s.RestaurantName).Size(false, false).Bold(false);
            if (s.Address != "") t.Wrapped(s.Address);
            if (s.Phone != "") t.Wrapped("Tel: " + s.Phone);
            if (s.VatRegNumber != "") t.Wrapped("VAT No: " + s.VatRegNumber);
            // Double height only, so the order number keeps the full line width.
            t.Centre(false).Rule()
             .Bold(true).Size(false, true).Line("Order #" + Number(order)).Size(false, false).Bold(false)
             .Line(order.CreatedAt.ToString("dd/MM/yyyy HH:mm", Inv))
             .Line(TypeName(order.OrderType));
            if (order.TableNumber != "") t.Wrapped("Table: " + order.TableNumber);
            // Customer name, phone and address print only for collection and delivery orders.
            if (order.OrderType != OrderType.EatIn)
            {
                if (order.CustomerName != "") t.Wrapped("Name: " + order.CustomerName);
                if (order.CustomerPhone != "") t.Wrapped("Phone: " + order.CustomerPhone);
                if (order.DeliveryAddress != "") t.Wrapped("Address: " + order.DeliveryAddress);
            }
            t.Rule();
            foreach (var item in order.Items)
            {
                t.Pair($"{item.Quantity} x {item.Name}", M(item.LineTotal));
                // Options and notes wrap with an indent, so their continuation lines stay under
                // the item text instead of starting at the margin.
                if (item.HasOptions) t.Wrapped("   " + item.OptionsDisplay, "   ");
                if (item.HasNote) t.Wrapped("   * " + item.Notes, "     ");
            }
            t.Rule().Pair("Subtotal", M(order.Subtotal));
            if (order.DeliveryCharge > 0) t.Pair("Delivery", M(order.DeliveryCharge));
            // The discount is passed as a negative amount, so Money prints it with a leading
            // minus, for example "-£2.00".
            if (order.DiscountAmount > 0) t.Pair("Discount", M(-order.DiscountAmount));
            if (order.VatEnabled)
            {
                // TaxRate is a fraction: 0.2 gives "20%" and 0.125 gives "12.5%", since the "0.##"
                // format drops trailing zeros.
                string rate = (order.TaxRate * 100).ToString("0.##", Inv) + "%";
                t.Pair(order.VatInclusive ? $"VAT included @ {rate}" : $"VAT @ {rate}", M(order.TaxAmount));
            }
            t.Bold(true).Size(false, true).Pair("TOTAL", M(order.Total)).Size(false, false).Bold(false).Rule();
            // An order with no payment method prints NOT PAID; otherwise the method's enum name is
            // printed with the amount paid, and change only when it is above zero.
            if (order.PaymentMethod == PaymentMethod.None)
                t.Bold(true).Line("NOT PAID").Bold(false);
            else
            {
                t.Pair("Paid by " + order.PaymentMethod, M(order.AmountPaid));
                if (order.Change > 0) t.Pair("Change", M(order.Change));
            }
            if (s.ReceiptFooter != "") t.Rule().Centre(true).Wrapped(s.ReceiptFooter).Centre(false);
            t.Cut();
        }
        return t.ToArray();
    }

    private static byte[] Kitchen(Order order, AppSettings s)
    {
        var t = new Ticket(s);
        // The header is double width and height, so Wrapped fits these lines to half of
        // ReceiptCharWidth.
        t.Centre(true).Bold(true).Size(true, true)
         .Wrapped("ORDER #" + Number(order))
         .Wrapped(TypeName(order.OrderType).ToUpperInvariant());
        if (order.TableNumber != "") t.Wrapped("Table " + order.TableNumber);
        t.Size(false, false).Bold(false).Line(order.CreatedAt.ToString("HH:mm", Inv));
        // A scheduled order carries its due date and time in double height under the time it was
        // taken.
        if (order.ScheduledFor is DateTime due)
            t.Bold(true).Size(false, true).Line("FOR " + due.ToString("dd/MM HH:mm", Inv)).Size(false, false).Bold(false);
        t.Centre(false).Rule();
        foreach (var item in order.Items)
        {
            // Kitchen lines carry no prices; each item is bold and double height, with
            // continuation lines indented four spaces.
            t.Bold(true).Size(false, true).Wrapped($"{item.Quantity} x {item.Name}", "    ").Size(false, false).Bold(false);
            if (item.HasOptions) t.Wrapped("    " + item.OptionsDisplay, "    ");
            if (item.HasNote) t.Bold(true).Wrapped("    * " + item.Notes, "      ").Bold(false);
        }
        t.Rule();
        // A kitchen note that is empty or only spaces prints nothing, not even its rule.
        if (!string.IsNullOrWhiteSpace(order.KitchenNote))
            t.Bold(true).Wrapped("NOTE: " + order.KitchenNote).Bold(false).Rule();
        return t.Cut().ToArray();
    }

    /// <summary>
    /// The daily number when one has been given, else the order's Id: DailyNumber 0 with Id 512
    /// prints "512".
    /// </summary>
    private static string Number(Order order) => (order.DailyNumber > 0 ? order.DailyNumber : order.Id).ToString(Inv);

    private static string TypeName(OrderType type) => type switch
    {
        OrderType.Collection => "Collection",
        OrderType.Delivery => "Delivery",
        _ => "Eat In",
    };

    /// <summary>
    /// The sign goes in front of the currency and the amount is always two decimals: -2.5 with "£"
    /// gives "-£2.50".
    /// </summary>
    private static string Money(decimal v, AppSettings s) => (v < 0 ? "-" : "") + s.Currency + Math.Abs(v).ToString("F2", Inv);

    /// <summary>One job's bytes: text in code page 858, the style commands in ESC/POS or Star line
    /// mode. Text is fitted to ReceiptCharWidth (half that while double width is on).</summary>
    private sealed class Ticket
    {
        private const byte Esc = 0x1B, Gs = 0x1D;
        private readonly List<byte> _bytes = new();
        private readonly bool _star;
        private readonly int _width;
        /// <summary>
        /// Set only by Size; while true, Width is halved so text, rules and pairs fit double-width
        /// characters.
        /// </summary>
        private bool _wide;

        public Ticket(AppSettings settings)
        {
            _star = settings.PrinterStarMode;
            _width = settings.ReceiptCharWidth;
            // Initialise, then select code page 858.
            Raw(Esc, (byte)'@');
            // Every job starts with these commands, so a style left on by an earlier job does not
            // carry into this one.
            if (_star) Raw(Esc, Gs, (byte)'t', 4); else Raw(Esc, (byte)'t', 19);
        }

        /// <summary>
        /// Integer division: a width of 42 gives 21 and 33 gives 16 while double width is on.
        /// </summary>
        private int Width => _wide ? _width / 2 : _width;

        public byte[] ToArray() => _bytes.ToArray();

        private Ticket Raw(params byte[] bytes) { _bytes.AddRange(bytes); return this; }

        /// <summary>
        /// Star mode has separate on and off commands, while ESC/POS sends one command with a 1 or
        /// 0 flag.
        /// </summary>
        public Ticket Bold(bool on) => _star
            ? Raw(Esc, (byte)(on ? 'E' : 'F'))
            : Raw(Esc, (byte)'E', (byte)(on ? 1 : 0));

        /// <summary>
        /// Both width and height are set on every call, so Size(false, false) clears both; in
        /// ESC/POS, width sits in bit 4 and height in bit 0 of a single byte.
        /// </summary>
        public Ticket Size(bool wide, bool high)
        {
            _wide = wide;
            return _star
                ? Raw(Esc, (byte)'i', (byte)(high ? 1 : 0), (byte)(wide ? 1 : 0))
                : Raw(Gs, (byte)'!', (byte)((wide ? 0x10 : 0) | (high ? 0x01 : 0)));
        }

        public Ticket Centre(bool on) => _star
            ? Raw(Esc, Gs, (byte)'a', (byte)(on ? 1 : 0))
            : Raw(Esc, (byte)'a', (byte)(on ? 1 : 0));

        /// <summary>Feeds to the cutter and cuts (partial cut).</summary>
        public Ticket Cut() => _star ? Raw(Esc, (byte)'d', 3) : Raw(Gs, (byte)'V', 66, 0);

        /// <summary>Kicks the cash drawer wired to the printer.</summary>
        public Ticket Drawer() => _star ? Raw(0x07) : Raw(Esc, (byte)'p', 0, 25, 250);

        public Ticket Line(string text = "")
        {
            // Characters that code page 858 lacks are replaced by the encoding's fallback
            // character instead of causing an error; each line ends with a line feed.
            _bytes.AddRange(CodePage.GetBytes(text));
            return Raw(0x0A);
        }

        /// <summary>
        /// The rule spans the current Width, so one drawn while double width is on comes out half
        /// as many dashes.
        /// </summary>
        public Ticket Rule() => Line(new string('-', Width));

        /// <summary>Text over as many lines as it needs; lines after the first start with indent.</summary>
        public Ticket Wrapped(string text, string indent = "")
        {
            foreach (var line in Wrap(text, Width, indent)) Line(line);
            return this;
        }

        /// <summary>Label on the left, value flush right; a long label wraps under itself.</summary>
        public Ticket Pair(string label, string value)
        {
            // The label gets what is left after the value and one space, but never less than 1.
            // With a width of 42 and "£12.34", room is 35: the label is padded to 35 characters,
            // and the line comes to 42.
            int room = Math.Max(1, Width - value.Length - 1);
            // Wrap always returns at least one line, so lines[0] exists even for an empty label;
            // continuation lines start with three spaces and carry no value.
            var lines = Wrap(label, room, "   ");
            Line(lines[0].PadRight(room) + " " + value);
            foreach (var line in lines.Skip(1)) Line(line);
            return this;
        }

        /// <summary>
        /// Greedy word wrap: words are added while they fit, and a full line is flushed before the
        /// next word. Splitting on spaces with empty entries removed collapses runs of spaces
        /// inside the text to one.
        /// </summary>
        private static List<string> Wrap(string text, int width, string indent)
        {
            var lines = new List<string>();
            // Leading spaces stay on the first line only, so a label like "  Cash" keeps its
            // indent; later lines begin with indent instead.
            string line = text[..(text.Length - text.TrimStart(' ').Length)];   // a leading indent is kept
            bool empty = true;   // the line holds no word yet
            foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                string w = word;
                // A word that would push a non-empty line past the width starts a new line that
                // begins with indent.
                if (!empty && line.Length + 1 + w.Length > width) { lines.Add(line); line = indent; empty = true; }
                // A word longer than the line is split across lines.
                while (empty && w.Length > 1 && line.Length + w.Length > width)
                {
                    // At least one character is taken each pass so the loop always moves on. With
                    // width 10 and no indent, a 25-character word becomes lines of 10 and 10, and
                    // the last 5 characters stay on the current line. A one-character word is
                    // never split.
                    int fit = Math.Max(1, width - line.Length);
                    lines.Add(line + w[..fit]);
                    w = w[fit..];
                    line = indent;
                }
                line += (empty ? "" : " ") + w;
                empty = false;
            }
            // The last line is always added, even when the text holds no words, which gives one
            // line holding the leading spaces or nothing.
            lines.Add(line);
            return lines;
        }
    }

    // ── Sending ───────────────────────────────────────────────────

    /// <summary>Sends one job to the receipt or kitchen printer: a Windows printer by name when one
    /// is chosen, else raw TCP to the IP. Null when it went, else what went wrong.</summary>
    private static async Task<string?> SendAsync(byte[] job, AppSettings s, bool kitchen)
    {
        // The kitchen flag picks which printer's name, IP and port are used; name and IP are
        // trimmed so stray spaces don't count as a setting.
        string name = (kitchen ? s.KitchenPrinterName : s.ReceiptPrinterName).Trim();
        string ip = (kitchen ? s.KitchenPrinterIp : s.ReceiptPrinterIp).Trim();
        int port = kitchen ? s.KitchenPrinterPort : s.ReceiptPrinterPort;
        try
        {
            // A Windows printer takes precedence over an IP address, and the first entry of the
            // printer picker counts as no printer.
            if (name != "" && name != NoWindowsPrinter)
                return await Task.Run(() => SendToSpooler(name, job)).WaitAsync(Timeout);
            if (ip != "")
                return await SendTcpAsync(ip, port, job);
            return $"No {(kitchen ? "kitchen" : "receipt")} printer set: choose a Windows printer or enter its IP address.";
        }
        catch (TimeoutException) { return $"Printer '{name}' did not answer."; }
        catch (Exception ex) { return ex.Message; }
    }

    private static async Task<string?> SendTcpAsync(string ip, int port, byte[] job)
    {
        // One token covers connecting, writing and flushing together, so the whole send is limited
        // to Timeout, not each step.
        using var cts = new CancellationTokenSource(Timeout);
        using var client = new TcpClient();
        try
        {
            await client.ConnectAsync(ip, port, cts.Token);
            var stream = client.GetStream();
            await stream.WriteAsync(job, cts.Token);
            await stream.FlushAsync(cts.Token);
            // Closing the sending half of the connection tells the printer the data has ended
            // before the socket is disposed.
            client.Client.Shutdown(SocketShutdown.Send);
            return null;
        }
        catch (OperationCanceledException) { return $"No answer from {ip}:{port}."; }
        catch (Exception ex) { return $"Can't reach {ip}:{port}: {ex.Message}"; }
    }

    private static string? SendToSpooler(string printer, byte[] job)
    {
        // GetLastWin32Error reports the failed call's code because these imports set SetLastError.
        if (!OpenPrinter(printer, out IntPtr handle, IntPtr.Zero))
            return $"Can't open printer '{printer}' (error {Marshal.GetLastWin32Error()}).";
        try
        {
            // The RAW data type has the spooler pass the bytes to the printer unchanged instead of
            // rendering them through the driver.
            var doc = new DocInfo1 { DocName = "TouchPOS", DataType = "RAW" };
            // StartDocPrinter returns the job's id, and 0 when it fails.
            if (StartDocPrinter(handle, 1, doc) == 0)
                return $"Printer '{printer}' refused the job (error {Marshal.GetLastWin32Error()}).";
            try
            {
                StartPagePrinter(handle);
                // Success needs WritePrinter to return true and to have taken every byte; the
                // nested finally blocks end the document and close the handle on every path after
                // each was opened.
                bool ok = WritePrinter(handle, job, job.Length, out int written) && written == job.Length;
                EndPagePrinter(handle);
                return ok ? null : $"Printer '{printer}' took only part of the job (error {Marshal.GetLastWin32Error()}).";
            }
            finally { EndDocPrinter(handle); }
        }
        finally { ClosePrinter(handle); }
    }

    // ── winspool.drv ──────────────────────────────────────────────

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DocInfo1
    {
        /// <summary>
        /// Field order follows DOC_INFO_1; OutputFile left null sends the output to the printer
        /// itself.
        /// </summary>
        public string? DocName;
        public string? OutputFile;
        public string? DataType;
    }

    /// <summary>
    /// Field order and Unicode strings follow PRINTER_INFO_4, so a record's size matches the step
    /// GetInstalledPrinters uses to walk the buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PrinterInfo4
    {
        public string? PrinterName;
        public string? ServerName;
        public int Attributes;
    }

    /// <summary>
    /// The wide-character entry points are bound by name, so printer and document names are passed
    /// as Unicode.
    /// </summary>
    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string printerName, out IntPtr handle, IntPtr defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr handle);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(IntPtr handle, int level, [In] DocInfo1 docInfo);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr handle);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr handle, byte[] bytes, int count, out int written);

    [DllImport("winspool.drv", EntryPoint = "EnumPrintersW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumPrinters(int flags, string? name, int level, IntPtr buffer, int bufferSize,
        out int needed, out int returned);
}
