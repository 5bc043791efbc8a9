/*
 * Shows one month's flat rate VAT return in a full-screen window. Each load asks VatReturnApi for
 * the month by a yyyy-MM key, and Render rebuilds the whole body from the answer: takings cards,
 * per-method breakdowns, editable rate and capital item inputs, the nine boxes, and a comparison
 * with standard-rate VAT. Saving sends the inputs back and redraws from the figures returned. The
 * key is captured before each await and compared after it, so an answer for a month no longer on
 * screen is dropped.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using TouchPOS.Services;

namespace TouchPOS.Views;

// HMRC-style return for the flat rate scheme: total online+tills takings, flat
// rate £-amount on its own, capital item (≥ £2,000 inc VAT) tracked separately
// (not affected by the rate). Month navigable; every box amount gets a COPY button.
public class VatReturnWindow : Window
{
    /// <summary>
    /// Used for every displayed amount and the title month, e.g. Money(1234.5m) gives "£1,234.50".
    /// </summary>
    private static readonly CultureInfo Uk = CultureInfo.GetCultureInfo("en-GB");

    /// <summary>
    /// Every navigation moves this by whole months; Key and MonthTitle are both derived from it, so
    /// stale-answer checks compare against its current value.
    /// </summary>
    private DateTime _month;                 // first day of the month being viewed
    private readonly TextBlock _title;
    private readonly Button _next;
    private readonly StackPanel _body;
    /// <summary>
    /// Recreated on every Render, so SaveAsync always reads the boxes currently on screen; null
    /// until the first successful render.
    /// </summary>
    private TextBox? _rate, _capVat, _capNet; // editable scheme inputs

    /// <summary>
    /// Invariant culture keeps the key in digits, e.g. "2024-03", whatever the machine's culture.
    /// </summary>
    private string Key => _month.ToString("yyyy-MM", CultureInfo.InvariantCulture);
    private string MonthTitle => _month.ToString("MMMM yyyy", Uk);

    // Boxes 6-9 are whole pounds per HMRC.
    private static readonly (string n, string label)[] Boxes =
    {
        ("1", "VAT due on sales (flat rate % × takings)"),
        ("2", "VAT due on acquisitions"),
        ("3", "Total VAT due (Box 1 + Box 2)"),
        ("4", "VAT reclaimed (capital items £2,000+ only)"),
        ("5", "Net VAT to pay (Box 3 − Box 4)"),
        ("6", "Total sales incl. VAT (flat rate turnover)"),
        ("7", "Total purchases excl. VAT (capital items)"),
        ("8", "Supplies to EU"),
        ("9", "Acquisitions from EU"),
    };

    /// <summary>
    /// Display form only; the COPY buttons and inputs use invariant, symbol-free forms instead.
    /// </summary>
    private static string Money(decimal v) => "£" + v.ToString("N2", Uk);

    // Plain number for the inputs (no currency symbol/commas).
    private static string Plain(decimal v) =>
        v == Math.Round(v) ? ((long)v).ToString(CultureInfo.InvariantCulture)
                           : v.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Confirmation text shown under the inputs; set by SaveAsync before Render reads it, cleared
    /// when another load starts.
    /// </summary>
    private string _saved = "";
    /// <summary>
    /// Blocks a second save while one is in flight.
    /// </summary>
    private bool _busy;

    public VatReturnWindow()
    {
        DateTime now = DateTime.Today;
        // On any day of a month this is the first day of the month before.
        _month = new DateTime(now.Year, now.Month, 1).AddMonths(-1);  // default: last full month
        _title = Ui.Text("", 18, true, "#FFFFFF");

        Title = "VAT return";
        WindowState = WindowState.Maximized;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        Background = Ui.Hex("#1D1D21");
        // If the icon resource cannot be loaded, the exception is ignored and the window keeps the
        // default icon.
        try { Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/app.ico")); } catch { }

        var bar = new DockPanel { Background = Ui.Hex("#202024"), Height = 64, LastChildFill = false };
        var headTitle = Ui.Text("VAT RETURN", 22, true, "#FFFFFF", new Thickness(20, 0, 24, 0));
        headTitle.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(headTitle, Dock.Left); bar.Children.Add(headTitle);

        // The buttons start loads without awaiting them; fast repeated presses overlap, and the
        // key check in LoadAsync keeps only the last month's answer.
        var prev = Ui.Button("<", "#3A3A41", () => { _month = _month.AddMonths(-1); _ = LoadAsync(); }, 44, 54, 20);
        _next    = Ui.Button(">", "#3A3A41", () => { _month = _month.AddMonths(1);  _ = LoadAsync(); }, 44, 54, 20);
        _title.VerticalAlignment = VerticalAlignment.Center;
        _title.Width = 190;
        _title.TextAlignment = TextAlignment.Center;
        foreach (var c in new UIElement[] { prev, _title, _next }) { DockPanel.SetDock(c, Dock.Left); bar.Children.Add(c); }
        var close = Ui.Button("CLOSE", "#546E7A", Close, 44, 120, 14); close.Margin = new Thickness(0, 0, 16, 0);
        DockPanel.SetDock(close, Dock.Right); bar.Children.Add(close);

        var root = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top); root.Children.Add(bar);

        _body = new StackPanel { Margin = new Thickness(24, 12, 24, 24) };
        var scroll = new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        root.Children.Add(scroll);

        Content = root;
        // The first load waits for Loaded, so the body exists before anything is drawn into it.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        _title.Text = MonthTitle;
        // Enabled only while the next month has begun: viewing last month leaves it on, viewing
        // the current month turns it off.
        _next.IsEnabled = _month.AddMonths(1) <= DateTime.Today;  // can't see future months
        // Clearing here stops a "Saved for" message from one month appearing on another.
        _saved = "";
        _body.Children.Clear();
        _body.Children.Add(Ui.Text("Loading…", 14, false, "#B0BEC5"));

        // Captured before the await so the later comparison can detect that the user navigated
        // away.
        string key = Key;
        (VatReturnData? d, string? error) = await VatReturnApi.LoadAsync(key);
        // A late answer for a month no longer on screen is dropped; that month's own load renders.
        if (key != Key) return;
        // Both data and error are passed on; Render shows an error banner and stops if no data
        // came back.
        Render(d, error);
    }

    /// <summary>
    /// prev is the data the current screen was drawn from, captured by the SAVE button's lambda.
    /// </summary>
    private async Task SaveAsync(VatReturnData prev)
    {
        if (_busy) return;
        _busy = true;

        // As in LoadAsync, the key taken before the await tells whether the month is still on
        // screen afterwards.
        string key = Key;
        (VatReturnData? d, string? error) = await VatReturnApi.SaveAsync(
            key,
            ParseDec(_rate) ?? prev.FlatRate,
            ParseDec(_capVat) ?? 0,
            ParseDec(_capNet) ?? 0);

        // Cleared before the month check, so a save that finishes after navigation still frees the
        // next save.
        _busy = false;
        // The month changed while saving: the new month's load draws the screen instead.
        if (key != Key) return;
        // Set before Render because Render reads it to show the confirmation line.
        if (error == null) _saved = "Saved for " + MonthTitle;
        // When the save returns no data, the last shown figures are drawn again with the error
        // banner above them.
        Render(d ?? prev, error);
    }

    private void Render(VatReturnData? d, string? error)
    {
        // Everything is rebuilt from scratch, including the input boxes and their field
        // references.
        _body.Children.Clear();

        _body.Children.Add(Ui.Text("Flat Rate Scheme · online orders + every till", 13, true, "#90A4AE", new Thickness(0, 0, 0, 14)));

        if (error != null)
        {
            var err = new Border { Background = Ui.Hex("#B71C1C"), CornerRadius = new CornerRadius(10), Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 14) };
            err.Child = Ui.Text(error, 14, true, "#FFFFFF");
            _body.Children.Add(err);
        }
        // Without data only the heading and error banner remain visible.
        if (d == null) return;

        // ── Takings ────────────────────────────────────────────────────────
        Section("TAKINGS (INCL. VAT)");
        // Total counts add the online and till order counts; its amount comes from GrossTotal as
        // supplied.
        var takings = new UniformGrid3();
        takings.Children.Add(TotalCard("Online", d.OnlineGross, $"{d.OnlineCount} orders", "#00897B"));
        takings.Children.Add(TotalCard("Tills", d.PosGross, $"{d.PosCount} orders", "#1E88E5"));
        takings.Children.Add(TotalCard("Total", d.GrossTotal, $"{d.OnlineCount + d.PosCount} orders", "#FB8C00"));
        _body.Children.Add(takings);

        var breakdown = new UniformGrid { Columns = 2, Margin = new Thickness(0, 8, 0, 18) };
        breakdown.Children.Add(Breakdown("ONLINE", d.OnlineLines));
        breakdown.Children.Add(Breakdown("TILLS", d.PosLines));
        _body.Children.Add(breakdown);

        // ── Scheme inputs (flat rate, capital items) ──────────────────────
        var set = new StackPanel();
        set.Children.Add(Ui.Text("FLAT RATE & PURCHASES", 13, true, "#B0BEC5", new Thickness(0, 0, 0, 10)));
        var sgrid = new Grid();
        for (int i = 0; i < 4; i++) sgrid.ColumnDefinitions.Add(new ColumnDefinition { Width = i == 3 ? GridLength.Auto : new GridLength(1, GridUnitType.Star) });
        // Empty capital fields are shown when the stored value is zero or less, and ParseDec then
        // reads them back as 0 on save.
        _rate   = Field(sgrid, 0, "Flat rate %", Plain(d.FlatRate));
        _capVat = Field(sgrid, 1, "Capital items VAT £", d.CapitalVat > 0 ? Plain(d.CapitalVat) : "");
        _capNet = Field(sgrid, 2, "Capital items net £", d.CapitalNet > 0 ? Plain(d.CapitalNet) : "");
        // The lambda holds this render's d, so a failed or unparseable rate falls back to the
        // figures on screen.
        var save = Ui.Button("SAVE", "#43A047", () => _ = SaveAsync(d), 46, 120, 14);
        save.VerticalAlignment = VerticalAlignment.Bottom;
        Grid.SetColumn(save, 3);
        sgrid.Children.Add(save);
        set.Children.Add(sgrid);
        set.Children.Add(Ui.Text("On the Flat Rate Scheme normal purchases (food, supplies, bills) can't be reclaimed. Only enter a single capital item costing £2,000 or more including VAT (e.g. an oven or a vehicle).",
                                  12, false, "#90A4AE", new Thickness(0, 10, 0, 0)));
        // _saved is empty after any fresh load, so the message appears only on the render that
        // follows a successful save.
        if (_saved.Length > 0) set.Children.Add(Ui.Text(_saved, 12, true, "#81C784", new Thickness(0, 6, 0, 0)));
        _body.Children.Add(new Border { Background = Ui.Hex("#2C2C32"), CornerRadius = new CornerRadius(12), Padding = new Thickness(14), Child = set, Margin = new Thickness(0, 0, 0, 18) });

        // ── HMRC boxes ─────────────────────────────────────────────────────
        Section("YOUR RETURN — " + MonthTitle.ToUpperInvariant());
        var boxes = new StackPanel();
        foreach (var (n, label) in Boxes)
        {
            // A box missing from the answer is shown and copied as zero.
            decimal v = d.Boxes.TryGetValue(n, out var x) ? x : 0m;
            bool whole = n is "6" or "7" or "8" or "9";
            bool net = n == "5";
            // Boxes 6–9 round with Math.Round's default to-even rule, so 1234.5 shows as "£1,234"
            // and 1235.5 as "£1,236".
            string money = whole ? "£" + Math.Round(v).ToString("N0", Uk) : Money(v);
            // Copied text has no symbol or grouping, e.g. 1234.5 copies as "1234" for Box 6 and
            // "1234.50" for Box 1.
            string copyText = whole
                ? Math.Round(v).ToString(CultureInfo.InvariantCulture)
                : v.ToString("0.00", CultureInfo.InvariantCulture);

            // Box 5, the amount to pay, is picked out with a tinted background, orange text and a
            // larger figure.
            var row = new Grid { Background = net ? Ui.Hex("#14FFB74D") : null, Margin = new Thickness(0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });

            var num = Ui.Text("Box " + n, 13, true, net ? "#FFB74D" : "#90A4AE", new Thickness(14, 10, 0, 10));
            var lbl = Ui.Text(label, 14, false, "#CFD8DC", new Thickness(0, 10, 0, 10));
            Grid.SetColumn(lbl, 1);
            var amt = Ui.Text(money, net ? 20 : 16, true, net ? "#FFB74D" : "#FFFFFF");
            amt.FontFamily = new System.Windows.Media.FontFamily("Consolas");
            amt.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(amt, 2);
            // Declared first so the click handler can refer to its own button when changing the
            // label.
            Button? copy = null;
            // If the clipboard throws, the error is ignored and the label stays COPY.
            copy = Ui.Button("COPY", "#34343A", () => { try { Clipboard.SetText(copyText); copy!.Content = "COPIED"; } catch { } }, 34, 80, 11);
            copy.Margin = new Thickness(10, 0, 6, 0);
            Grid.SetColumn(copy, 3);

            row.Children.Add(num); row.Children.Add(lbl); row.Children.Add(amt); row.Children.Add(copy);
            boxes.Children.Add(row);
        }
        _body.Children.Add(new Border { Background = Ui.Hex("#2C2C32"), CornerRadius = new CornerRadius(12), Child = boxes });
        _body.Children.Add(Ui.Text("Boxes 6–9 are whole pounds. Press COPY to copy a figure for your online return.",
                                   12, false, "#78909C", new Thickness(0, 8, 0, 0)));

        // Difference between standard-rate VAT and Box 1: with 1000 and 825 it is 175 and the text
        // says "175 less"; with 800 and 825 it is −25, shown as "25 more".
        decimal standardVat = d.StandardVat - (d.Boxes.TryGetValue("1", out var b1) ? b1 : 0m);
        _body.Children.Add(Ui.Text(
            $"For comparison: at the standard 20% rate the VAT in these takings would be {Money(d.StandardVat)}. " +
            $"The Flat Rate Scheme at {Plain(d.FlatRate)}% means you pay {Money(Math.Abs(standardVat))} {(standardVat >= 0 ? "less" : "more")} this month.",
            12, false, "#90A4AE", new Thickness(0, 6, 0, 0)));
    }

    /// <summary>
    /// Adds a heading line; Render calls it in display order before each group.
    /// </summary>
    private void Section(string t) => _body.Children.Add(Ui.Text(t, 13, true, "#B0BEC5", new Thickness(0, 0, 0, 8)));

    /// <summary>
    /// A takings card: title in the accent colour, amount, and a subtitle line.
    /// </summary>
    private static Border TotalCard(string title, decimal v, string sub, string color)
    {
        var p = new StackPanel();
        p.Children.Add(Ui.Text(title, 13, true, color));
        p.Children.Add(Ui.Text(Money(v), 24, true, "#FFFFFF"));
        p.Children.Add(Ui.Text(sub, 12, false, "#90A4AE"));
        // The opacity is set on a clone, leaving the brush Ui.Hex returned unchanged.
        var brush = Ui.Hex(color).Clone(); brush.Opacity = 0.15;
        return new Border { Background = brush, CornerRadius = new CornerRadius(12), Padding = new Thickness(14), Margin = new Thickness(0, 0, 12, 0), Child = p };
    }

    /// <summary>
    /// One card listing a method name, order count and gross amount per line, or "No orders" when
    /// the list is empty.
    /// </summary>
    private static Border Breakdown(string title, List<VatLine> lines)
    {
        var p = new StackPanel();
        p.Children.Add(Ui.Text(title, 11, true, "#78909C", new Thickness(0, 0, 0, 6)));
        if (lines.Count == 0) p.Children.Add(Ui.Text("No orders", 13, false, "#78909C"));
        foreach (var l in lines)
        {
            // A star column for the method name, a fixed 50 for the count and an auto column for
            // the amount keep figures aligned across rows.
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var cnt = Ui.Text(l.Count.ToString(), 13, false, "#78909C"); Grid.SetColumn(cnt, 1);
            var amt = Ui.Text(Money(l.Gross), 13, false, "#FFFFFF"); Grid.SetColumn(amt, 2);
            row.Children.Add(Ui.Text(l.Method, 13, false, "#CFD8DC"));
            row.Children.Add(cnt);
            row.Children.Add(amt);
            p.Children.Add(row);
        }
        return new Border { Background = Ui.Hex("#2C2C32"), CornerRadius = new CornerRadius(12), Padding = new Thickness(12), Margin = new Thickness(0, 0, 12, 0), Child = p };
    }

    // A label + text box sized into a Grid row of a fixed number of columns.
    private static TextBox Field(Grid row, int col, string label, string value)
    {
        // The right margin spaces the inputs from each other and from the SAVE button.
        var sp = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
        sp.Children.Add(Ui.Text(label, 12, false, "#B0BEC5", new Thickness(0, 0, 0, 4)));
        var tb = new TextBox
        {
            Text = value,
            FontSize = 16,
            Padding = new Thickness(10, 8, 10, 8),
            Foreground = System.Windows.Media.Brushes.White,
            Background = Ui.Hex("#1D1D21"),
            BorderBrush = Ui.Hex("#3A3A41"),
            CaretBrush = System.Windows.Media.Brushes.White
        };
        sp.Children.Add(tb);
        // The grid has no row definitions, so every field sits in its one row and only the column
        // varies.
        Grid.SetColumn(sp, col);
        row.Children.Add(sp);
        // Returned so Render can keep the box for SaveAsync to parse later.
        return tb;
    }

    /// <summary>
    /// Returns null for empty or non-numeric text. A comma before three digits groups thousands,
    /// so "2,000" reads as 2000; any other comma becomes a dot, so "12,5" reads as 12.5.
    /// </summary>
    internal static decimal? ParseDec(TextBox? tb)
    {
        // The comma is dropped only when exactly three digits follow, so "1,2345" becomes "1.2345"
        // rather than 12345; surrounding spaces are trimmed before parsing.
        string s = System.Text.RegularExpressions.Regex.Replace(tb?.Text ?? "", @",(?=\d{3}(?!\d))", "").Replace(",", ".").Trim();
        // Invariant parsing means a dot is always the decimal separator, whatever the machine's
        // culture.
        return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : null;
    }

    /// <summary>
    /// Three equal columns so the Online, Tills and Total cards share the row evenly.
    /// </summary>
    private sealed class UniformGrid3 : UniformGrid { public UniformGrid3() { Columns = 3; } }
}
