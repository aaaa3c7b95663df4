/*
 * Builds the login screen for the main window: the phone and SMS code form, the QR login card and
 * its module drawing, plus small helpers the shell uses. BuildCodeForm reads a LoginViewModel once
 * and wires control events back to it. Because the form captures the current step when it is
 * built, a change of step only shows after the form is built again. Between rebuilds, a one-second
 * DispatcherTimer calls the stored loginTick delegate to refresh the in-field action. Field wraps
 * any input in a bordered row with a focus ring, and BuildQrCard stacks QrModules, a centre mark
 * and an optional status overlay inside one clickable square.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Prirovia.Desktop.Ui;
using Prirovia.Desktop.Ui.Contracts;
using Prirovia.Desktop.Ui.QrLogin;
using Prirovia.Desktop.Ui.ViewModels;
using Prirovia.Desktop.Host.Power;
using Color = System.Windows.Media.Color;
using MediaBrushes = System.Windows.Media.Brushes;

namespace Prirovia.Desktop.App.Ui;

public sealed partial class MainWindow : Window, IUiHost, ITerminalPanelSurface
{
    private UIElement BuildCodeForm(LoginViewModel login, bool tabs)
    {
        // This snapshot of the step is captured by every handler below, so they keep acting on the
        // step that existed at build time.
        bool codeStep = login.CodeStep;
        StackPanel form = new() { Margin = new Thickness(28, tabs ? 20 : 24, 28, 0) };
        TextBox? phone = null;
        UIElement phoneField;
        Button? change = null;
        // Before the code step the phone is an editable box; in the code step it is read-only
        // masked text with a Change action, and phone stays null, which later skips the phone
        // handlers and focus.
        if (!codeStep)
        {
            phone = new TextBox { Style = UiKit.S("BareField"), Text = login.Phone, MaxLength = 32, Tag = UiL10n.Text("login.phone_placeholder"), IsEnabled = !login.Busy };
            // Turning the input method off makes keystrokes arrive as plain characters, so the
            // digit filters below see them directly.
            InputMethod.SetIsInputMethodEnabled(phone, false);
            AutomationProperties.SetName(phone, UiL10n.Text("login.phone"));
            phoneField = phone;
        }
        else
        {
            phoneField = UiKit.Text(login.MaskedPhone ?? "", 15, "Muted");
            change = InFieldAction(UiL10n.Text("common.change"), login.ChangePhone);
            change.IsEnabled = !login.Busy;
        }
        form.Children.Add(FieldLabel(UiL10n.Text("login.phone"), 0));
        // The phone row shows its error border only when the failure happened before the code
        // step.
        form.Children.Add(Field(UiKit.Text("+86", 15, "Muted"), phoneField, change, login.Failed && !codeStep, phone));
        form.Children.Add(FieldLabel(UiL10n.Text("login.code"), 14));
        // The code box is always laid out but only enabled in the code step; before that step its
        // text is forced empty.
        TextBox code = new()
        {
            Style = UiKit.S("BareField"),
            Text = codeStep ? login.Code : "",
            MaxLength = 6,
            Tag = UiL10n.Text("login.six_digits"),
            IsEnabled = codeStep && !login.Busy
        };
        InputMethod.SetIsInputMethodEnabled(code, false);
        AutomationProperties.SetName(code, UiL10n.Text("login.sms_code"));
        // Marks the input handled, so it is dropped, if any character in it is not an ASCII digit.
        code.PreviewTextInput += (_, args) => args.Handled = !args.Text.All(char.IsAsciiDigit);
        // A paste goes through only if it is a string made of digits once surrounding whitespace
        // is trimmed; any leftover spaces are stripped by the TextChanged handler below.
        DataObject.AddPastingHandler(code, (_, args) =>
        {
            if (args.DataObject.GetData(typeof(string)) is not string paste || !paste.Trim().All(char.IsAsciiDigit))
            {
                args.CancelCommand();
            }
        });
        var action = InFieldAction("", () => { });
        // In the code step the in-field action resends the code; before it, it triggers the primary
        // step. Clicks while busy are ignored here because the button itself is not disabled.
        action.Click += (_, _) => { if (!login.Busy) { _ = login.ContinueAsync(resend: codeStep); } };
        form.Children.Add(Field(null, code, action, login.Failed & codeStep, code));
        if (login.Failed && login.Status.Length > 0)
        {
            TextBlock error = UiKit.Para(login.Status, 12.5, "Danger", 1.45);
            error.Margin = new Thickness(0, 8, 0, 0);
            form.Children.Add(error);
        }
        // In the code step the box is shown checked and locked whatever AgreementChecked holds.
        CheckBox? agree = new()
        {
            Style = UiKit.S("BrandCheck"),
            IsChecked = codeStep || login.AgreementChecked,
            IsEnabled = !codeStep && !login.Busy,
            Content = UiKit.Text(UiL10n.Text("login.agreed"), 13, "Text", 1.4),
            VerticalAlignment = VerticalAlignment.Center
        };
        ((TextBlock)agree.Content).Foreground = UiKit.Hex("#CFCFCF");
        AutomationProperties.SetName(agree, UiL10n.Text("login.read_agree"));
        WrapPanel terms = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 16, 0, 0) };
        terms.Children.Add(agree);
        Button link = Link(UiL10n.Text("legal.terms"), () => OpenLegal("terms"), 13);
        link.Margin = new Thickness(4, 0, 0, 0);
        terms.Children.Add(link);
        TextBlock andText = UiKit.Text(UiL10n.Text("common.and"), 13);
        andText.Foreground = UiKit.Hex("#CFCFCF");
        andText.Margin = new Thickness(4, 0, 4, 0);
        terms.Children.Add(andText);
        terms.Children.Add(Link(UiL10n.Text("legal.privacy"), () => OpenLegal("privacy"), 13));
        form.Children.Add(terms);
        Button primary = new()
        {
            Content = codeStep ? login.ContinueLabel : UiL10n.Text("login.sign_in"),
            Style = UiKit.S("SolidPrimaryButton"),
            Margin = new Thickness(0, 18, 0, 0)
        };
        primary.Click += (_, _) =>
        {
            // The checkbox is copied to the model only before the code step, then ContinueAsync
            // runs without a resend and its task is discarded.
            if (!codeStep) { login.AgreementChecked = agree.IsChecked == true; } _ = login.ContinueAsync();
        };
        form.Children.Add(primary);
        if (phone is not null)
        {
            phone.TextChanged += (_, _) => login.Phone = phone.Text;
            phone.KeyDown += (_, args) => Submit(args.Key, login);
        }
        // Click fires only for user toggles, unlike Checked, so programmatic state set above does
        // not write back.
        agree.Click += (_, _) => login.AgreementChecked = agree.IsChecked == true;
        code.TextChanged += (_, _) =>
        {
            // Keeps at most six digits: if "1 2345" reaches the box it becomes "12345", the
            // handler returns, and the assignment raises TextChanged again; that second pass
            // matches and sets login.Code once with the cleaned value.
            string digits = new(code.Text.Where(char.IsAsciiDigit).Take(6).ToArray());
            if (code.Text != digits) { code.Text = digits; return; }
            login.Code = digits;
        };
        code.KeyDown += (_, args) => Submit(args.Key, login);
        // The local function closes over this form's action button, so later timer ticks redraw
        // the action without rebuilding the form.
        void RenderLoginStatus() => RenderLoginAction(action, login, codeStep);
        RenderLoginStatus();
        // Replaces any earlier form's delegate; OnLoginTick calls whichever form was built last.
        loginTick = RenderLoginStatus;
        Control? target = codeStep ? code : phone;
        if (target is not null && target.IsEnabled)
        {
            // Focus is queued at input priority so it runs after the returned form has been placed
            // in the window.
            Dispatcher.BeginInvoke(() => target.Focus(), DispatcherPriority.Input);
        }
        return form;
    }

    /// <summary>
    /// Labels are spaced by their top margin: 0 for the first label, 14 for the next, with 6 below
    /// each.
    /// </summary>
    private static TextBlock FieldLabel(string text, double top)
    {
        TextBlock label = UiKit.Text(text, 13, "Muted");
        label.Margin = new Thickness(0, top, 0, 6);
        return label;
    }

    /// <summary>
    /// The click delegate runs through Click, and the cursor changes to an arrow whenever the
    /// button is disabled.
    /// </summary>
    private static Button InFieldAction(string label, Action click)
    {
        var button = new Button
        {
            Content = label,
            Template = PlainTemplate(),
            FontSize = 14,
            Foreground = UiKit.B("Accent"),
            Cursor = Cursors.Hand,
            FocusVisualStyle = UiKit.S("MiniFocus"),
            VerticalAlignment = VerticalAlignment.Center
        };
        button.Click += (_, _) => click();
        button.IsEnabledChanged += (_, _) => button.Cursor = button.IsEnabled ? Cursors.Hand : Cursors.Arrow;
        return button;
    }

    /// <summary>
    /// Lays out prefix, content and action in Auto, Star and Auto columns inside a 44px rounded
    /// box, which is wrapped in a 3px ring border. The ring is returned as the field.
    /// </summary>
    private static Border Field(UIElement? prefix, UIElement content, UIElement? action, bool error, Control? focusTarget)
    {
        Grid row = UiKit.Columns([UiKit.Auto, UiKit.Star, UiKit.Auto]);
        if (prefix is not null)
        {
            Border divider = new() { BorderBrush = UiKit.Hex("#2A2A2A"), BorderThickness = new Thickness(0, 0, 1, 0), Padding = new Thickness(0, 0, 10, 0), Margin = new Thickness(0, 0, 10, 0), Child = prefix, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(divider, 0);
            row.Children.Add(divider);
        }
        if (content is FrameworkElement centered)
        {
            centered.VerticalAlignment = VerticalAlignment.Center;
        }
        Grid.SetColumn(content, 1);
        row.Children.Add(content);
        if (action is FrameworkElement trailing)
        {
            trailing.Margin = new Thickness(10, 0, 0, 0);
            Grid.SetColumn(trailing, 2);
            row.Children.Add(trailing);
        }
        Border field = new()
        {
            Height = 44,
            CornerRadius = new CornerRadius(12),
            Background = UiKit.Hex("#0F0F0F"),
            BorderBrush = error ? UiKit.B("Danger") : UiKit.B("BorderStrong"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 0, 14, 0),
            Child = row,
            SnapsToDevicePixels = true
        };
        // A 3px translucent ring around the container while focused, tinted for errors.
        // The transparent ring is reserved even at rest so focus never resizes the field.
        Border ring = new()
        {
            BorderThickness = new Thickness(3),
            CornerRadius = new CornerRadius(15),
            Margin = new Thickness(-3),
            Child = field,
            BorderBrush = MediaBrushes.Transparent
        };
        field.IsKeyboardFocusWithinChanged += (_, _) =>
        {
            // Counts as focused only when focusTarget itself holds focus, so tabbing to the
            // trailing action leaves the accent border and ring off. With a null focusTarget the
            // ring never shows.
            bool focused = field.IsKeyboardFocusWithin && focusTarget is { IsKeyboardFocusWithin: true };
            // An error keeps the Danger border even while focused; focus then only adds the
            // error-tinted ring.
            field.BorderBrush = error ? UiKit.B("Danger") : focused ? UiKit.B("AccentBorder") : UiKit.B("BorderStrong");
            ring.BorderBrush = !focused ? MediaBrushes.Transparent : new SolidColorBrush(error ? Color.FromArgb(0x1F, 240, 143, 130) : Color.FromArgb(0x1F, 88, 211, 154));
        };
        if (focusTarget is not null)
        {
            field.Cursor = Cursors.IBeam;
            // Clicking the padding or prefix moves focus into the input. The event is marked
            // handled only when focus actually moves.
            field.MouseLeftButtonDown += (_, args) =>
            {
                if (focusTarget.IsEnabled && !focusTarget.IsKeyboardFocusWithin)
                {
                    focusTarget.Focus();
                    args.Handled = true;
                }
            };
        }
        return ring;
    }

    /// <summary>
    /// The timer is created once. Removing the handler before adding it keeps repeated calls from
    /// subscribing it twice.
    /// </summary>
    private void StartLoginTimer()
    {
        loginTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        loginTimer.Tick -= OnLoginTick;
        loginTimer.Tick += OnLoginTick;
        if (!loginTimer.IsEnabled)
        {
            loginTimer.Start();
        }
    }

    /// <summary>
    /// On leaving the login page the timer is stopped and the delegate cleared, but the handler
    /// stays attached so StartLoginTimer can restart it.
    /// </summary>
    private void OnLoginTick(object? sender, EventArgs e)
    {
        if (model.Page != ShellPage.Login)
        {
            loginTimer?.Stop();
            loginTick = null;
            return;
        }
        loginTick?.Invoke();
    }

    private UIElement BuildQrCard(QrLoginViewModel qr)
    {
        QrLoginCopy copy = qr.Copy;
        StackPanel form = new() { Margin = new Thickness(24, 22, 24, 0) };
        // The 208px light square leaves a 10px margin on each side around the 188px modules passed
        // below.
        Grid square = new() { Width = 208, Height = 208 };
        square.Children.Add(new Border { CornerRadius = new CornerRadius(12), Background = UiKit.Hex("#F2F2F2") });
        QrCode? code = qr.Code;
        if (code is not null)
        {
            square.Children.Add(QrModules(code, 188));
            Border mark = new()
            {
                Width = 40,
                Height = 40,
                CornerRadius = new CornerRadius(9),
                Background = UiKit.Hex("#0C0C0C"),
                Padding = new Thickness(5),
                Child = UiKit.LaunchRobot(30),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            square.Children.Add(mark);
        }
        else
        {
            TextBlock generating = UiKit.Text(UiL10n.Text("login.generating_qr"), 13);
            generating.Foreground = UiKit.Hex("#8A8A8A");
            generating.HorizontalAlignment = HorizontalAlignment.Center;
            square.Children.Add(generating);
        }
        // A non-null overlay covers the whole square with a translucent card, light or dark
        // according to LightOverlay, showing an icon, the overlay text and the optional action
        // text.
        string? overlay = copy.Overlay;
        if (overlay is not null)
        {
            StackPanel card = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            FrameworkElement icon = copy.LightOverlay
                ? UiKit.Icon("M21 12a9 9 0 1 1-18 0a9 9 0 1 1 18 0z M8 12.4l2.8 2.8L16.2 9.8", 40, "Accent", 1.8)
                : UiKit.Icon("M20 12a8 8 0 1 1-2.3-5.7M20 4v5h-5", 28, "Text", 1.8);
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            card.Children.Add(icon);
            TextBlock overlayTitle = Centered(UiKit.Text(overlay, 14, "Text", null, FontWeights.SemiBold), 8);
            if (copy.LightOverlay)
            {
                overlayTitle.Foreground = UiKit.Hex("#0C0C0C");
            }
            card.Children.Add(overlayTitle);
            if (copy.OverlayAction is { } overlayAction)
            {
                card.Children.Add(Centered(UiKit.Text(overlayAction, 12.5, "Accent"), 4));
            }
            square.Children.Add(new Border { CornerRadius = new CornerRadius(12), Background = new SolidColorBrush(copy.LightOverlay ? Color.FromArgb(0xE6, 0xF2, 0xF2, 0xF2) : Color.FromArgb(0xD9, 0x0C, 0x0C, 0x0C)), Child = card });
        }
        // The whole square is one button that calls qr.Refresh. It takes keyboard focus and a hand
        // cursor only when the copy is refreshable.
        Button wrapper = Plain(square, qr.Refresh, copy.OverlayAction ?? UiL10n.Text("login.qr_image"));
        wrapper.HorizontalAlignment = HorizontalAlignment.Center;
        wrapper.Focusable = copy.Refreshable;
        wrapper.Cursor = copy.Refreshable ? Cursors.Hand : Cursors.Arrow;
        if (copy.Refreshable)
        {
            wrapper.ToolTip = copy.OverlayAction;
        }
        form.Children.Add(wrapper);
        form.Children.Add(Centered(UiKit.Text(copy.Title, 14, "Text"), 16));
        form.Children.Add(Centered(UiKit.Text(copy.Detail, 12.5, "Muted"), 4));
        return form;
    }

    internal static FrameworkElement QrModules(QrCode code, double size)
    {
        // Whole pixels per module, at least 1: with size 188 and a 25-module code, 188 / 25 = 7.52
        // becomes 7, giving a 175px image.
        double module = Math.Max(1, Math.Floor(size / code.Size));
        // Vector drawing, not a rasterized image. Runs of set modules collapse to one
        // rectangle per row.
        GeometryGroup dark = new() { FillRule = FillRule.Nonzero };
        // Each row is scanned for runs of set modules; a row such as set, set, clear, set yields
        // rectangles of width 2 at column 0 and width 1 at column 3.
        for (int row = 0; row < code.Size; row++)
        {
            int column = 0;
            while (column < code.Size)
            {
                if (!code[row, column])
                {
                    column++;
                    continue;
                }
                int start = column;
                while (column < code.Size && code[row, column])
                {
                    column++;
                }
                dark.Children.Add(new RectangleGeometry(new Rect(start, row, column - start, 1)));
            }
        }
        DrawingGroup group = new();
        // A transparent full-size rectangle fixes the drawing bounds to the whole grid, so the
        // image keeps the quiet edges instead of shrinking to the dark modules' extent.
        group.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, code.Size, code.Size))));
        group.Children.Add(new GeometryDrawing(UiKit.Hex("#0C0C0C"), null, dark));
        DrawingImage source = new(group);
        // Freezing makes the drawing unmodifiable, which lets WPF share it without change
        // tracking.
        source.Freeze();
        Image image = new()
        {
            Source = source,
            Width = module * code.Size,
            Height = module * code.Size,
            Stretch = Stretch.Fill,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            SnapsToDevicePixels = true
        };
        // Aliased edges plus the integer module size keep module borders sharp instead of blurred
        // by anti-aliasing.
        RenderOptions.SetEdgeMode(image, EdgeMode.Aliased);
        AutomationProperties.SetName(image, UiL10n.Text("login.qr_image"));
        return image;
    }

    /// <summary>
    /// A reassignable static delegate; everything reading it shares whichever source was assigned
    /// last, by default a wake report read through WindowsWakeSystem.Instance.
    /// </summary>
    internal static Func<Task<WakeReport>> WakeReportSource = () => WakeInfo.Read(WindowsWakeSystem.Instance);

    private void AttentionAction()
    {
        _ = model.AttentionBarActionAsync();
    }

    private string? HostName()
    {
        return model.Services.Account.LocalHost?.DeviceName;
    }

    private string PlanBadge()
    {
        return model.Account.PlanTier;
    }

    private bool PlanBadgeActive()
    {
        return model.Account.PurchaseOpen;
    }

    /// <summary>
    /// Flips the expanded state and rebuilds the whole window so the change appears.
    /// </summary>
    private void ToggleWake()
    {
        wakeExpanded = !wakeExpanded;
        Render();
    }

    /// <summary>
    /// Builds a compact 28px button with a minimum width of 34 and a 4px left gap for use in rows.
    /// Danger swaps in the Danger foreground and a tinted border.
    /// </summary>
    internal static Button MiniButton(string label, Action click, bool enabled = true, bool danger = false)
    {
        Button button = UiKit.Button(label, "MiniButton", click, 28, 12, new Thickness(8, 0, 8, 0));
        button.MinWidth = 34;
        button.Background = UiKit.Hex("#191919");
        button.BorderBrush = danger ? UiKit.Hex("#553D3A") : UiKit.Hex("#414141");
        button.Foreground = danger ? UiKit.B("Danger") : UiKit.Hex("#B0B0B0");
        button.IsEnabled = enabled;
        // Disabled buttons are also dimmed to 0.3 opacity on top of IsEnabled.
        if (!enabled)
        {
            button.Opacity = 0.3;
        }
        button.Margin = new Thickness(4, 0, 0, 0);
        return button;
    }

    /// <summary>
    /// Tab switches go through the shell model rather than changing controls here.
    /// </summary>
    private void SelectSmsTab()
    {
        model.SelectLoginTab(LoginTab.Code);
    }

    private void SelectQrTab()
    {
        model.SelectLoginTab(LoginTab.Qr);
    }

    private void OpenTerms()
    {
        OpenLegal("terms");
    }

    private void OpenPrivacy()
    {
        OpenLegal("privacy");
    }

}
