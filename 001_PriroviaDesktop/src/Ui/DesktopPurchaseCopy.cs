/*
 * Turns purchase facts (products, any membership campaign and the current purchase attempt) into
 * localized text and view records for the plans purchase screen. Build is the entry point. It
 * picks the products, works out an annual saving, checks each product against the campaign at
 * nowMs and maps each product to an option, then adds the attempt panel that Panel builds. Panel
 * chooses its texts by attempt phase and payment channel, and Error maps server error codes to
 * messages. Amounts stay in minor units until AccountPlans.FormatYuan formats them.
 */
using System.Globalization;
using System.Linq;
using System;
using System.Collections.Generic;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Ui.Contracts;

namespace Prirovia.Desktop.Ui;

/// <summary>
/// SavingLine is set only when Saving found a matching annual product, no campaign applies and at
/// least one option exists.
/// </summary>
public sealed record PlansPurchase(
	IReadOnlyList<PlansPurchaseOption> Options,
	string DefaultProductId,
	PlansPurchasePanel Panel,
	string? SavingLine = null);

public static class DesktopPurchaseCopy
{
	public static string Yen(long minor) => "¥" + AccountPlans.FormatYuan(minor);

	/// <summary>
	/// Only this exact channel counts as Alipay page pay, so null or any other channel takes the
	/// WeChat texts throughout.
	/// </summary>
	private static bool Alipay(string? channel) => channel == "alipay-page-pay";

	public static string ChannelName(string channel) =>
		UiL10n.Text(Alipay(channel) ? "purchase.channel.alipay" : "purchase.channel.wechat");

	/// <summary>
	/// With one channel or none the first channel decides the label, and an empty list gives null,
	/// which gets the plain pay label.
	/// </summary>
	public static string PayLabel(IReadOnlyList<string> channels, long amountMinor)
	{
		var price = AccountPlans.FormatYuan(amountMinor);
		if (channels.Count > 1)
		{
			return UiL10n.Format("purchase.pay_choose", price);
		}

		return Alipay(channels.FirstOrDefault())
			? UiL10n.Format("purchase.pay_alipay", price)
			: UiL10n.Format("purchase.pay", price);
	}

	public static string BillingName(DesktopPurchaseProduct product) => product.Billing switch
	{
		"annual" => UiL10n.Text("plan.billing.annual"),
		"monthly-auto" => UiL10n.Text("purchase.billing.monthly"),
		_ => product.DisplayName,
	};

	/// <summary>
	/// Seconds are rounded up and negatives clamped to zero, so 90.2 s shows "1:31". Minutes are
	/// not padded or capped, so 125 minutes shows "125:00".
	/// </summary>
	public static string Countdown(TimeSpan left, bool pagePay = false)
	{
		var total = Math.Max(0, (long)Math.Ceiling(left.TotalSeconds));
		var key = pagePay ? "purchase.countdown_page" : "purchase.countdown";
		return UiL10n.Format(key, $"{total / 60}:{(total % 60).ToString("00", CultureInfo.InvariantCulture)}");
	}

	public static string CountdownLine(TimeSpan left, bool pagePay = false) =>
		Countdown(left, pagePay) + " · " + UiL10n.Text("purchase.auto_open");

	/// <summary>
	/// An unknown billing gives 0, which makes Period fall back to BillingName.
	/// </summary>
	public static int Months(DesktopPurchaseProduct product) => product.Billing switch
	{
		"annual" => 12,
		"monthly-auto" => 1,
		_ => 0,
	};

	public static string Period(DesktopPurchaseProduct product)
	{
		return Months(product) switch
		{
			1 => UiL10n.Text("plan.period.month"),
			12 => UiL10n.Text("plan.period.year"),
			_ => BillingName(product),
		};
	}

