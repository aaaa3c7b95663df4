/*
 * Shows a plans window that lists subscription benefits, membership state and purchasable options,
 * and overlays a payment dialog while a purchase is in progress. Each state change (a new
 * PlansPage from Update, a selection, a channel choice, an Escape key) rebuilds the whole visual
 * tree through Render instead of patching existing controls. User actions go through Act, which
 * hands them to the injected purchase delegate and does not wait for it. The delegate answers by
 * calling Update with a new page. A one-second DispatcherTimer refreshes the countdown TextBlock
 * that BuildPanel creates, and it runs only while the panel is in the Showing phase with an
 * expiry.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Prirovia.Desktop.Ui;
using Prirovia.Desktop.Ui.QrLogin;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Ui.Contracts;

namespace Prirovia.Desktop.App.Ui;

public sealed class PlansWindow : Window
{
    /// <summary>
    /// Preferred size of the first layout; Render clamps it to the work area before the window has
    /// rendered once.
    /// </summary>
    public const double ContentWidth = 960;
    public const double ContentHeight = 640;

    private const string CheckPath = "M20 6L9 17l-5-5";
    private const string ClosePath = "M18 6L6 18M6 6l12 12";
    private const string BrowserPath = "M4.5 4.5h15a2 2 0 0 1 2 2v11a2 2 0 0 1-2 2h-15a2 2 0 0 1-2-2v-11a2 2 0 0 1 2-2z M2.5 9h19 M6 6.8h.01M8.6 6.8h.01 M10 14.5h4m-1.6-1.8 1.8 1.8-1.8 1.8";

    private static readonly SolidColorBrush OnAccent = Frozen("#0C1A12");
    private static readonly SolidColorBrush RowFill = Frozen("#1A1A1A");
    private static readonly SolidColorBrush SelectedFill = Frozen("#122019");
    private static readonly SolidColorBrush CardLine = Frozen("#262626");
    private static readonly SolidColorBrush RowLine = Frozen("#1F1F1F");
    private static readonly SolidColorBrush Weak = Frozen("#8C8C8C");
    private static readonly SolidColorBrush Footnote = Frozen("#7A7A7A");
    private static readonly SolidColorBrush Bar = Frozen("#3A3A3A");
    private static readonly SolidColorBrush Ring = Frozen("#1A58D39A");
    private static readonly SolidColorBrush CardFill = Frozen("#E6161616");
    private static readonly SolidColorBrush DueLine = Frozen("#8A6A2A");
    private static readonly SolidColorBrush DueRing = Frozen("#1A8A6A2A");
    private static readonly SolidColorBrush Scrim = Frozen("#9E000000");

    /// <summary>
    /// Built on first use by Plain and then shared by every plain button; it is sealed so the
    /// shared template cannot change.
    /// </summary>
    private static ControlTemplate? plainTemplate;

    /// <summary>
    /// Receives the action, the product id and the pay channel. When null, Act ignores every
    /// action, so the window only displays.
    /// </summary>
    private readonly Func<PurchaseAction, string?, string?, Task>? purchase;
    /// <summary>
    /// Time source for the countdown; it defaults to the local clock.
    /// </summary>
    private readonly Func<DateTimeOffset> clock;
    private readonly DispatcherTimer tick = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Product the user clicked. SelectedProductId ignores it when it no longer matches an option.
    /// </summary>
    private string? selected;
    /// <summary>
    /// True while the channel buttons under the pay button are open. ChoosingChannel also requires
    /// a chooser option and no panel.
    /// </summary>
    private bool choosing;
    /// <summary>
    /// TextBlock that the timer updates. Render clears it and BuildPanel sets it again only in the
    /// Showing phase with an expiry.
    /// </summary>
    private TextBlock? countdown;
    private DateTimeOffset? expiresAt;
    /// <summary>
    /// Copy of the panel's PagePay flag, passed to CountdownLine so the countdown wording follows
    /// the current panel.
    /// </summary>
    private bool countdownPagePay;
    /// <summary>
    /// Set after the first ContentRendered; Render then stops giving the root a fixed size.
    /// </summary>
    private bool sized;

    public PlansWindow(PlansPage page, Func<PurchaseAction, string?, string?, Task>? purchase = null, Func<DateTimeOffset>? clock = null)
    {
        Page = page;
        this.purchase = purchase;
        // Injecting the clock lets the countdown be driven by a fixed time instead of the wall
        // clock.
        this.clock = clock ?? (() => DateTimeOffset.Now);
        Resources.MergedDictionaries.Add(Theme.Shared);
        Title = PlansPage.WindowTitle;
        Icon = UiKit.AppIcon();
        // The window first sizes itself to the explicitly sized root that Render builds.
        SizeToContent = SizeToContent.WidthAndHeight;
        // This runs once. It switches to manual sizing and resets the root's Width and Height to
        // NaN (auto), so later window resizes reflow the content instead of keeping the first
        // size.
        ContentRendered += (_, _) =>
        {
            if (sized)
            {
                return;
            }

            sized = true;
            SizeToContent = SizeToContent.Manual;
            if (Content is FrameworkElement frame)
            {
                frame.Width = double.NaN;
                frame.Height = double.NaN;
            }
        };
        // These minimums are read by Render when it clamps the first size, so they must be set
        // before the Render call at the end of the constructor.
        MinWidth = 600;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = UiKit.B("Page");
        Foreground = UiKit.B("Text");
        FontFamily = UiKit.F("UiFont");
        FontSize = 14;
        UseLayoutRounding = true;
        SourceInitialized += (_, _) => NativeWindow.DarkFrame(this);
        tick.Tick += (_, _) => ShowCountdown();
        PreviewKeyDown += OnKey;
        // Closing stops the countdown timer. A purchase that has finished, expired or failed is
        // then dismissed with Cancel. A purchase still being created or shown is left as it is.
        Closed += (_, _) =>
        {
            tick.Stop();
            if (Page.Purchase?.Panel?.Phase is DesktopPurchasePhase.Completed or DesktopPurchasePhase.Expired or DesktopPurchasePhase.Failed)
            {
                Act(PurchaseAction.Cancel);
            }
        };
        // Builds the first tree only after every handler and size setting above is in place.
        Render();
    }

    public PlansPage Page { get; private set; }
    /// <summary>
    /// Uses the clicked product only when it is still one of the purchase options, and otherwise
    /// falls back to the purchase's default. For example, if "a" was clicked but the new options
    /// are "b" and "c", the default is used; without a purchase the result is null.
    /// </summary>
    public string? SelectedProductId => Page.Purchase is { } purchase && purchase.Options.Any(o => o.ProductId == selected)
        ? selected
        : Page.Purchase?.DefaultProductId;

    /// <summary>
    /// Takes a new page from the purchase flow. The title is refreshed every time, but the tree is
    /// rebuilt only when the page differs. An open payment panel also closes the channel list so it
    /// does not reappear after the dialog.
    /// </summary>
    public void Update(PlansPage page)
    {
        Title = PlansPage.WindowTitle;
        if (page == Page)
        {
            return;
        }

        Page = page;
        if (page.Purchase?.Panel is not null)
        {
            choosing = false;
        }

        Render();
    }

    /// <summary>
    /// Selecting a row always closes the channel list and rebuilds, so the highlight moves and the
    /// pay button label follows the new option.
    /// </summary>
    public void Select(string productId)
    {
        selected = productId;
        choosing = false;
        Render();
    }

    /// <summary>
    /// The channel buttons are shown only when all three conditions hold, so a stale choosing flag
    /// has no effect after the selection or the panel changes.
    /// </summary>
    public bool ChoosingChannel => choosing && SelectedOption?.Chooser == true && Page.Purchase?.Panel is null;

    /// <summary>
    /// Does nothing without a selected option or while a payment panel is open. For a chooser
    /// option it toggles the channel list. Otherwise it starts the purchase at once with the first
    /// pay choice's channel, or a null channel when there is none.
    /// </summary>
    public void PressPay()
    {
        if (SelectedOption is not { } option || Page.Purchase?.Panel is not null)
        {
            return;
        }

        if (option.Chooser)
        {
            choosing = !choosing;
            Render();
        }
        else
        {
            Act(PurchaseAction.Start, option.ProductId, option.PayChoices.FirstOrDefault()?.Channel);
        }
    }

    /// <summary>
    /// Resolves the effective selection, including the default fallback, to its option record.
    /// </summary>
    private PlansPurchaseOption? SelectedOption => Page.Purchase?.Options.FirstOrDefault(o => o.ProductId == SelectedProductId);

    /// <summary>
    /// Closes the channel list and rebuilds before starting, so the list is gone before the
    /// purchase delegate runs.
    /// </summary>
    private void Choose(string productId, string channel)
    {
        choosing = false;
        Render();
        Act(PurchaseAction.Start, productId, channel);
    }

    /// <summary>
    /// Does nothing when no purchase delegate was given.
    /// </summary>
    private void Act(PurchaseAction action, string? productId = null, string? channel = null)
    {
        if (purchase is null)
        {
            return;
        }

        // page_pay happens in the user's default browser, which must be allowed to take the foreground.
        if (action is PurchaseAction.Regenerate or PurchaseAction.Retry or PurchaseAction.ReopenPage ||
            (action == PurchaseAction.Start && channel == "alipay-page-pay"))
        {
            NativeWindow.LetBrowserForeground();
        }

        // The task is discarded, so callers on the UI thread return right away. Run contains the
        // delegate's failures.
        _ = Run(action, productId, channel);
    }

    /// <summary>
    /// Awaits the delegate. Exceptions other than OperationCanceledException stop here. A
    /// cancellation passes through into the task that Act discards.
    /// </summary>
    private async Task Run(PurchaseAction action, string? productId, string? channel)
    {
        try
        {
            await purchase!(action, productId, channel);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Escape closes the channel list first when it is open and no panel is showing. With a panel
    /// open, Escape sends Cancel instead. In every other case, including other keys, the event is
    /// left unhandled.
    /// </summary>
    private void OnKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && Page.Purchase?.Panel is null && ChoosingChannel)
        {
            e.Handled = true;
            choosing = false;
            Render();
            return;
        }

        if (e.Key != Key.Escape || Page.Purchase?.Panel is null)
        {
            return;
        }

        e.Handled = true;
        Act(PurchaseAction.Cancel);
    }

    private void Render()
    {
        // The old countdown TextBlock leaves the tree with the old root, so the timer must not
        // keep writing to it. BuildPanel sets a new one when needed.
        countdown = null;
        Grid root = new()
        {
            Background = UiKit.B("Page"),
        };
        // Only the first tree gets a fixed size. With a 1280×720 work area this gives width
        // max(600, min(960, 1264)) = 960 and height max(440, min(640, 672)) = 640. With an 800×500
        // work area it gives 784 and 452.
        if (!sized)
        {
            Rect workArea = SystemParameters.WorkArea;
            root.Width = Math.Max(MinWidth, Math.Min(ContentWidth, workArea.Width - 16));
            root.Height = Math.Max(MinHeight - 40, Math.Min(ContentHeight, workArea.Height - 48));
        }
        // Children are layered in order: the glow behind, then the page content, then the optional
        // panel on top.
        root.Children.Add(Glow());
        root.Children.Add(Build(Page));

        PlansPurchasePanel? panel = Page.Purchase?.Panel;
        if (panel is not null)
        {
            (UIElement layer, Control? focus) = BuildPanel(panel);
            root.Children.Add(layer);
            // Focus is set at Input priority, which runs after the Loaded and Render work of the
            // new tree, so the target is attached when it takes focus.
            _ = Dispatcher.BeginInvoke(() => focus?.Focus(), DispatcherPriority.Input);
        }

        Content = root;
        // A countdown runs only in the Showing phase with a known expiry. Any other phase clears
        // expiresAt.
        expiresAt = Page.Purchase?.Panel is { Phase: DesktopPurchasePhase.Showing, ExpiresAt: { } expiry } ? expiry : null;
        countdownPagePay = Page.Purchase?.Panel?.PagePay == true;
        // Writes the first countdown text at once so it is not blank for the first second.
        ShowCountdown();
        // The timer stops when there is nothing to count. It starts only if it is not already
        // running, so rebuilding during Showing keeps the existing one-second rhythm.
        if (expiresAt is null)
        {
            tick.Stop();
        }
        else if (!tick.IsEnabled)
        {
            tick.Start();
        }
    }

    /// <summary>
    /// Does nothing unless both a countdown TextBlock and an expiry exist. The remaining time can
    /// go negative once the expiry passes.
    /// </summary>
    private void ShowCountdown()
    {
        if (countdown is not null && expiresAt is { } expiry)
        {
            countdown.Text = DesktopPurchaseCopy.CountdownLine(expiry - clock(), countdownPagePay);
        }
    }

    /// <summary>
    /// Freezing the static brushes makes them read-only, so all windows and threads can share them.
    /// </summary>
    private static SolidColorBrush Frozen(string hex)
    {
        SolidColorBrush brush = UiKit.Hex(hex);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// The gradient fades to fully transparent by offset 0.96. The negative top margin lifts part
    /// of the ellipse above the window. Hit testing is off so clicks pass through to the content.
    /// </summary>
    private static Ellipse Glow()
    {
        RadialGradientBrush fill = new();
        fill.GradientStops.Add(new GradientStop(Color.FromArgb(33, 88, 211, 154), 0));
        fill.GradientStops.Add(new GradientStop(Color.FromArgb(0, 88, 211, 154), 0.96));
        fill.Freeze();
        return new Ellipse
        {
            Width = 520,
            Height = 520,
            Margin = new Thickness(0, -160, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
            Fill = fill,
        };
    }

    /// <summary>
    /// Builds a paragraph, then overrides its foreground with a specific brush. The weight is
    /// applied only when one is given.
    /// </summary>
    private static TextBlock Line(string text, double size, Brush brush, double lineHeight = 1.5, FontWeight? weight = null)
    {
        TextBlock block = UiKit.Para(text, size, "Text", lineHeight);
        block.Foreground = brush;
        if (weight is { } value)
        {
            block.FontWeight = value;
        }

        return block;
    }

    private static Border ProTag() => new()
    {
        Height = 26,
        Padding = new Thickness(9, 0, 9, 0),
        CornerRadius = new CornerRadius(8),
        Background = UiKit.B("Accent"),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock
        {
            Text = "PRO",
            FontSize = 14,
            FontWeight = FontWeights.ExtraBold,
            FontStyle = FontStyles.Italic,
            Foreground = OnAccent,
            VerticalAlignment = VerticalAlignment.Center,
        },
    };

    /// <summary>
    /// The optional ring is drawn 4 outside the bordered box through a negative margin, and its
    /// corner radius grows by 4 so the two curves stay concentric. The due flag swaps both brushes
    /// for the reminder colours.
    /// </summary>
    private static Grid Highlighted(UIElement child, double radius, Thickness padding, bool due = false, bool ring = true)
    {
        Grid grid = new();
        if (ring)
        {
            grid.Children.Add(new Border
            {
                Margin = new Thickness(-4),
                CornerRadius = new CornerRadius(radius + 4),
                BorderThickness = new Thickness(4),
                BorderBrush = due ? DueRing : Ring,
                IsHitTestVisible = false,
            });
        }

        grid.Children.Add(new Border
        {
            Child = child,
            Padding = padding,
            CornerRadius = new CornerRadius(radius),
            BorderThickness = new Thickness(2),
            BorderBrush = due ? DueLine : UiKit.B("Accent"),
            Background = SelectedFill,
            SnapsToDevicePixels = true,
        });
        return grid;
    }

    /// <summary>
    /// Lays out two columns. The left one holds the heading, an optional reminder, the benefits
    /// card and a footnote. The right one holds account and purchase content. The result scrolls
    /// vertically only.
    /// </summary>
    private UIElement Build(PlansPage page)
    {
        StackPanel left = new();
        TextBlock heading = UiKit.Text(page.Heading, 28, "Text", 1.25, FontWeights.Bold);
        heading.TextWrapping = TextWrapping.Wrap;
        heading.TextTrimming = TextTrimming.None;
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level1);
        left.Children.Add(heading);
        TextBlock subheading = UiKit.Para(page.Subheading, 14, "Muted", 1.5);
        subheading.Margin = new Thickness(0, 6, 0, 0);
        left.Children.Add(subheading);

        // The reminder appears only when there is reminder text and no status.
        if (page.Reminder.Length > 0 && page.Status is null)
        {
            Border reminder = UiKit.Card(UiKit.Para(page.Reminder, 13, "Warning", 1.5), 12, "Surface", "Warning", new Thickness(14, 10, 14, 10));
            reminder.BorderBrush = DueLine;
            reminder.Margin = new Thickness(0, 16, 0, 0);
            left.Children.Add(reminder);
        }

        Border benefits = Benefits(page.Comparison);
        benefits.Margin = new Thickness(0, 20, 0, 0);
        left.Children.Add(benefits);
        TextBlock footnote = Line(page.Footnote, 11, Footnote, 1.45);
        footnote.Margin = new Thickness(0, 8, 0, 0);
        left.Children.Add(footnote);

        StackPanel right = new();
        // The membership card comes first. BuildPurchase is told whether it follows something so
        // it can add a top gap.
        if (page.Membership is { } membership)
        {
            right.Children.Add(MembershipCard(page, membership));
        }

        // Only one offer block is added, in priority order: live purchase options, then the beta
        // card, then static offers. Static offers appear only without a status and while
        // purchasing is open.
        if (page.Purchase is { Options.Count: > 0 } purchase)
        {
            right.Children.Add(BuildPurchase(purchase, right.Children.Count > 0));
        }
        else if (page.BetaCard)
        {
            right.Children.Add(BetaCard(page));
        }
        else if (page.Status is null && page.PurchaseOpen)
        {
            right.Children.Add(BuildOffers(page));
        }

        // Legal links are shown whenever purchasing is open, whichever offer block was chosen.
        if (page.PurchaseOpen)
        {
            right.Children.Add(LegalRow());
        }

        PlanColumns columns = new();
        columns.Children.Add(left);
        columns.Children.Add(right);
        return new ScrollViewer
        {
            Content = new Border
            {
                Padding = new Thickness(40, 36, 40, 36),
                Child = columns,
                VerticalAlignment = VerticalAlignment.Center,
            },
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
        };
    }

    /// <summary>
    /// In comparison mode each row shows a value on the right and a closing note. Otherwise the
    /// detail slot is an empty TextBlock, which keeps the three-column grid the same.
    /// </summary>
    private static Border Benefits(bool comparison)
    {
        StackPanel rows = new();
        TextBlock heading = UiKit.Text(PlansPage.BenefitsHeading(comparison), 17, "Text", null, FontWeights.SemiBold);
        heading.Margin = new Thickness(10, 0, 0, 0);
        Grid head = UiKit.Columns([UiKit.Auto, UiKit.Star], [ProTag(), heading]);
        head.Height = 28;
        head.Margin = new Thickness(0, 0, 0, 10);
        rows.Children.Add(head);

        IReadOnlyList<(string, string)> benefits = PlansPage.BenefitRows(comparison);
        for (int i = 0; i < benefits.Count; i++)
        {
            (string name, string value) = benefits[i];
            TextBlock label = UiKit.Text(name, 15, "Text");
            label.Margin = new Thickness(12, 0, 12, 0);
            TextBlock detail = comparison ? Line(value, 13, Weak) : new TextBlock();
            if (detail.Text is { Length: > 0 })
            {
                detail.TextWrapping = TextWrapping.NoWrap;
                detail.VerticalAlignment = VerticalAlignment.Center;
            }

            rows.Children.Add(new Border
            {
                Height = 38,
                Child = UiKit.Columns([UiKit.Auto, UiKit.Star, UiKit.Auto], [UiKit.Icon(CheckPath, 16, "Accent", 2.6), label, detail]),
                BorderBrush = RowLine,
                BorderThickness = i < benefits.Count - 1 ? new Thickness(0, 0, 0, 1) : new Thickness(0),
                SnapsToDevicePixels = true,
            });
        }

        if (comparison)
        {
            rows.Children.Add(new Border
            {
                Margin = new Thickness(0, 8, 0, 0),
                Padding = new Thickness(0, 10, 0, 0),
                BorderBrush = CardLine,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Child = Line(PlansPage.BasicsNote, 12, Weak),
                SnapsToDevicePixels = true,
            });
        }

        return new Border
        {
            Child = rows,
            Padding = new Thickness(20, 16, 20, 16),
            CornerRadius = new CornerRadius(20),
            BorderBrush = CardLine,
            BorderThickness = new Thickness(1),
            Background = CardFill,
            SnapsToDevicePixels = true,
        };
    }

    /// <summary>
    /// The date block appears only with a ValidUntil value. Without a date the detail text moves up
    /// with a 12 gap instead of 6.
    /// </summary>
    private static Grid MembershipCard(PlansPage page, PlansMembership membership)
    {
        StackPanel body = new();
        TextBlock name = UiKit.Text(membership.Name, 15, "Text", null, FontWeights.SemiBold);
        name.Margin = new Thickness(10, 0, 10, 0);
        body.Children.Add(UiKit.Columns([UiKit.Auto, UiKit.Star, UiKit.Auto], [ProTag(), name, UiKit.Text(membership.State, 13, "Accent")]));

        if (membership.ValidUntil is { } validUntil)
        {
            TextBlock label = UiKit.Text(PlansPage.ValidUntilLabel, 13, "Muted");
            label.Margin = new Thickness(0, 14, 0, 0);
            body.Children.Add(label);
            TextBlock date = UiKit.Text(validUntil, 26, "Text", 1.3, FontWeights.Bold);
            date.Margin = new Thickness(0, 2, 0, 0);
            body.Children.Add(date);
        }

        if (membership.Detail.Length > 0)
        {
            TextBlock detail = UiKit.Para(membership.Detail, 13, membership.Due ? "Warning" : "Muted", 1.5);
            detail.Margin = new Thickness(0, membership.ValidUntil is null ? 12 : 6, 0, 0);
            body.Children.Add(detail);
        }

        if (page.ManageInStore)
        {
            TextBlock hint = Line(PlansPage.ManageHint, 12, Weak);
            hint.Margin = new Thickness(0, 10, 0, 0);
            body.Children.Add(hint);
        }

        // The card uses the due colours whenever the page has reminder text, not only when the
        // membership itself is due.
        return Highlighted(body, 20, new Thickness(18), page.Reminder.Length > 0);
    }

    private static Border BetaCard(PlansPage page)
    {
        TextBlock notice = Line(page.Notice, 20, UiKit.B("Accent"), 1.35, FontWeights.Bold);
        notice.TextAlignment = TextAlignment.Center;
        TextBlock detail = UiKit.Para(PlansPage.BetaDetail, 13, "Muted", 1.5);
        detail.TextAlignment = TextAlignment.Center;
        detail.Margin = new Thickness(0, 6, 0, 0);
        return new Border
        {
            Child = UiKit.Stack(Orientation.Vertical, [notice, detail]),
            Padding = new Thickness(18, 20, 18, 20),
            CornerRadius = new CornerRadius(20),
            BorderThickness = new Thickness(2),
            BorderBrush = UiKit.B("Accent"),
            Background = SelectedFill,
            SnapsToDevicePixels = true,
        };
    }

    /// <summary>
    /// Builds one price row. A selected row is highlighted, 72 tall instead of 64, and shows the
    /// price at 22 instead of 20.
    /// </summary>
    private static Grid PriceRow(string period, string? cycle, string price, string unit, string? note, string? tag, bool selected)
    {
        StackPanel names = new() { VerticalAlignment = VerticalAlignment.Center };
        names.Children.Add(UiKit.Text(period, 16, "Text", null, FontWeights.SemiBold));
        if (!string.IsNullOrEmpty(cycle))
        {
            TextBlock cycleText = UiKit.Text(cycle, 12, "Muted");
            cycleText.Margin = new Thickness(0, 2, 0, 0);
            names.Children.Add(cycleText);
        }

        TextBlock amount = new() { HorizontalAlignment = HorizontalAlignment.Right, Foreground = UiKit.B("Text") };
        amount.Inlines.Add(new Run(price) { FontSize = selected ? 22 : 20, FontWeight = FontWeights.Bold });
        // The unit run is added only when there is a unit, so an empty unit leaves no trailing
        // run.
        if (unit.Length > 0)
        {
            amount.Inlines.Add(new Run(unit) { FontSize = 13, FontWeight = FontWeights.Medium, Foreground = UiKit.B("Muted") });
        }

        StackPanel prices = new()
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(12, 0, 0, 0),
        };
        prices.Children.Add(amount);
        if (note is not null)
        {
            TextBlock noteText = UiKit.Text(note, 12, "Muted");
            noteText.HorizontalAlignment = HorizontalAlignment.Right;
            noteText.Margin = new Thickness(0, 1, 0, 0);
            prices.Children.Add(noteText);
        }

        Grid content = UiKit.Columns([UiKit.Star, UiKit.Auto], [names, prices]);
        Grid row;
        if (selected)
        {
            row = Highlighted(content, 16, new Thickness(18, 0, 18, 0));
        }
        else
        {
            row = new Grid();
            row.Children.Add(new Border
            {
                Child = content,
                Padding = new Thickness(18, 0, 18, 0),
                CornerRadius = new CornerRadius(16),
                BorderThickness = new Thickness(1),
                BorderBrush = UiKit.B("BorderStrong"),
                Background = RowFill,
                SnapsToDevicePixels = true,
            });
        }

        row.Height = selected ? 72 : 64;
        // The tag pill is placed in the same grid with a −12 top margin, so it overlaps the row's
        // top edge at the right.
        if (tag is not null)
        {
            row.Children.Add(new Border
            {
                Height = 22,
                Padding = new Thickness(10, 0, 10, 0),
                CornerRadius = new CornerRadius(11),
                Background = UiKit.B("Accent"),
                Margin = new Thickness(0, -12, 16, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock
                {
                    Text = tag,
                    FontSize = 12,
                    FontWeight = FontWeights.Bold,
                    Foreground = OnAccent,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            });
        }

        return row;
    }

    /// <summary>
    /// The visible label is inside a TextBlock, so the same text is also set as the automation
    /// name.
    /// </summary>
    private static Button PrimaryButton(string label, Action click)
    {
        Button button = new()
        {
            Content = new TextBlock
            {
                Text = label,
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Foreground = OnAccent,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
            Style = UiKit.S("PlanPrimaryButton"),
        };
        AutomationProperties.SetName(button, label);
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// The selection is read once into current, so every row and the pay button agree during this
    /// build.
    /// </summary>
    private UIElement BuildPurchase(PlansPurchase purchase, bool afterCard)
    {
        StackPanel stack = new() { Margin = new Thickness(0, afterCard ? 20 : 0, 0, 0) };
        string? current = SelectedProductId;
        // Sorts by months with 0 placed last. For example, months 12, 0, 1 become 1, 12, 0. The
        // sort is stable, so equal months keep their order.
        List<PlansPurchaseOption> options = purchase.Options.OrderBy(o => o.Months == 0 ? int.MaxValue : o.Months).ToList();
        // When the first row has a tag, a 12 top gap makes room for the pill that sticks 12 above
        // the row.
        StackPanel rows = new() { Margin = new Thickness(0, options.FirstOrDefault()?.Tag is not null ? 12 : 0, 0, 0) };
        foreach (PlansPurchaseOption option in options)
        {
            bool isSelected = option.ProductId == current;
            // When Price is empty, the amount is formatted from AmountMinor and the unit comes
            // from Unit instead of PriceUnit.
            Grid row = PriceRow(
                option.Period.Length > 0 ? option.Period : option.Name,
                option.Cycle,
                option.Price.Length > 0 ? option.Price : DesktopPurchaseCopy.Yen(option.AmountMinor),
                option.Price.Length > 0 ? option.PriceUnit : option.Unit,
                option.PriceNote,
                option.Tag,
                isSelected);
            // The accessible name joins only the non-empty parts with single spaces.
            string?[] parts = [option.Period, option.Cycle, option.Price + option.PriceUnit, option.PriceNote, option.Tag];
            Button button = Plain(row, () => Select(option.ProductId), string.Join(" ", parts.Where(part => !string.IsNullOrEmpty(part))));
            button.FocusVisualStyle = UiKit.S("PlanFocus");
            AutomationProperties.SetItemStatus(button, isSelected ? "selected" : "");
            if (rows.Children.Count > 0)
            {
                button.Margin = new Thickness(0, 16, 0, 0);
            }

            rows.Children.Add(button);
        }

        stack.Children.Add(rows);
        if (purchase.SavingLine is { } saving)
        {
            TextBlock savingText = Line(saving, 12, Weak);
            savingText.TextAlignment = TextAlignment.Center;
            savingText.Margin = new Thickness(0, 12, 0, 0);
            stack.Children.Add(savingText);
        }

        // Without a resolvable selection, for example when there is no default product, no pay
        // button, channel list or rule is shown.
        PlansPurchaseOption? chosen = purchase.Options.FirstOrDefault(o => o.ProductId == current);
        if (chosen is null)
        {
            return stack;
        }

        Button pay = PrimaryButton(chosen.PayLabel, PressPay);
        // The pay button stays disabled while a payment panel is open; PressPay checks the same
        // condition.
        pay.IsEnabled = purchase.Panel is null;
        pay.Margin = new Thickness(0, 20, 0, 0);
        if (chosen.Chooser)
        {
            AutomationProperties.SetItemStatus(pay, ChoosingChannel ? "expanded" : "collapsed");
        }

        stack.Children.Add(pay);
        if (ChoosingChannel)
        {
            // The channel grid puts a fixed 12 column between buttons. Three channels give widths
            // *, 12, *, 12, *.
            List<UIElement> cells = new();
            List<GridLength> widths = new();
            foreach (PlansPayChoice choice in chosen.PayChoices)
            {
                if (cells.Count > 0)
                {
                    cells.Add(new Border());
                    widths.Add(new GridLength(12));
                }

                Button channelButton = UiKit.Button(choice.Label, "PlanOutlineButton", () => Choose(chosen.ProductId, choice.Channel));
                channelButton.Height = 44;
                AutomationProperties.SetName(channelButton, choice.Label);
                cells.Add(channelButton);
                widths.Add(UiKit.Star);
            }

            Grid channels = UiKit.Columns(widths, cells.ToArray());
            channels.Margin = new Thickness(0, 10, 0, 0);
            AutomationProperties.SetName(channels, UiL10n.Text("purchase.choose"));
            stack.Children.Add(channels);
            // The first channel button gets focus after layout, so the keyboard lands on the newly
            // opened list.
            if (cells.FirstOrDefault(c => c is Button) is Button first)
            {
                _ = Dispatcher.BeginInvoke(() => first.Focus(), DispatcherPriority.Input);
            }
        }

        if (chosen.Rule is { } rule)
        {
            TextBlock ruleText = Line(rule, 12, Weak);
            ruleText.TextAlignment = TextAlignment.Center;
            ruleText.Margin = new Thickness(0, 12, 0, 0);
            stack.Children.Add(ruleText);
        }

        return stack;
    }

    /// <summary>
    /// Shows static offers without selection or buttons. A boundary card always closes the block.
    /// </summary>
    private static StackPanel BuildOffers(PlansPage page)
    {
        StackPanel stack = new();
        if (page.PricesUnavailable)
        {
            stack.Children.Add(UiKit.Para(PlansPage.PricesUnavailableCopy, 13, "Muted", 1.5));
        }

        // Ordering by Recommended puts non-recommended offers first. The 12 gap for a tag pill
        // therefore applies only when every offer is recommended.
        List<PlansOffer> offers = page.Offers.OrderBy(offer => offer.Recommended).ToList();
        StackPanel rows = new() { Margin = new Thickness(0, offers.FirstOrDefault()?.Recommended ?? false ? 12 : 0, 0, 0) };
        foreach (PlansOffer offer in offers)
        {
            // The Recommended flag doubles as the selected look in PriceRow.
            Grid row = PriceRow(offer.Name, null, "¥" + offer.Amount, offer.Unit, offer.Note, offer.Tag, offer.Recommended);
            if (rows.Children.Count > 0)
            {
                row.Margin = new Thickness(0, 16, 0, 0);
            }

            rows.Children.Add(row);
        }

        if (rows.Children.Count > 0)
        {
            stack.Children.Add(rows);
        }

        if (page.SavingLine is { } saving)
        {
            TextBlock savingText = Line(saving, 12, Weak);
            savingText.TextAlignment = TextAlignment.Center;
            savingText.Margin = new Thickness(0, 12, 0, 0);
            stack.Children.Add(savingText);
        }

        if (page.Notice.Length > 0)
        {
            TextBlock notice = Line(page.Notice, 12, Weak);
            notice.Margin = new Thickness(0, 12, 0, 0);
            stack.Children.Add(notice);
        }

        Border bracket = new()
        {
            Width = 14,
            Height = 22,
            BorderThickness = new Thickness(1.5),
            BorderBrush = UiKit.B("Accent"),
            CornerRadius = new CornerRadius(3),
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Border boundary = UiKit.Card(
            UiKit.Columns([UiKit.Auto, UiKit.Star], [bracket, UiKit.Stack(Orientation.Vertical, [UiKit.Para(PlansPage.Boundary, 14, "Muted", 1.5), UiKit.Para(PlansPage.BoundaryHint, 12, "Muted", 1.5)])]),
            16,
            "Surface",
            "BorderStrong",
            new Thickness(14, 12, 14, 12));
        // The boundary card gets a top gap only when something is above it in this stack.
        boundary.Margin = new Thickness(0, stack.Children.Count > 0 ? 16 : 0, 0, 0);
        stack.Children.Add(boundary);
        return stack;
    }

    /// <summary>
    /// Wraps any content in a button without chrome. The template is created and sealed on the
    /// first call and reused after that.
    /// </summary>
    private static Button Plain(UIElement content, Action click, string name)
    {
        if (plainTemplate is null)
        {
            FrameworkElementFactory border = new(typeof(Border));
            // The transparent background makes the whole button area hit-testable, not only the
            // painted parts of the content.
            border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            FrameworkElementFactory presenter = new(typeof(ContentPresenter));
            // Access-key handling is off, so underscores in the content text are shown as written.
            presenter.SetValue(ContentPresenter.RecognizesAccessKeyProperty, false);
            border.AppendChild(presenter);
            plainTemplate = new ControlTemplate(typeof(Button)) { VisualTree = border };
            plainTemplate.Seal();
        }

        Button button = new()
        {
            Content = content,
            Template = plainTemplate,
            Cursor = Cursors.Hand,
            FocusVisualStyle = UiKit.S("MiniFocus"),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        AutomationProperties.SetName(button, name);
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// Adds a "|" separator before every link except the first. Each link opens its document kind
    /// over this window.
    /// </summary>
    private StackPanel LegalRow()
    {
        StackPanel row = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0),
        };
        foreach ((string kind, string label) in PlansPage.LegalDocumentLinks)
        {
            if (row.Children.Count > 0)
            {
                TextBlock separator = UiKit.Text("|", 13, "Text");
                separator.Foreground = Bar;
                separator.Margin = new Thickness(10, 0, 10, 0);
                row.Children.Add(separator);
            }

            row.Children.Add(TextLink(label, () => LegalReaderWindow.Open(this, kind), 13));
        }

        return row;
    }

    private static Button TextLink(string label, Action click, double size)
    {
        // The line height factor is 20 / size, about 1.54 at size 13; multiplied by the size it
        // gives 20 at any size.
        TextBlock text = UiKit.Text(label, size, "Muted", 20 / size);
        Button link = Plain(text, click, label);
        link.Padding = new Thickness(0);
        // MinHeight keeps a 32-tall click target even though the text is smaller.
        link.MinHeight = 32;
        link.VerticalContentAlignment = VerticalAlignment.Center;
        link.MouseEnter += (_, _) => text.Foreground = UiKit.B("Text");
        link.MouseLeave += (_, _) => text.Foreground = UiKit.B("Muted");
        return link;
    }

    /// <summary>
    /// Builds the modal layer for the current purchase phase. It also returns the control that
    /// Render should focus: the primary button if there is one, otherwise the close button,
    /// otherwise null.
    /// </summary>
    private (UIElement, Control?) BuildPanel(PlansPurchasePanel panel)
    {
        StackPanel body = new();
        Control? focus = null;
        TextBlock title = UiKit.Text(panel.Title, 17, "Text", null, FontWeights.SemiBold);
        // An empty Border stands in for the close button, so the header keeps its two columns when
        // there is no secondary text.
        UIElement close = new Border();
        if (panel.Secondary is { } secondary)
        {
            Button closeButton = UiKit.IconButton(UiKit.Icon(ClosePath, 16, null, 2.2), secondary, () => Act(PurchaseAction.Cancel), 36, "PromptHover", "Muted");
            closeButton.Background = UiKit.B("Raised");
            closeButton.FocusVisualStyle = UiKit.S("MiniFocus");
            AutomationProperties.SetName(closeButton, secondary);
            close = closeButton;
            focus = closeButton;
        }

        Grid header = UiKit.Columns([UiKit.Star, UiKit.Auto], [title, close]);
        header.MinHeight = 36;
        body.Children.Add(header);

        TextBlock plan = UiKit.Text(panel.Plan, 13, "Muted");
        plan.HorizontalAlignment = HorizontalAlignment.Center;
        plan.Margin = new Thickness(0, 12, 0, 0);
        body.Children.Add(plan);
        if (panel.Amount.Length > 0)
        {
            TextBlock amount = UiKit.Text(panel.Amount, 32, "Text", 1.25, FontWeights.Bold);
            amount.HorizontalAlignment = HorizontalAlignment.Center;
            amount.Margin = new Thickness(0, 2, 0, 0);
            body.Children.Add(amount);
        }

        // Creating, Showing and Expired show a code area. Completed shows a done icon. Failed
        // shows neither.
        bool showsCode = panel.Phase is DesktopPurchasePhase.Creating or DesktopPurchasePhase.Showing or DesktopPurchasePhase.Expired;
        if (panel.Phase == DesktopPurchasePhase.Completed)
        {
            FrameworkElement done = UiKit.Icon("M21 12a9 9 0 1 1-18 0a9 9 0 1 1 18 0z M8 12.4l2.8 2.8L16.2 9.8", 56, "Accent", 1.8);
            done.HorizontalAlignment = HorizontalAlignment.Center;
            done.Margin = new Thickness(0, 18, 0, 4);
            body.Children.Add(done);
        }
        else if (panel.PagePay && showsCode)
        {
            FrameworkElement browser = UiKit.Icon(BrowserPath, 34, panel.Phase == DesktopPurchasePhase.Expired ? "Muted" : "Accent", 1.7);
            browser.HorizontalAlignment = HorizontalAlignment.Center;
            browser.VerticalAlignment = VerticalAlignment.Center;
            Border tile = new()
            {
                Width = 72,
                Height = 72,
                CornerRadius = new CornerRadius(20),
                Background = UiKit.B("Raised"),
                Margin = new Thickness(0, 16, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = browser,
            };
            AutomationProperties.SetName(tile, panel.QrName);
            body.Children.Add(tile);
        }
        else if (showsCode)
        {
            Grid code = new()
            {
                Width = 208,
                Height = 208,
                Margin = new Thickness(0, 14, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            // The white backing sits under the QR modules or the creating text. The 188 module
            // size leaves a 20 margin inside the 208 square.
            code.Children.Add(new Border { CornerRadius = new CornerRadius(16), Background = Brushes.White });
            if (panel.CodeUrl is { } url)
            {
                FrameworkElement modules = MainWindow.QrModules(QrCode.EncodeText(url, QrEcc.Low), 188);
                AutomationProperties.SetName(modules, panel.QrName);
                code.Children.Add(modules);
            }
            else
            {
                TextBlock creating = UiKit.Text(UiL10n.Text("purchase.creating"), 13, "Text");
                creating.Foreground = UiKit.Hex("#8A8A8A");
                creating.HorizontalAlignment = HorizontalAlignment.Center;
                code.Children.Add(creating);
            }

            // The overlay is added last in the code grid, so it dims the code below it.
            if (panel.Overlay is { } overlay)
            {
                StackPanel overlayBody = new()
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                FrameworkElement refresh = UiKit.Icon("M20 12a8 8 0 1 1-2.3-5.7M20 4v5h-5", 28, "Text", 1.8);
                refresh.HorizontalAlignment = HorizontalAlignment.Center;
                overlayBody.Children.Add(refresh);
                TextBlock overlayText = UiKit.Text(overlay, 14, "Text", null, FontWeights.SemiBold);
                overlayText.HorizontalAlignment = HorizontalAlignment.Center;
                overlayText.Margin = new Thickness(0, 8, 0, 0);
                overlayBody.Children.Add(overlayText);
                code.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(16),
                    Background = new SolidColorBrush(Color.FromArgb(217, 12, 12, 12)),
                    Child = overlayBody,
                });
            }

            body.Children.Add(code);
        }

        if (panel.Instruction.Length > 0)
        {
            TextBlock instruction = UiKit.Para(panel.Instruction, 14, panel.Phase == DesktopPurchasePhase.Failed ? "Danger" : "Text", 1.5);
            instruction.TextAlignment = TextAlignment.Center;
            instruction.Margin = new Thickness(0, 14, 0, 0);
            body.Children.Add(instruction);
        }

        // This is the countdown that Render's timer updates. It exists under the same condition
        // that sets expiresAt.
        if (panel.Phase == DesktopPurchasePhase.Showing && panel.ExpiresAt.HasValue)
        {
            countdown = Line("", 12, Weak);
            countdown.TextAlignment = TextAlignment.Center;
            countdown.Margin = new Thickness(0, 2, 0, 0);
            body.Children.Add(countdown);
        }

        if (panel.Notice is { } notice)
        {
            TextBlock noticeText = UiKit.Para(notice, 12.5, panel.NoticeError ? "Warning" : "Muted", 1.5);
            noticeText.TextAlignment = TextAlignment.Center;
            noticeText.Margin = new Thickness(0, 8, 0, 0);
            // A polite live setting lets assistive technology announce a changed notice without
            // interrupting.
            AutomationProperties.SetLiveSetting(noticeText, AutomationLiveSetting.Polite);
            body.Children.Add(noticeText);
        }

        if (panel.Primary is { } primary)
        {
            // The primary action depends on the phase. Showing confirms payment, Expired
            // regenerates, Failed retries, and Creating or Completed cancels.
            PurchaseAction action = panel.Phase switch
            {
                DesktopPurchasePhase.Showing => PurchaseAction.ConfirmPaid,
                DesktopPurchasePhase.Expired => PurchaseAction.Regenerate,
                DesktopPurchasePhase.Failed => PurchaseAction.Retry,
                _ => PurchaseAction.Cancel,
            };
            Button primaryButton = UiKit.Button(primary, panel.Phase == DesktopPurchasePhase.Showing ? "PlanOutlineButton" : "PlanPrimaryButton", () => Act(action));
            primaryButton.Height = 46;
            primaryButton.FontSize = 15;
            // The primary button is disabled while a check is in progress, so a second
            // confirmation cannot be sent during it.
            primaryButton.IsEnabled = !panel.Checking;
            primaryButton.Margin = new Thickness(0, 16, 0, 0);
            body.Children.Add(primaryButton);
            // A primary button replaces the close button as the focus target.
            focus = primaryButton;
        }

        if (panel.Reopen is { } reopen)
        {
            Button reopenButton = UiKit.Button(reopen, "MiniTextButton", () => Act(PurchaseAction.ReopenPage), 32, 13, new Thickness(12, 0, 12, 0));
            reopenButton.HorizontalAlignment = HorizontalAlignment.Center;
            reopenButton.Margin = new Thickness(0, 8, 0, 0);
            body.Children.Add(reopenButton);
        }

        if (panel.Footnote is { } footnote)
        {
            TextBlock footnoteText = Line(footnote, 12, Weak);
            footnoteText.TextAlignment = TextAlignment.Center;
            footnoteText.Margin = new Thickness(0, 10, 0, 0);
            body.Children.Add(footnoteText);
        }

        Border card = new()
        {
            Child = body,
            Width = 380,
            Padding = new Thickness(24, 20, 24, 22),
            CornerRadius = new CornerRadius(22),
            BorderBrush = UiKit.B("BorderStrong"),
            BorderThickness = new Thickness(1),
            Background = UiKit.B("Surface"),
            SnapsToDevicePixels = true,
        };
        AutomationProperties.SetName(card, panel.Title);
        // The shadow is a separate sibling behind the card with the same radius and fill. The
        // effect therefore applies to this element, not to the card's text.
        Border shadow = new()
        {
            CornerRadius = new CornerRadius(22),
            Background = UiKit.B("Surface"),
            IsHitTestVisible = false,
            Effect = new DropShadowEffect
            {
                BlurRadius = 60,
                ShadowDepth = 24,
                Direction = 270,
                Color = Colors.Black,
                Opacity = 0.5,
            },
        };
        Grid dialog = new()
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16),
        };
        dialog.Children.Add(shadow);
        dialog.Children.Add(card);

        // The layer fills the root with a scrim. As the last child with a background, it takes
        // clicks meant for the page below. The ScrollViewer keeps the dialog reachable in short
        // windows.
        Grid layer = new() { Background = Scrim };
        layer.Children.Add(new ScrollViewer
        {
            Content = dialog,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Focusable = false,
        });
        return (layer, focus);
    }
}
