/*
 * Builds a code-only WPF dialog that edits an existing order in place. The constructor lays out
 * the panels and always ends with a Refresh, and every payment button click or money-box edit
 * calls Refresh again. Refresh reads the money boxes through Amount and shows a live total taken
 * from a separate preview order, so the real order is untouched while the user types. Save parses
 * the same boxes again and writes the values into the order. It then stores the order through
 * App.Db, reports the edit to OnlineSyncService, sets Saved and closes. The text-box fields stay
 * null unless the dialog was opened for a full edit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using TouchPOS.Models;

namespace TouchPOS.Views;

/// <summary>
/// Edit an order: change the payment method and, for
/// a staff-taken order ("full edit"), the customer details too. Delivery charge and
/// discount are then re-entered, with a live total — payment-method-only edits keep
/// the order's existing figures untouched.
/// </summary>
public class EditOrderWindow : Window
{
    /// <summary>
    /// The caller's own order object; Save writes straight into it, so a caller that keeps a
    /// reference sees the edits after the window closes.
    /// </summary>
    private readonly Order _order;
    /// <summary>
    /// Decides which boxes are built and whether Save copies the customer and money fields or only
    /// the payment method.
    /// </summary>
    private readonly bool _full;

    /// <summary>
    /// Starts at the order's current method and is changed by the payment buttons, but only reaches
    /// the order in Save.
    /// </summary>
    private PaymentMethod _method;
    private readonly List<Button> _payButtons = new();
    /// <summary>
    /// Null when the dialog is not a full edit; _address and _delivery are also null for orders
    /// that are not deliveries. Amount treats a null box as "keep the order's existing figure".
    /// </summary>
    private TextBox? _name, _phone, _address, _delivery, _discount, _note;
    private readonly TextBlock _total = new() { FontSize = 22, FontWeight = FontWeights.Bold, Foreground = Brushes.White };
    private readonly TextBlock _error = new() { FontSize = 13, Foreground = Hex("#FF8A80"), Margin = new Thickness(0, 6, 0, 0) };

    /// <summary>True when the edit was saved (so the caller can refresh).</summary>
    public bool Saved { get; private set; }

    public EditOrderWindow(Order order, bool fullEdit)
    {
        _order = order;
        _full = fullEdit;
        _method = order.PaymentMethod;
        Title = fullEdit ? "Edit order" : "Change payment";
        Width = fullEdit ? 640 : 520;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.None;
        Background = Hex("#26262B");
        BorderBrush = Hex("#3A3A41");
        BorderThickness = new Thickness(1);
        Icon = new BitmapImage(new Uri("pack://application:,,,/Assets/app.ico"));

        var panel = new StackPanel { Margin = new Thickness(24) };
        // Shows the daily number when it is positive and otherwise falls back to the database Id,
        // e.g. DailyNumber 0 and Id 412 give "#412".
        var number = order.DailyNumber > 0 ? order.DailyNumber : order.Id;
        panel.Children.Add(Text((fullEdit ? "EDIT ORDER" : "CHANGE PAYMENT") + $"  #{number}", 22, true));
        panel.Children.Add(Text($"{order.CreatedAt:dd/MM/yyyy HH:mm} · {order.OrderType switch { OrderType.EatIn => "Eat in", OrderType.Collection => "Collection", _ => "Delivery" }}", 13, false, "#B0BEC5"));

        // Payment method — a full-width segmented picker rather than a dropdown.
        panel.Children.Add(Label("PAYMENT"));
        var methodsRow = new UniformGrid3();
        foreach (var (m, label) in new[]
        {
            (PaymentMethod.Cash, "CASH"),
            (PaymentMethod.Card, "CARD"),
            (PaymentMethod.None, "NOT PAID")
        })
        {
            var mm = m;
            var button = Btn(label, "#3A3A41", 56);
            // The method is kept on the button so Refresh can find which button matches _method
            // without a separate lookup.
            button.Tag = mm;
            button.Click += (_, _) => { _method = mm; Refresh(); };
            _payButtons.Add(button);
            methodsRow.Children.Add(button);
        }
        panel.Children.Add(methodsRow);

        if (fullEdit)
        {
            _name = Field(panel, "CUSTOMER NAME", order.CustomerName);
            _phone = Field(panel, "PHONE", order.CustomerPhone);
            if (order.OrderType == OrderType.Delivery)
                _address = Field(panel, "DELIVERY ADDRESS", order.DeliveryAddress, multi: true);

            // Delivery charge + discount side by side (delivery charge only tracked for delivery).
            var moneyRow = new Grid();
            moneyRow.ColumnDefinitions.Add(new ColumnDefinition());
            moneyRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            moneyRow.ColumnDefinitions.Add(new ColumnDefinition());
            var leftCol = new StackPanel();
            var rightCol = new StackPanel();
            Grid.SetColumn(rightCol, 2);
            moneyRow.Children.Add(leftCol);
            moneyRow.Children.Add(rightCol);
            if (order.OrderType == OrderType.Delivery)
                _delivery = Field(leftCol, "DELIVERY CHARGE", Money(order.DeliveryCharge));
            // For deliveries the charge takes the left column and the discount the right;
            // otherwise the discount moves into the left column.
            _discount = Field(order.OrderType == OrderType.Delivery ? rightCol : leftCol, "DISCOUNT", Money(order.DiscountAmount));
            panel.Children.Add(moneyRow);

            _note = Field(panel, "KITCHEN NOTE", order.KitchenNote);

            // Only the money boxes affect the total, so name, phone and note edits do not trigger
            // a Refresh; a null delivery box is skipped.
            foreach (var box in new[] { _delivery, _discount })
                if (box != null) box.TextChanged += (_, _) => Refresh();
        }

        var totalRow = new DockPanel { Margin = new Thickness(0, 16, 0, 0) };
        totalRow.Children.Add(Text("TOTAL", 15, true, "#B0BEC5"));
        _total.HorizontalAlignment = HorizontalAlignment.Right;
        totalRow.Children.Add(_total);
        panel.Children.Add(totalRow);
        panel.Children.Add(_error);

        var actions = new Grid { Margin = new Thickness(0, 18, 0, 0) };
        actions.ColumnDefinitions.Add(new ColumnDefinition());
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        actions.ColumnDefinitions.Add(new ColumnDefinition());
        var cancel = Btn("CANCEL", "#546E7A", 52);
        cancel.Click += (_, _) => Close();
        var save = Btn("SAVE", "#388E3C", 52);
        save.Click += (_, _) => Save();
        Grid.SetColumn(save, 2);
        actions.Children.Add(cancel);
        actions.Children.Add(save);
        panel.Children.Add(actions);

        Content = panel;
        // Paints the initial highlight and total before the window is first shown.
        Refresh();
    }

    /// <summary>Parse a money box — empty counts as 0; null if it isn't a valid amount.</summary>
    private decimal? Amount(TextBox? tb, decimal fallback)
    {
        // A missing box returns the order's current value, so payment-only edits price with
        // unchanged figures. A typed value loses one leading currency symbol and is parsed with
        // invariant culture, e.g. "£2.50" gives 2.50. A blank box gives 0, and a negative amount
        // or one that fails to parse gives null.
        if (tb == null) return fallback;
        var raw = tb.Text.Trim().TrimStart('£', '€', '$');
        if (raw.Length == 0) return 0m;
        return decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) && v >= 0 ? v : null;
    }

    private void Refresh()
    {
        // Highlight the chosen payment method.
        foreach (var b in _payButtons)
            b.Background = (PaymentMethod)b.Tag! == _method
                ? Hex((PaymentMethod)b.Tag! == PaymentMethod.None ? "#C62828" : "#1976D2")
                : Hex("#3A3A41");

        var delivery = Amount(_delivery, _order.DeliveryCharge);
        var discount = Amount(_discount, _order.DiscountAmount);
        // An unreadable amount shows a dash instead of a total; the error message is only written
        // by Save.
        if (delivery == null || discount == null) { _total.Text = "—"; return; }
        // Total is worked out by the Order model from a separate instance, so the preview uses the
        // same pricing rules as the saved order.
        var preview = Preview(delivery.Value, discount.Value);
        _total.Text = "£" + preview.Total.ToString("F2", CultureInfo.InvariantCulture);
    }

    /// <summary>The order as it would stand with these money figures (for the live total only).</summary>
    private Order Preview(decimal delivery, decimal discount) => new()
    {
        Items = _order.Items, TaxRate = _order.TaxRate, VatEnabled = _order.VatEnabled,
        VatInclusive = _order.VatInclusive, VatOnDelivery = _order.VatOnDelivery,
        DeliveryCharge = delivery, DiscountAmount = discount
    };

    private void Save()
    {
        var delivery = Amount(_delivery, _order.DeliveryCharge);
        var discount = Amount(_discount, _order.DiscountAmount);
        // The amounts are parsed again here instead of trusting the displayed total, and nothing
        // is written if either fails.
        if (delivery == null || discount == null) { _error.Text = "Check the amounts (numbers only, e.g. 2.50)."; return; }

        if (_full)
        {
            // The ?? only takes effect when the box is missing; in a full edit the trimmed text,
            // even an empty one, replaces the stored value.
            _order.CustomerName = _name?.Text.Trim() ?? _order.CustomerName;
            _order.CustomerPhone = _phone?.Text.Trim() ?? _order.CustomerPhone;
            if (_address != null) _order.DeliveryAddress = _address.Text.Trim();
            _order.DeliveryCharge = delivery.Value;
            _order.DiscountAmount = discount.Value;
            _order.KitchenNote = _note?.Text.Trim() ?? _order.KitchenNote;
        }
        _order.PaymentMethod = _method;
        // Runs after the money fields are updated, so Total already includes the new delivery
        // charge and discount; NOT PAID records 0 paid.
        _order.AmountPaid = _method == PaymentMethod.None ? 0 : _order.Total;
        // The order is saved first and the sync service is told by Id afterwards.
        App.Db.SaveOrder(_order);

        TouchPOS.Services.OnlineSyncService.OrderEdited(_order.Id);
        // Stays false when the user cancels or closes the window any other way.
        Saved = true;
        Close();
    }

    // ---------------- small UI helpers ----------------

    private sealed class UniformGrid3 : System.Windows.Controls.Primitives.UniformGrid { public UniformGrid3() => Columns = 3; }

    /// <summary>
    /// Parses a colour string such as "#26262B" into a brush; the cast expects the converter to
    /// return a solid colour.
    /// </summary>
    private static SolidColorBrush Hex(string h) => (SolidColorBrush)new BrushConverter().ConvertFromString(h)!;
    /// <summary>
    /// Writes two decimal places with invariant culture, e.g. 2.5 becomes "2.50", a form that
    /// Amount can parse back.
    /// </summary>
    private static string Money(decimal v) => v.ToString("0.00", CultureInfo.InvariantCulture);

    private static TextBlock Text(string t, double size, bool bold, string color = "#FFFFFF") => new()
    { Text = t, FontSize = size, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, Foreground = Hex(color), Margin = new Thickness(0, 0, 0, 4) };

    private static TextBlock Label(string t) => new()
    { Text = t, FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Hex("#90A4AE"), Margin = new Thickness(0, 14, 0, 6) };

    /// <summary>
    /// Adds a caption and then the box to the given panel and returns the box; multi-line boxes
    /// accept Enter, wrap text and are at least 70 high.
    /// </summary>
    private static TextBox Field(Panel parent, string label, string value, bool multi = false)
    {
        parent.Children.Add(Label(label));
        var box = new TextBox
        {
            Text = value, FontSize = 16, Padding = new Thickness(10, 8, 10, 8),
            Foreground = Brushes.White, Background = Hex("#2C2C32"), BorderBrush = Hex("#3A3A41"),
            CaretBrush = Brushes.White, AcceptsReturn = multi,
            TextWrapping = multi ? TextWrapping.Wrap : TextWrapping.NoWrap,
            MinHeight = multi ? 70 : 0
        };
        parent.Children.Add(box);
        return box;
    }

    private static Button Btn(string text, string bg, double h)
    {
        var b = new Button
        {
            Content = text, Height = h, FontSize = 15, FontWeight = FontWeights.Bold,
            Foreground = Brushes.White, Background = Hex(bg), BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand
        };
        // Replaces the default button chrome with a rounded border, a 3px margin and 0.75 opacity
        // while pressed. Background is bound to the template, so the colours Refresh sets remain
        // visible.
        b.Template = (ControlTemplate)XamlReader.Parse(
            "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'>" +
            "<Border x:Name='bd' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' Background='{TemplateBinding Background}' CornerRadius='8' Margin='3'>" +
            "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border>" +
            "<ControlTemplate.Triggers><Trigger Property='IsPressed' Value='True'><Setter TargetName='bd' Property='Opacity' Value='0.75'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
        return b;
    }
}
