/*
 * Builds parts of the main window's settings interface: the membership line in the avatar menu,
 * the login-devices page, the About page and the third-party licenses page. Each builder reads the
 * current state from a SettingsViewModel or its sub-models once and creates new WPF elements from
 * it. Page builders append these elements to a StackPanel supplied by the caller. Buttons start
 * view-model tasks without awaiting them. The child-page builders also set the shared childHead
 * field through ChildHeader. LicensesText keeps the notices text after it is first read.
 */
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Prirovia.Desktop.App;
using System.Windows.Threading;
using Prirovia.Desktop.Ui.Contracts;
using Prirovia.Desktop.Ui.ViewModels;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Prirovia.Desktop.Session;
using Prirovia.Desktop.Ui;

namespace Prirovia.Desktop.App.Ui
{
    public sealed partial class MainWindow : Window, IUiHost, ITerminalPanelSurface
    {
        // The avatar-menu membership line: "…" in muted while loading; otherwise a rounded chip
        // (gold-outlined with a crown when VIP) holding the badge label, then an optional
        // detail text and an optional retry button.
        private UIElement MembershipLine(MembershipBadgeView membership, SettingsViewModel settings)
        {
            // The horizontal panel is the single element returned, so every piece of the
            // membership line sits in one row.
            var line = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            // Loading returns early, so no chip, detail or retry button is built while it is set,
            // whatever the other fields hold.
            if (membership.Loading)
            {
                line.Children.Add(UiKit.Text("…", 12, "Muted"));
                return line;
            }
            // Only Kind "vip" selects the gold styling; every other kind, including null, gets the
            // muted chip.
            var gold = membership.Kind == "vip";
            var title = UiKit.Text(membership.Label, 11, gold ? "PromoGold" : "Muted");
            var chip = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            // The icon is added before the title so it leads the chip, and Stretch.Uniform scales
            // the geometry to fit the 12 by 10 box.
            if (gold) chip.Children.Add(new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse("M2 16 0.6 4.6l6.4 4.8L12 1l5 8.4 6.4-4.8L22 16Z M2.4 17.4h19.2V20H2.4Z"), Fill = UiKit.B("PromoGold"), Stretch = System.Windows.Media.Stretch.Uniform, Width = 12, Height = 10, Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            chip.Children.Add(title);
            // The Border draws the pill around the chip; with MinHeight 20 and CornerRadius 10,
            // the ends are fully rounded at the minimum height.
            line.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), MinHeight = 20,
                Padding = new Thickness(7, 0, 7, 0),
                BorderBrush = gold ? UiKit.Hex("#5F4A22") : UiKit.B("BorderStrong"),
                Background = gold ? UiKit.Hex("#1C1710") : Brushes.Transparent,
                Child = chip, VerticalAlignment = System.Windows.VerticalAlignment.Center,
            });
            var detail = membership.Detail;
            // A null Detail adds no trailing text. CharacterEllipsis cuts a long detail with an
            // ellipsis, so the row keeps a single line.
            if (detail != null)
            {
                var tail = UiKit.Text(detail, 12, membership.Kind == "failed" ? "Muted" : "Muted");
                tail.Margin = new Thickness(6, 0, 0, 0);
                tail.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                tail.TextTrimming = TextTrimming.CharacterEllipsis;
                line.Children.Add(tail);
            }
            if (membership.Retry)
            {
                // The task from RetryCommerceAsync is discarded with "_ =", so the click returns
                // at once and this code never observes its result or exceptions.
                var retry = UiKit.Button(UiL10n.Text("common.retry"), "MiniTextButton", () => _ = settings.RetryCommerceAsync(), 24, 11, new Thickness(7, 0, 7, 0));
                retry.Margin = new Thickness(6, 0, 0, 0);
                line.Children.Add(retry);
            }
            return line;
        }

        // A child page's header, optionally with an action at the trailing edge (e.g. refresh).
        private void ChildHeader(string title, SettingsViewModel settings = null, UIElement trailing = null)
        {
            // The header is stored in the childHead field instead of being returned or added to a
            // body, and it replaces whatever header was there before.
            childHead = PageHead(title, trailing);
        }

        // The login-devices page: caption, optional verified line and error, the current device,
        // the other devices (or an in-list empty state), and a footnote.
        private void BuildLoginDevices(StackPanel body, SettingsViewModel settings)
        {
            // Group builds a section label: the title fills the star column and the count sits
            // right-aligned in the auto column.
            UIElement Group(string title, string count)
            {
                var g = UiKit.Columns(new[] { UiKit.Star, UiKit.Auto },
                    UiKit.Text(title, 12, "Subtle"), UiKit.Text(count, 12, "Subtle"));
                g.Margin = new Thickness(4, 6, 4, 8);
                return g;
            }
            var page = settings.LoginDevices;
            // The refresh icon becomes the trailing action of the page header, and each click
            // starts RefreshAsync without waiting for it.
            var refresh = UiKit.IconButton(UiKit.Icon("M20 12a8 8 0 1 1-2.3-5.7M20 4v5h-5", 20, null, 1.6),
                UiL10n.Text("common.refresh"), () => _ = page.RefreshAsync(), 32, "Raised", "Muted");
            ChildHeader(UiL10n.Text("account.devices"), settings, refresh);
            var intro = UiKit.Text(LoginDevicesViewModel.Caption, 12, "Subtle");
            intro.ToolTip = UiL10n.Text("devices.removal_effects");
            intro.Margin = new Thickness(4, 0, 4, 8);
            body.Children.Add(intro);
            // The "is { } verified" pattern matches only a non-null VerifiedLine and binds it, so
            // the card appears only when there is text to show.
            if (page.VerifiedLine is { } verified)
            {
                var header = UiKit.Card(UiKit.Text(verified, 12, "Muted"), 12, "Surface", "BorderStrong", new Thickness(12, 8, 12, 8));
                header.Margin = new Thickness(0, 0, 0, 8);
                body.Children.Add(header);
            }
            if (page.Error is { } msg)
            {
                var note = UiKit.Text(msg, 12, "Danger");
                note.Margin = new Thickness(4, 0, 4, 8);
                body.Children.Add(note);
            }
            // The current-device group passes an empty count, so its right column stays blank.
            body.Children.Add(Group(UiL10n.Text("device.current"), ""));
            // Each entry of Current is mapped through LoginRow and the rows are wrapped in one
            // List.
            body.Children.Add(List(page.Current.Select(LoginRow).ToArray()));
            body.Children.Add(Group(UiL10n.Text("device.others"), page.OthersCount));
            // With no other devices, the empty-state message goes inside a List so it keeps the
            // same framing as a list of rows.
            if (page.Others.Count == 0)
            {
                var empty = new StackPanel { Margin = new Thickness(12, 24, 12, 24), HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
                var no = UiKit.Text(UiL10n.Text("devices.no_others"), 14, "Text");
                no.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                var hint = UiKit.Text(UiL10n.Text("devices.no_others_hint"), 12, "Muted");
                hint.Margin = new Thickness(0, 4, 0, 0);
                empty.Children.Add(no);
                empty.Children.Add(hint);
                body.Children.Add(List(new UIElement[] { empty }));
            }
            else
            {
                body.Children.Add(List(page.Others.Select(LoginRow).ToArray()));
            }
            var footnote = UiKit.Text(LoginDevicesViewModel.Footnote, 12, "Subtle");
            footnote.ToolTip = UiL10n.Text("devices.removal_footnote");
            footnote.Margin = new Thickness(4, 0, 4, 0);
            body.Children.Add(footnote);
        }

        // The About page (product + version + copy, update check, privacy/terms/account-deletion
        // and licenses links, ICP filing, feedback, diagnostics switches, diagnostics export, footnote).
        private void BuildAbout(StackPanel body, SettingsViewModel settings)
        {
            // AboutLines is a two-part tuple, deconstructed into the version line and the build
            // line.
            var (version, build) = settings.AboutLines;
            var info = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            info.Children.Add(UiKit.Text(UiL10n.Text("product.name"), 14, "Text", 1.4));
            info.Children.Add(UiKit.Text(version, 12, "Muted", 1.4));
            info.Children.Add(UiKit.Text(build, 12, "Muted", 1.4));
            var about = UiKit.Columns(new[] { UiKit.Star, UiKit.Auto }, info, UiKit.Button(UiL10n.Text("about.copy_version"), "MiniButton", settings.CopyVersion));
            about.Margin = new Thickness(14, 8, 12, 8);
            var u = settings.Update;
            // Tone picks the label colour: "ready" gives Accent, "warning" gives Warning, "danger"
            // gives Danger, and any other value, for example "idle" or null, gives Muted.
            var updLabel = UiKit.Text(u.StateLabel, 13, u.Tone == "ready" ? "Accent" : u.Tone == "warning" ? "Warning" : u.Tone == "danger" ? "Danger" : "Muted");
            // The caption depends on Checking, while enablement comes separately from
            // CheckEnabled, so the button can read "check" and still be disabled.
            var updCheck = UiKit.Button(u.Checking ? UiL10n.Text("about.checking") : UiL10n.Text("about.check_updates"), "MiniButton", () => _ = settings.CheckUpdateAsync());
            updCheck.IsEnabled = u.CheckEnabled;
            var updHead = new List<UIElement> { updLabel, updCheck };
            // The install action is added only when ActionLabel is non-null, so the controls are
            // ordered label, check, then install.
            if (u.ActionLabel is { } action)
            {
                var act = UiKit.Button(action, "MiniButton", () => _ = settings.InstallUpdateAsync());
                act.IsEnabled = u.ActionEnabled;
                updHead.Add(act);
            }
            var exportBtn = UiKit.Button(UiL10n.Text("common.export"), "MiniButton", () => _ = settings.ExportDiagnosticsAsync());
            // ExportBusy is read once, when the page is built; this code does not change the
            // button's enabled state afterward.
            exportBtn.IsEnabled = !settings.ExportBusy;
            var exportRow = Row(UiL10n.Text("diagnostics.export_package"), UiL10n.Text("diagnostics.export_hint"), exportBtn);
            var icp = UiKit.Columns(new[] { UiKit.Star, UiKit.Auto }, UiKit.Text(UiL10n.Text("legal.icp"), 14, "Text", 1.4), UiKit.Text(SettingsViewModel.IcpText, 13, "Muted"));
            icp.Margin = new Thickness(14, 8, 12, 8);
            icp.MinHeight = 34;
            // The order of the arguments to List is the top-to-bottom order of the rows. Each
            // Switch gets a DiagnosticSwitch value, its current state from the view model and a
            // string key.
            body.Children.Add(List(about,
                Row(UiL10n.Text("about.updates"), u.Copy, updHead.ToArray()),
                NavRow(UiL10n.Text("legal.privacy"), null, () => settings.OpenLink("privacy")),
                NavRow(UiL10n.Text("legal.terms"), null, () => settings.OpenLink("terms")),
                NavRow(UiL10n.Text("account.delete"), null, () => _ = settings.RunAccountDeletionAsync()),
                NavRow(UiL10n.Text("legal.licenses"), null, () => settings.OpenChild(SettingsChild.Licenses)),
                icp,
                NavRow(UiL10n.Text("feedback.title"), null, () => settings.OpenChild(SettingsChild.Feedback)),
                Switch(UiL10n.Text("diagnostics.record"), DiagnosticSwitch.ConnectionDiagnostics, settings.ConnectionDiagnostics, "connection-diagnostics"),
                Switch(UiL10n.Text("diagnostics.show_stats"), DiagnosticSwitch.ConnectionStatsOverlay, settings.StatsOverlay, "stats-overlay"),
                exportRow));
            // The footnote is added outside the List, so it sits centered below the grouped rows,
            // not as one of them.
            var foot = UiKit.Text(SettingsViewModel.FootNote, 11, "Subtle");
            foot.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            foot.Margin = new Thickness(6, 20, 6, 0);
            body.Children.Add(foot);
        }

        /// <summary>
        /// LicensesText caches the notices text across builds, and because it has a public setter,
        /// outside code can preset or clear it.
        /// </summary>
        public string LicensesText { get; set; }

        // Bundled third-party licenses.
        private void BuildLicenses(StackPanel body)
        {
            ChildHeader(UiL10n.Text("legal.licenses"), null);
            // The "??=" calls ThirdPartyNotices.Read only while LicensesText is null. If Read
            // returns null, the read is tried again on the next build, and the localized
            // "unavailable" text is shown meanwhile.
            LicensesText ??= ThirdPartyNotices.Read();
            // A wrapped monospace TextBlock keeps the column layout of the notices while fitting
            // the page width.
            var text = new System.Windows.Controls.TextBlock
            {
                Text = LicensesText ?? UiL10n.Text("legal.licenses_unavailable"),
                FontSize = 11, Foreground = UiKit.B("Muted"), FontFamily = UiKit.F("MonoFont"),
                Margin = new Thickness(4, 8, 4, 8), TextWrapping = TextWrapping.Wrap,
            };
            body.Children.Add(text);
        }
    }
}