	/// <summary>
	/// Checks run in order: explicit auth codes, then account deletion, then any code that
	/// DesktopAccountService.SessionEndReason recognises. Those all return before the switch.
	/// </summary>
	public static string Error(string? code, bool ordered, string? channel = null)
	{
		if (code == "commerce-auth-required" || code == "invalid-commerce-token" || code == "desktop-account-authentication-required")
		{
			return UiL10n.Text("purchase.failed_auth");
		}

		if (code == "account-deleted")
		{
			return UiL10n.Text("account.deleted_signed_out");
		}

		if (code is not null && (DesktopAccountService.SessionEndReason(code) is not null || code == "account-session-authing-retired"))
		{
			return UiL10n.Text("purchase.failed_auth");
		}

		switch (code)
		{
			case "commerce-rate-limited":
				return UiL10n.Text("purchase.failed_rate");
			case "invalid-payment-product-id":
			case "product-unavailable":
				return UiL10n.Text("purchase.failed_product");
			case "payment-channel-unavailable":
			case "purchase-not-open":
				return UiL10n.Text(Alipay(channel) ? "purchase.failed_unavailable_alipay" : "purchase.failed_unavailable");
			case "purchase-in-progress":
				return UiL10n.Text("purchase.failed_in_progress");
			case "payment-response-too-large":
			case "invalid-payment-response":
				return UiL10n.Text("purchase.failed_invalid");
			default:
				// Any "invalid-desktop-payment-" code means a bad response. Otherwise ordered
				// (Panel passes true once a code URL or expiry exists) picks a confirm failure
				// over a prepare failure.
				return code is not null && code.StartsWith("invalid-desktop-payment-", StringComparison.Ordinal)
					? UiL10n.Text("purchase.failed_invalid")
					: ordered
						? UiL10n.Text("purchase.failed_confirm")
						: UiL10n.Text(Alipay(channel) ? "purchase.failed_prepare_page" : "purchase.failed_prepare");
		}
	}

	/// <summary>
	/// Returns null when there are no purchase facts, or when there are no options and the attempt
	/// is idle.
	/// </summary>
	public static PlansPurchase? Build(PlanFacts facts, string? validUntil = null, double? nowMs = null)
	{
		var purchase = facts.Purchase;
		if (purchase is null)
		{
			return null;
		}

		// A closed purchase yields no options, but a running attempt can still produce a panel.
		var products = facts.PurchaseOpen ? purchase.Products : Array.Empty<DesktopPurchaseProduct>();
		var saving = Saving(products);
		var campaigned = products.Select(product => (product, campaign: CampaignOf(facts.Campaign, nowMs, product)))
			.ToList();
		// A campaign on any product removes the saving, so no option gets a saving note and there
		// is no saving line.
		if (campaigned.Any(entry => entry.campaign is not null))
		{
			saving = null;
		}

		var options = campaigned.Select(entry =>
		{
			var (product, campaign) = entry;
			if (campaign is not null)
			{
				return CampaignOption(product, campaign);
			}
			// An offer exists only for the two known billings and amounts that fit in an int,
			// which guards the cast below.
			var offer = product.Billing is "annual" or "monthly-auto" && product.AmountMinor <= int.MaxValue
				? new AccountPlanOffer(product.Billing, (int)product.AmountMinor, null, product.Billing == "annual")
				: null;
			var unit = product.Billing switch
			{
				"annual" => "/" + UiL10n.Text("plan.unit.year"),
				"monthly-auto" => "/" + UiL10n.Text("plan.unit.month"),
				_ => "",
			};
			var months = Months(product);
			var period = Period(product);
			// For an annual offer the strike price is the annual amount passed through
			// AccountPlans.JsRoundDiv12 and shown with a per-month unit. Every other case shows
			// the full amount.
			var original = months == 12 && offer is not null
				? AccountPlans.JsRoundDiv12(offer.PriceMinor)
				: product.AmountMinor;
			var recommended = product.Billing == "annual";
			// The saving note goes only to the product instance that Saving matched, compared by
			// reference.
			var saved = saving is { } savingValue && ReferenceEquals(savingValue.Product, product) ? savingValue.Percent : (int?)null;
			var note = saved is not null
				? UiL10n.Format(recommended ? "plan.recommended_saving" : "plan.saving", saved.Value)
				: recommended ? UiL10n.Text("plan.recommended") : null;
			return new PlansPurchaseOption(product.ProviderProductId, BillingName(product), recommended,
				AccountPlans.FormatYuan(product.AmountMinor), unit, product.AmountMinor,
				offer is null ? null : UiL10n.Format("purchase.note", Yen(product.AmountMinor), period),
				PayLabel(product.PayChannels, product.AmountMinor), period, UiL10n.Text("plan.cycle.once"),
				Yen(original), offer is null ? "" : "/" + UiL10n.Text("plan.unit.month"),
				months == 12 ? UiL10n.Format("plan.price_once", Yen(product.AmountMinor)) : null, months,
				note, [.. product.PayChannels.Select(channel => new PlansPayChoice(channel, ChannelName(channel)))]);
		}).ToList();

		var panel = Panel(purchase, validUntil);
		if (options.Count == 0 && panel is null)
		{
			return null;
		}

		// The default is the first recommended option (annual or campaign), else the first option.
		return new PlansPurchase(options, options.FirstOrDefault(option => option.Recommended)?.ProductId
				?? options.FirstOrDefault()?.ProductId, panel,
			saving is { } savingValue2 && options.Count > 0
				? UiL10n.Format("plan.annual_saving_basis", Yen(savingValue2.Annual), Yen(savingValue2.MonthlyTotal), Yen(savingValue2.Saved))
				: null);
	}

