/*
 * Shows a full-screen, topmost overlay asking staff to accept or reject the first online order
 * that still needs accepting, with a live countdown to its accept-by time. Refresh is the entry
 * point: it picks that order from OnlineOrdersService.Orders, creates or closes the shared window,
 * resets per-order state when the order changes, and rebuilds the card. Build redraws the whole
 * card from the fields _askReason, _reason, _message and _busy whenever one changes. Act sends the
 * chosen status and then either shows the error or calls Refresh. Between rebuilds, a 500 ms timer
 * updates only the countdown text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using TouchPOS.Services;

namespace TouchPOS.Views
{
    // A big centred card saying NEW ORDER: accept or reject, with a countdown.
    // Only one is open at a time and it's always on top.
    internal sealed class AcceptOrderWindow : Window
    {
        /// <summary>
        /// _reason indexes this array, so the first entry is preselected. The last entry is offered
        /// as a choice, but Act sends an empty reason for it by comparing its text to "No reason",
        /// so renaming that entry changes what is sent.
        /// </summary>
        public static readonly string[] RejectReasons = { "We're very busy right now", "Some items are sold out", "We're closing soon", "We can't deliver to this address", "No reason" };
        /// <summary>
        /// Holds the open window, or null. The Closed handler clears it, so the next Refresh that
        /// finds an order creates a new window.
        /// </summary>
        private static AcceptOrderWindow _current;
        /// <summary>
        /// Ids dismissed with HIDE. The set is static, so it survives the window closing and
        /// reopening, and nothing here removes an id, so a hidden order stays skipped even while it
        /// still needs accepting.
        /// </summary>
        private static readonly HashSet<int> Hidden = new HashSet<int>();
        private OnlineOrder _order;
        /// <summary>
        /// While _busy is true, every action button is disabled and a second Act returns at once.
        /// </summary>
        private bool _askReason, _busy;
        private int _reason;
        private string _message = "";
        private readonly DispatcherTimer _tick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        private TextBlock _countdown, _countdownSub;
        /// <summary>
        /// Build replaces only this card's Child, so the window and its layout are created once.
        /// </summary>
        private readonly Border _card = new Border { Background = Ui.Hex("#26262B"), CornerRadius = new CornerRadius(16), Padding = new Thickness(22), Width = 640 };

        /// <summary>
        /// Takes the first match in service order, skipping hidden ids, so hiding one order shows
        /// the next waiting one.
        /// </summary>
        private static OnlineOrder Waiting() => OnlineOrdersService.Orders.FirstOrDefault(o => o.NeedsAccept && !Hidden.Contains(o.Id));

        public static void Refresh()
        {
            var next = Waiting();
            // With nothing waiting, the window closes and its Closed handler sets _current back to
            // null.
            if (next == null) { _current?.Close(); return; }
            if (_current == null) { _current = new AcceptOrderWindow(); _current.Show(); }
            // State resets only when the order changes, so refreshing the same order keeps an open
            // reason list, the chosen reason and any error message.
            if (_current._order?.Id != next.Id) { _current._askReason = false; _current._reason = 0; _current._message = ""; _current._busy = false; }
            _current._order = next;
            _current.Build();
            _current.Activate();
        }

        private AcceptOrderWindow()
        {
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            ResizeMode = ResizeMode.NoResize;
            // Alpha 192 dims everything behind the card.
            Background = new SolidColorBrush(Color.FromArgb(192, 0, 0, 0));
            Topmost = true;
            ShowInTaskbar = false;
            WindowState = WindowState.Maximized;
            Title = "New order — accept or reject";
            var shell = new Grid();
            _card.Margin = new Thickness(24);
            _card.VerticalAlignment = VerticalAlignment.Stretch;
            // The holder centres the card horizontally, while the card stretches vertically within
            // the 30 px holder margins.
            var holder = new Grid { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 30, 0, 30) };
            holder.Children.Add(_card);
            shell.Children.Add(holder);
            Content = shell;

            // The timer starts before Refresh has built anything, which is why UpdateCountdown
            // checks for null controls.
            _tick.Tick += (_, _) => UpdateCountdown();
            _tick.Start();
            // _current is cleared only if it still points to this window, so closing an older
            // window never drops a newer one.
            Closed += (_, _) => { _tick.Stop(); if (_current == this) _current = null; };
        }

        /// <summary>
        /// Ceiling rounds partial seconds up: 12.2 s left shows 13. A past deadline clamps to 0,
        /// and an order with no AcceptBy also reads 0.
        /// </summary>
        private int SecondsLeft() => _order?.AcceptBy != null
            ? Math.Max(0, (int)Math.Ceiling((_order.AcceptBy.Value - DateTime.Now).TotalSeconds)) : 0;

        private void UpdateCountdown()
        {
            if (_countdown == null) return;
            int rem = SecondsLeft();
            // For example, 75 becomes "1:15" and 5 becomes "0:05".
            _countdown.Text = $"{rem / 60}:{rem % 60:00}";
            // The countdown is orange above 15 seconds and red at 15 or below.
            _countdown.Foreground = Ui.Hex(rem > 15 ? "#FF9800" : "#F44336");
            // At zero only the label changes; nothing here calls Act from the timer.
            if (_countdownSub != null) _countdownSub.Text = rem > 0 ? "to accept" : "rejecting…";
        }

        private void Build()
        {
            var o = _order;
            // Every payment method other than exactly "cash" is treated as card, which changes the
            // timeout text and the reject button label.
            bool card = o.PaymentMethod != "cash";
            var grid = new Grid();
            for (int i = 0; i < 6; i++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Row 3 holds the item list and takes the leftover height, so a long order scrolls
            // inside the card while the other rows size to their content.
            grid.RowDefinitions[3].Height = new GridLength(1, GridUnitType.Star);

            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            // HIDE records the id, and Refresh then shows the next waiting order or closes the
            // window.
            var hideBtn = Ui.Button("HIDE", "#26262B", () => { Hidden.Add(o.Id); Refresh(); }, 36, fontSize: 14);
            hideBtn.Foreground = Ui.Hex("#2196F3");
            DockPanel.SetDock(hideBtn, Dock.Right);
            header.Children.Add(hideBtn);
            header.Children.Add(Ui.Text("NEW ORDER — ACCEPT OR REJECT", 20, true, "#FFFFFF"));
            Grid.SetRow(header, 0);
            grid.Children.Add(header);

            var top = new Grid();
            top.ColumnDefinitions.Add(new ColumnDefinition());
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var who = new StackPanel();
            who.Children.Add(Ui.Text(o.Number + "  ·  " + o.ServiceLabel, 28, true));
            // Empty strings are dropped, so a missing phone leaves just the name with no trailing
            // gap.
            string detail = string.Join("   ", new[] { o.CustomerName, o.CustomerPhone }.Where(s => s != ""));
            if (detail != "") who.Children.Add(Ui.Text(detail, 16, false, "#FFFFFF"));
            if (o.Service == "delivery" && o.DeliveryAddress != "") who.Children.Add(Ui.Text(o.DeliveryAddress, 14, false, "#B0BEC5"));
            top.Children.Add(who);
            var clock = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) };
            _countdown = Ui.Text("", 44, true, "#FF9800");
            _countdown.TextAlignment = TextAlignment.Center;
            _countdown.FontWeight = FontWeights.Black;
            _countdownSub = Ui.Text("", 12, false, "#607D8B");
            _countdownSub.TextAlignment = TextAlignment.Center;
            clock.Children.Add(_countdown);
            clock.Children.Add(_countdownSub);
            Grid.SetColumn(clock, 1);
            top.Children.Add(clock);
            Grid.SetRow(top, 1);
            grid.Children.Add(top);

            if (o.Notes != "")
            {
                var note = Ui.Text("Note: " + o.Notes, 15, false, "#FF9800");
                note.Margin = new Thickness(0, 6, 0, 0);
                Grid.SetRow(note, 2);
                grid.Children.Add(note);
            }

            var lines = new StackPanel { Margin = new Thickness(0, 10, 0, 10) };
            foreach (var it in o.Items)
            {
                var line = new Grid { Margin = new Thickness(0, 4, 0, 4) };
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
                line.ColumnDefinitions.Add(new ColumnDefinition());
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                line.Children.Add(Ui.Text($"{it.Quantity} x", 16, true));
                var name = new StackPanel();
                name.Children.Add(Ui.Text(it.Name, 16));
                if (it.OptionsText != "") name.Children.Add(Ui.Text(it.OptionsText, 13, false, "#90A4AE"));
                if (it.Notes != "") name.Children.Add(Ui.Text(it.Notes, 13, false, "#FF9800"));
                Grid.SetColumn(name, 1);
                line.Children.Add(name);
                // Shows two decimals, so 4.5 appears as "£4.50".
                var pr = Ui.Text("£" + it.LineTotal.ToString("0.00"), 15);
                Grid.SetColumn(pr, 2);
                line.Children.Add(pr);
                lines.Children.Add(line);
            }
            var scroll = new ScrollViewer { Content = lines, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, PanningMode = PanningMode.VerticalOnly };
            Grid.SetRow(scroll, 3);
            grid.Children.Add(scroll);

            var totals = new StackPanel();
            totals.Children.Add(Ui.Text("Total " + o.TotalLabel + "  ·  " + o.PaymentLabel, 20, true));
            totals.Children.Add(Ui.Text(card ? "Not accepted in time = rejected and the card payment refunded." : "Not accepted in time = rejected automatically.", 13, false, "#607D8B", new Thickness(0, 2, 0, 10)));
            Grid.SetRow(totals, 4);
            grid.Children.Add(totals);

            var actions = new StackPanel();
            // The action area has two states: ACCEPT/REJECT, or the reason list with BACK and a
            // confirming reject.
            if (!_askReason)
            {
                actions.Children.Add(TwoButtons(
                    Ui.Button("ACCEPT", "#4EA24E", () => Act("accepted"), 72, fontSize: 18),
                    Ui.Button("REJECT", "#E2474B", () => { _askReason = true; Build(); }, 72, fontSize: 18)));
            }
            else
            {
                actions.Children.Add(Ui.Text("Why? The customer is told.", 14, false, "#B0BEC5", new Thickness(0, 0, 0, 6)));
                for (int i = 0; i < RejectReasons.Length; i++)
                {
                    // A copy of the loop index is taken so each button's lambda captures its own
                    // index.
                    int idx = i;
                    var btn = Ui.Button(RejectReasons[i], i == _reason ? "#2196F3" : "#2C2C32",
                        () => { _reason = idx; Build(); }, 46, fontSize: 16);
                    btn.HorizontalContentAlignment = HorizontalAlignment.Left;
                    btn.FontWeight = i == _reason ? FontWeights.Bold : FontWeights.Normal;
                    btn.Margin = new Thickness(0, 0, 0, 6);
                    actions.Children.Add(btn);
                }
                // The confirming reject sends the selected reason, or an empty string when "No
                // reason" is chosen.
                actions.Children.Add(TwoButtons(
                    Ui.Button("BACK", "#37474F", () => { _askReason = false; Build(); }, 64, fontSize: 16),
                    Ui.Button(card ? "REJECT & REFUND" : "REJECT", "#E2474B",
                        () => Act("rejected", RejectReasons[_reason] == "No reason" ? "" : RejectReasons[_reason]), 64, fontSize: 16)));
            }
            // _message holds the error text from the last failed update, if any.
            if (_message != "") actions.Children.Add(Ui.Text(_message, 14, false, "#FF9800", new Thickness(0, 8, 0, 0)));
            // FindButtons reaches the buttons inside TwoButtons grids too. HIDE sits in the
            // header, not in actions, so it stays enabled while busy.
            foreach (var b in FindButtons(actions)) b.IsEnabled = !_busy;
            Grid.SetRow(actions, 5);
            grid.Children.Add(actions);

            // Swapping the child discards the old controls, and _countdown and _countdownSub now
            // point to the new text blocks.
            _card.Child = grid;
            // Fills in the new countdown at once instead of waiting up to 500 ms for the timer.
            UpdateCountdown();
        }

        /// <summary>
        /// Puts a and b in equal star columns 0 and 2, separated by a 10 px gap.
        /// </summary>
        private static Grid TwoButtons(Button a, Button b)
        {
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.Children.Add(a);
            Grid.SetColumn(b, 2);
            g.Children.Add(b);
            return g;
        }

        /// <summary>
        /// Searches depth-first through nested Panels only; a button inside a non-Panel container
        /// such as a Border or ScrollViewer would not be found.
        /// </summary>
        private static IEnumerable<Button> FindButtons(Panel p)
        {
            foreach (var child in p.Children)
            {
                if (child is Button b) yield return b;
                else if (child is Panel panel) foreach (var nested in FindButtons(panel)) yield return nested;
            }
        }

        private async void Act(string status, string reason = "")
        {
            // The order is captured before the await so the update applies to the order the button
            // was built for.
            var o = _order;
            if (o == null || _busy) return;
            _busy = true;
            _message = "";
            // Rebuilds first so the buttons appear disabled while the request is pending.
            Build();
            var err = await OnlineOrdersService.UpdateStatusAsync(o, status, reason);
            _busy = false;
            // On error the same order stays up with the message; otherwise Refresh shows whatever
            // order Waiting returns now.
            if (err != null) { _message = err; Build(); }
            else Refresh();
        }
    }
}
