/*
 * Builds the code-only WPF views for a feedback form, a quick-reply manager page and a referral
 * row and page. BuildFeedback reads the view model's State once and creates controls from it.
 * Edits, focus changes and clicks are written back to FeedbackViewModel properties or passed to
 * its async methods. The error labels are refreshed through the FieldsChanged event until the
 * details box unloads. ChipTemplate keeps one sealed button template in chipTemplate for reuse.
 * The quick-reply and referral builders turn their view models' lists and flags into rows and
 * buttons.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Prirovia.Desktop.Ui;
using Prirovia.Desktop.Ui.Contracts;
using Prirovia.Desktop.Ui.ViewModels;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Size = System.Windows.Size;

namespace Prirovia.Desktop.App.Ui;

public sealed partial class MainWindow : Window, IUiHost, ITerminalPanelSurface
{
    /// <summary>
    /// Builds the feedback screen into body. Every value comes from the State object read at the
    /// top. When FieldsVisible is false, only the status, action buttons and optional mail section
    /// are built.
    /// </summary>
    private void BuildFeedback(StackPanel body, FeedbackViewModel feedback)
    {
        var state = feedback.State;
        ChildHeader(UiL10n.Text("feedback.title"));
        var content = new StackPanel();
        body.Children.Add(content);
        // Stays null when the fields are hidden. In that case a focus target of "details" or
        // "replyEmail" resolves to no box, and nothing is focused.
        TextBox? details = null, email = null;

        if (state.FieldsVisible)
        {
            var inputs = new StackPanel();
            var choices = new WrapPanel();
            (string kind, string label)[] kinds =
            [
                ("suggestion", UiL10n.Text("feedback.suggestion")),
                ("problem", UiL10n.Text("feedback.problem")),
            ];
            for (var i = 0; i < kinds.Length; i++)
            {
                // Deconstructing into locals inside the loop gives each click handler its own copy
                // of kind.
                var (kind, label) = kinds[i];
                var selected = state.Kind == kind;
                // The label uses "Subtle" only when the chip is neither selected nor editable. A
                // selected kind stays readable in a read-only form.
                var chip = new Button
                {
                    Content = UiKit.Text(label, 12, selected || state.Editable ? "Text" : "Subtle"),
                    Height = 30,
                    Padding = new Thickness(14, 0, 14, 0),
                    Margin = new Thickness(0, 0, 8, 0),
                    Background = UiKit.B(selected ? "Selected" : "Raised"),
                    BorderBrush = UiKit.B(selected ? "Accent" : "BorderStrong"),
                    BorderThickness = new Thickness(1),
                    Template = ChipTemplate(),
                    IsEnabled = state.Editable,
                    Cursor = Cursors.Hand
                };
                AutomationProperties.SetName(chip, label);
                // Only the view model is changed here; the chip's own look is set from state when
                // the form is built.
                chip.Click += (_, _) => feedback.Kind = kind;
                choices.Children.Add(chip);
            }
            inputs.Children.Add(choices);
            // The counter text and its over-limit colour come from state; this code does not count
            // characters.
            var counter = UiKit.Text(state.Counter, 11, state.CounterOver ? "Danger" : "Muted");
            var contentLabel = UiKit.Text(UiL10n.Text("feedback.content"), 12, "Text", 1.4);
            var contentRow = UiKit.Columns([UiKit.Star, UiKit.Auto], contentLabel, counter);
            contentRow.Margin = new Thickness(0, 12, 0, 6);
            inputs.Children.Add(contentRow);
            // TextBox.MaxLength limits typing to 20,000 characters for details and 320 for the
            // reply email.
            details = FeedbackBox(state.Details, state.Editable, true, 20_000);
            AutomationProperties.SetName(details, UiL10n.Text("feedback.content"));
            inputs.Children.Add(details);
            // Created empty and filled by Errors below, so each label's text and visibility follow
            // the view model's error values.
            var detailsError = UiKit.Text("", 12, "Danger", 1.45);
            detailsError.Margin = new Thickness(0, 6, 0, 0);
            inputs.Children.Add(detailsError);
            var emailLabel = UiKit.Text(UiL10n.Text("feedback.email"), 12, "Text", 1.4);
            emailLabel.Margin = new Thickness(0, 12, 0, 6);
            inputs.Children.Add(emailLabel);
            email = FeedbackBox(state.ReplyEmail, state.Editable, false, 320);
            AutomationProperties.SetName(email, UiL10n.Text("feedback.email"));
            inputs.Children.Add(email);
            var emailError = UiKit.Text("", 12, "Danger", 1.45);
            emailError.Margin = new Thickness(0, 6, 0, 0);
            inputs.Children.Add(emailError);
            var footer = UiKit.Para(state.Footer, 12, "Muted", 1.45);
            footer.Margin = new Thickness(0, 12, 0, 0);
            inputs.Children.Add(footer);
            content.Children.Add(inputs);

            // A null error collapses its label so no blank line takes space. An empty string is
            // not null, so it would leave an empty visible label.
            void Errors()
            {
                detailsError.Text = state.DetailsError;
                detailsError.Visibility = state.DetailsError is null ? Visibility.Collapsed : Visibility.Visible;
                emailError.Text = state.ReplyEmailError;
                emailError.Visibility = state.ReplyEmailError is null ? Visibility.Collapsed : Visibility.Visible;
            }
            Errors();
            // Attached after the initial Text is set in FeedbackBox, so the starting value is not
            // written back to the view model. Every later keystroke is.
            details.TextChanged += (_, _) => feedback.Details = details.Text;
            email.TextChanged += (_, _) => feedback.ReplyEmail = email.Text;
            // Records which field had focus so that a later rebuild can put focus back on the same
            // box.
            details.GotKeyboardFocus += (_, _) => feedback.FocusedField = FeedbackField.Details;
            email.GotKeyboardFocus += (_, _) => feedback.FocusedField = FeedbackField.ReplyEmail;
            // A named local function is used so the same delegate can be removed again on unload.
            void OnFieldsChanged(object? _, EventArgs e) => Errors();
            feedback.FieldsChanged += OnFieldsChanged;
            // Unsubscribes when the details box leaves the tree. An old form would otherwise keep
            // getting FieldsChanged and stay referenced by the view model's event.
            details.Unloaded += (_, _) => feedback.FieldsChanged -= OnFieldsChanged;
        }

        var status = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        // Maps the tone string to a brush key. Any tone other than error, warning or success,
        // including null, falls back to "Muted".
        var title = UiKit.Para(state.StatusText, 12, state.StatusTone switch
        {
            "error" => "Danger",
            "warning" => "Warning",
            "success" => "Accent",
            _ => "Muted",
        }, 1.45);
        // Reads StatusText.Length, so StatusText must not be null. An empty text collapses the
        // line.
        title.Visibility = state.StatusText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        status.Children.Add(title);
        if (state.StatusDetail is { } detail)
        {
            var detailText = UiKit.Para(detail, 12, "Muted", 1.45);
            detailText.Margin = new Thickness(0, 2, 0, 0);
            status.Children.Add(detailText);
        }
        content.Children.Add(status);

        var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        // The returned task is discarded, so the click handler returns at once and does not wait
        // for PrimaryAsync.
        var primary = UiKit.Button(state.PrimaryLabel, "MiniPrimaryButton", () => _ = feedback.PrimaryAsync());
        primary.MinWidth = 96;
        primary.IsEnabled = state.PrimaryEnabled;
        actions.Children.Add(primary);
        if (state.StartOverVisible)
        {
            var startOver = UiKit.Button(state.StartOverLabel, "MiniButton", () => _ = feedback.StartOverAsync());
            startOver.Margin = new Thickness(8, 0, 0, 0);
            actions.Children.Add(startOver);
        }
        content.Children.Add(actions);

        // The mail section offers sending, copying the recipient and copying the content. Each
        // button passes a fixed key to CopyAsync or calls MailAsync.
        if (state.MailVisible)
        {
            var mail = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            mail.Children.Add(new Border { Height = 1, Background = UiKit.B("Border"), Margin = new Thickness(0, 0, 0, 12) });
            var mailActions = new WrapPanel();
            var send = UiKit.Button(UiL10n.Text("feedback.send_email"), "MiniButton", () => _ = feedback.MailAsync());
            var copyEmail = UiKit.Button(UiL10n.Text("feedback.copy_email"), "MiniTextButton", () => _ = feedback.CopyAsync("recipient"));
            var copyContent = UiKit.Button(UiL10n.Text("feedback.copy_content"), "MiniTextButton", () => _ = feedback.CopyAsync("content"));
            foreach (var button in new[] { send, copyEmail, copyContent })
            {
                button.Margin = new Thickness(0, 0, 8, 6);
                mailActions.Children.Add(button);
            }
            var recipient = UiKit.Text(feedback.Recipient, 12, "Muted");
            recipient.VerticalAlignment = VerticalAlignment.Center;
            recipient.Margin = new Thickness(0, 0, 0, 6);
            mailActions.Children.Add(recipient);
            mail.Children.Add(mailActions);
            if (state.MailStatusText.Length > 0)
            {
                // Only the "error" tone turns red here; every other mail tone shows as muted.
                mail.Children.Add(UiKit.Para(state.MailStatusText, 12, state.MailStatusTone == "error" ? "Danger" : "Muted", 1.45));
            }
            content.Children.Add(mail);
        }

        // A pending FocusRequest wins over the last focused field and is cleared, so it applies to
        // one rebuild only. Example: request "replyEmail" while FocusedField is the details field
        // → email is focused now, and the next rebuild falls back to FocusedField.
        var target = feedback.FocusRequest ?? feedback.FocusedField;
        feedback.FocusRequest = null;
        // Matches only the strings "details" and "replyEmail"; any other value focuses nothing.
        TextBox? targetBox = target switch
        {
            "details" => details,
            "replyEmail" => email,
            _ => null
        };
        if (targetBox is not null)
        {
            // Deferred to Input priority so the new box is in the visual tree before FocusInput
            // runs.
            Dispatcher.BeginInvoke(() => FocusInput(targetBox, feedback), System.Windows.Threading.DispatcherPriority.Input);
        }
    }

    /// <summary>
    /// Creates one feedback input box. A non-editable box is read-only rather than disabled, so its
    /// text can still be selected. Background and foreground change to show the state.
    /// </summary>
    private TextBox FeedbackBox(string text, bool editable, bool multiline, int maxLength)
    {
        var box = new TextBox
        {
            Style = UiKit.S("Field"),
            Text = text,
            IsReadOnly = !editable,
            FontSize = 13,
            Padding = new Thickness(7, 7, 7, 7),
            MinHeight = multiline ? 104 : 36,
            MaxLength = maxLength,
            Background = UiKit.B(editable ? "Page" : "Surface"),
            Foreground = UiKit.B(editable ? "Text" : "Muted"),
        };
        // A multiline box grows from 104 up to 240 pixels, then shows a vertical scroll bar.
        // AcceptsReturn lets Enter add a new line instead of going to a default button.
        if (multiline)
        {
            box.AcceptsReturn = true;
            box.TextWrapping = TextWrapping.Wrap;
            box.MaxHeight = 240;
            box.VerticalContentAlignment = VerticalAlignment.Top;
            box.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }
        return box;
    }

    /// <summary>
    /// Builds the chip button template once and returns the cached copy afterwards. Its Border
    /// binds Background, BorderBrush, BorderThickness and Padding to the button, so each chip's own
    /// settings show through.
    /// </summary>
    private static ControlTemplate ChipTemplate()
    {
        if (chipTemplate is not null) return chipTemplate;
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
        border.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
        border.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush") { RelativeSource = RelativeSource.TemplatedParent });
        border.SetBinding(Border.BorderThicknessProperty, new Binding("BorderThickness") { RelativeSource = RelativeSource.TemplatedParent });
        border.SetBinding(Border.PaddingProperty, new Binding("Padding") { RelativeSource = RelativeSource.TemplatedParent });
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        var template = new ControlTemplate(typeof(Button));
        template.VisualTree = border;
        // Sealing makes the template read-only so one instance can be shared by every chip.
        template.Seal();
        chipTemplate = template;
        return template;
    }

    /// <summary>
    /// Builds the quick-reply manager with a Done header that goes back, an Add toolbar, one card
    /// per reply and a footer, all inside a scroll viewer.
    /// </summary>
    private UIElement BuildQuickRepliesPage()
    {
        var page = model.QuickReplies;
        var done = UiKit.Button(UiL10n.Text("common.done"), "MiniTextButton", model.Back);
        var headerContent = UiKit.Columns([UiKit.Star, UiKit.Auto], UiKit.Text(UiL10n.Text("replies.manage"), 16), done);
        var header = new Border
        {
            MinHeight = 48,
            Padding = new Thickness(16, 0, 12, 0),
            BorderBrush = UiKit.B("Border"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = headerContent
        };
        var content = new StackPanel { Margin = new Thickness(0) };
        // The Add button calls EditAsync with null in place of a reply id. CanAdd decides whether
        // it is enabled.
        var add = UiKit.Button(UiL10n.Text("common.add"), "MiniPrimaryButton", () => page.EditAsync(null));
        add.IsEnabled = page.CanAdd;
        add.Margin = new Thickness(10, 0, 0, 0);
        var toolbar = UiKit.Columns([UiKit.Star, UiKit.Auto], UiKit.Text(QuickReplyManagerViewModel.Toolbar, 12, "Muted"), add);
        toolbar.Margin = new Thickness(0, 0, 0, 10);
        content.Children.Add(toolbar);
        for (var index = 0; index < page.Replies.Count; index++)
        {
            var reply = page.Replies[index];
            // A for loop's index is one shared variable. Without this copy, every Move lambda
            // would see the final value of index.
            var position = index;
            var titleStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            titleStack.Children.Add(UiKit.Text(reply.Label, 14));
            var replyText = UiKit.Text(reply.Text, 12, "Muted", 1.45);
            replyText.Margin = new Thickness(0, 3, 0, 0);
            replyText.TextWrapping = TextWrapping.Wrap;
            // Limits the preview to two lines of 12-point text at 1.45 line height: 12 × 1.45 × 2
            // = 34.8, rounded up to 35.
            replyText.MaxHeight = Math.Ceiling(12 * 1.45 * 2);
            titleStack.Children.Add(replyText);
            // Up is disabled for the first row and down for the last. With three replies, row 0
            // has only down, row 1 has both, and row 2 has only up.
            var up = MiniButton("↑", () => page.Move(position, -1), position > 0);
            up.ToolTip = UiL10n.Text("common.move_up");
            var down = MiniButton("↓", () => page.Move(position, 1), position < page.Replies.Count - 1);
            down.ToolTip = UiL10n.Text("common.move_down");
            // Remove is enabled only while more than one reply exists, so this page cannot delete
            // the last reply.
            var actions = UiKit.Stack(Orientation.Horizontal,
                up,
                down,
                MiniButton(UiL10n.Text("common.edit"), () => page.EditAsync(reply.Id)),
                MiniButton(UiL10n.Text("common.remove"), () => page.DeleteAsync(reply.Id), page.Replies.Count > 1, true));
            actions.VerticalAlignment = VerticalAlignment.Center;
            actions.Margin = new Thickness(12, 0, 0, 0);
            var row = UiKit.Card(UiKit.Columns(
                [UiKit.Star, UiKit.Auto],
                titleStack,
                actions), 12, "Surface", "BorderStrong", new Thickness(9, 8, 9, 8));
            row.MinHeight = 54;
            row.Margin = new Thickness(0, 0, 0, 10);
            content.Children.Add(row);
        }
        content.Children.Add(UiKit.Text(page.Footer, 12, "Muted"));
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new Border
            {
                Padding = new Thickness(12),
                Child = content
            },
            FontFamily = UiKit.F("SettingsFont")
        };
        return Page(header, scroll);
    }
    /// <summary>
    /// Builds a settings row as one clickable button. A click opens the referral child page.
    /// </summary>
    private static Button ReferralRow(ReferralViewModel referral, SettingsViewModel settings)
    {
        var value = UiKit.Text(referral.RowValue, 13, "Muted", 1.4);
        value.TextTrimming = TextTrimming.CharacterEllipsis;
        // Long values are cut with an ellipsis at 220 pixels, so the title column keeps its space.
        value.MaxWidth = 220;
        value.VerticalAlignment = VerticalAlignment.Center;
        var chevron = UiKit.Text("›", 14, "Subtle");
        chevron.Margin = new Thickness(8, 0, 0, 0);
        chevron.VerticalAlignment = VerticalAlignment.Center;
        var title = UiKit.Text(referral.RowTitle, 14, "Text", 1.4);
        title.VerticalAlignment = VerticalAlignment.Center;
        var grid = UiKit.Columns([UiKit.Star, UiKit.Auto, UiKit.Auto], title, value, chevron);
        var button = new Button
        {
            Content = grid,
            Template = RowTemplate(),
            MinHeight = 46,
            Padding = new Thickness(14, 8, 12, 8),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Cursor = Cursors.Hand,
            FocusVisualStyle = null
        };
        // The content is a grid of text blocks, so title and value are joined to give screen
        // readers one name.
        AutomationProperties.SetName(button, referral.RowTitle + " " + referral.RowValue);
        button.Click += (_, _) => settings.OpenChild(SettingsChild.Referral);
        return button;
    }

    /// <summary>
    /// Shows the binding view when ShowsBinding is true and otherwise the entry view. The early
    /// return keeps the two views from being built together.
    /// </summary>
    private void BuildReferral(StackPanel body, SettingsViewModel settings, ReferralViewModel referral)
    {
        ChildHeader(referral.PageTitle, settings);
        if (referral.ShowsBinding)
        {
            BuildReferralBinding(body, referral);
            return;
        }
        BuildReferralEntry(body, referral);
    }
}