	/// <summary>
	/// Without nowMs no campaign applies. The campaign must also pass
	/// MembershipCampaigns.AppliesToAll for this product's channels, billing and amount.
	/// </summary>
	public static MembershipCampaign? CampaignOf(MembershipCampaign? campaign, double? nowMs, DesktopPurchaseProduct product) =>
		nowMs is { } now
		&& MembershipCampaigns.AppliesToAll(campaign, now, product.PayChannels, product.Billing, product.AmountMinor)
			? campaign
			: null;

	/// <summary>
	/// Campaign options are always recommended and always use the per-year unit, whatever the
	/// billing. The label, headline and coupon come from MembershipCampaigns.Option.
	/// </summary>
	private static PlansPurchaseOption CampaignOption(DesktopPurchaseProduct product, MembershipCampaign campaign)
	{
		var (labelName, headline, coupon) = MembershipCampaigns.Option(campaign);
		var price = AccountPlans.FormatYuan(product.AmountMinor);
		var rule = MembershipCampaigns.OneTimeRule(campaign);
		var period = Period(product);
		var cycle = UiL10n.Text("plan.cycle.once");

		return new PlansPurchaseOption(
			product.ProviderProductId, BillingName(product),
			true, price, "/" + UiL10n.Text("plan.unit.year"), product.AmountMinor,
			rule, PayLabel(product.PayChannels, product.AmountMinor), period, cycle,
			labelName, headline, coupon, Months(product),
			UiL10n.Text("plan.recommended"),
			[.. product.PayChannels.Select(channel => new PlansPayChoice(channel, ChannelName(channel)))]);
	}

	public static (DesktopPurchaseProduct Product, int Percent, long Annual, long MonthlyTotal, long Saved)? Saving(
		IReadOnlyList<DesktopPurchaseProduct> products)
	{
		// UiPresentation.AnnualSaving works on display names and CNY display prices, so its result
		// is mapped back to products by amount below.
		IReadOnlyList<CommerceProduct> products0 = [.. products.Select(p => new CommerceProduct(p.DisplayName, DesktopCommerce.DisplayPrice("CNY", p.AmountMinor)))];
		(int, string, string, long, long, long) saving;
		if (UiPresentation.AnnualSaving(products0) is { } saving0) saving = saving0; else return null;
		// Item4 is the annual amount. Zero or several annual products at that amount give no
		// saving, so it cannot be pinned to the wrong product.
		var matches = products.Where(p => p.Billing == "annual" && p.AmountMinor == saving.Item4).ToList();
		return matches.Count != 1 ? null : (matches[0], saving.Item1, saving.Item4, saving.Item5, saving.Item6);
	}

	/// <summary>
	/// Returns null for a missing or unparsable timestamp, because JsDate.Parse gives NaN on
	/// failure.
	/// </summary>
	public static string? ValidUntil(string? iso)
	{
		if (iso is null)
		{
			return null;
		}

		var time = JsDate.Parse(iso);
		if (double.IsNaN(time))
		{
			return null;
		}

		// Adding eight hours gives the calendar date in UTC+8, so a time at 20:00 UTC shows the
		// next day's date.
		var date = DateTime.UnixEpoch.AddMilliseconds(time + TimeSpan.FromHours(8).TotalMilliseconds)
			.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
		return UiL10n.Format("plan.status.valid_until", date);
	}

	/// <summary>
	/// An idle attempt has no panel.
	/// </summary>
	public static PlansPurchasePanel? Panel(DesktopPurchaseFacts purchase, string? validUntil = null)
	{
		var state = purchase.Attempt;
		if (state.Phase == DesktopPurchasePhase.Idle)
		{
			return null;
		}

		// If the attempt's product is not listed, the plan name falls back to the "pro" name and
		// the price to the attempt's own amount, or empty.
		var product = purchase.Products.FirstOrDefault(p => p.ProviderProductId == state.ProductId);
		var plan = product is null ? AccountPlans.Names["pro"] : UiL10n.Format("purchase.plan", Period(product));
		var price = state.AmountMinor is { } amount ? Yen(amount) : product is null ? "" : Yen(product.AmountMinor);
		var expires = state.ExpiresAt is null ? double.NaN : JsDate.Parse(state.ExpiresAt);
		// A missing or unparsable expiry leaves the panel without a date.
		var date = double.IsNaN(expires) ? (DateTimeOffset?)null : DateTimeOffset.FromUnixTimeMilliseconds((long)expires);
		var alipay = Alipay(state.Channel);
		var title = state.Phase == DesktopPurchasePhase.Completed
			? UiL10n.Text("purchase.success_title")
			: UiL10n.Text(alipay ? "purchase.panel_title_alipay" : "purchase.panel_title");
		var qrName = UiL10n.Format(alipay ? "purchase.qr_name_alipay" : "purchase.qr_name", price, plan);
		var scan = UiL10n.Text(alipay ? "purchase.scan_alipay" : "purchase.scan");
		var cancel = UiL10n.Text("purchase.cancel");
		var footnote = UiL10n.Text("purchase.once_footnote");
		// Alipay pays on a web page, so its panel never gets a QR code URL.
		var codeUrl = alipay ? null : state.CodeUrl;

		// While checking, the checking text replaces any notice. The browser notice shows only for
		// Alipay, and network or browser notices are flagged only when not checking.
		return state.Phase switch
		{
			DesktopPurchasePhase.Creating => new PlansPurchasePanel(
				state.Phase, title, plan, price, null, null,
				alipay ? UiL10n.Text("purchase.creating_page") : scan, null, false, null, qrName, null,
				cancel, false, footnote, alipay, null),
			DesktopPurchasePhase.Showing => new PlansPurchasePanel(
				state.Phase, title, plan, price, codeUrl, date, scan,
				state.Checking
					? UiL10n.Text("purchase.checking")
					: state.Notice switch
					{
						"network" => UiL10n.Text("purchase.network"),
						"pending" => UiL10n.Text("purchase.pending"),
						"browser" when alipay => UiL10n.Text("purchase.browser_failed"),
						_ => null,
					},
				state.Notice is "network" or "browser" && !state.Checking, null,
				qrName, UiL10n.Text("purchase.paid"), cancel, state.Checking, footnote, alipay,
				alipay ? UiL10n.Text("purchase.reopen_page") : null),
			DesktopPurchasePhase.Completed => new PlansPurchasePanel(
				state.Phase,
				title, plan, price, null, null,
				ValidUntil(validUntil) ?? "", null, false, null, qrName,
				UiL10n.Text("purchase.done"), null, false, null, alipay, null),
			DesktopPurchasePhase.Expired => new PlansPurchasePanel(
				state.Phase, title, plan, price,
				alipay ? null : codeUrl, null, UiL10n.Text(alipay ? "purchase.expired_page" : "purchase.expired_hint"), null, false,
				alipay ? null : UiL10n.Text("purchase.expired"), qrName,
				UiL10n.Text("purchase.regenerate"), cancel, false, footnote, alipay, null),
			_ => new PlansPurchasePanel(
				state.Phase, title, plan, price, null, null,
				Error(state.ErrorCode, state.CodeUrl is not null || state.ExpiresAt is not null, state.Channel),
				null, true, null, qrName,
				state is { ErrorCode: "purchase-in-progress" } && state.HeldChannel is { } heldChannel
					? (Alipay(heldChannel) ? UiL10n.Text("purchase.back_to_alipay_page") : UiL10n.Format("purchase.back_to_qr", ChannelName(heldChannel)))
					: UiL10n.Text("purchase.retry"),
				cancel, false, footnote, alipay, null),
		};
	}
}
