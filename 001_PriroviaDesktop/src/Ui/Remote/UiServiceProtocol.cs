/*
 * Converts the desktop app's view and result types to System.Text.Json nodes and back, for
 * messages between the UI child and the service. Most types have a pair of same-named static
 * methods: one builds a JsonObject or JsonArray from a typed value, and the overload taking a
 * JsonNode reads it back, filling defaults, null or a fixed fallback when a field is missing or
 * malformed. Settings reads an ISettingsStore into one object, and ApplySettingsWrite validates
 * one write message by its "op" and stores it, throwing SurfaceBrokerProtocol.Invalid() on bad
 * input. The QR helpers turn a login exception into a failure string and rebuild an exception from
 * it. Every member is static, and none shares state with another.
 */
using System.Collections.Generic;
using System.IO;
using System;
using Prirovia.Desktop.Account;
using Prirovia.Desktop.Processes;
using Prirovia.Desktop.Protocol;
using Prirovia.Desktop.Ui.Contracts;
using Prirovia.Desktop.Ui.QrLogin;
using System.Text.Json.Nodes;
using System.Linq;
using System.Text.Json;
using System.Net.Http;

namespace Prirovia.Desktop.Ui.Remote
{
    /// <summary>Shared codec for messages between the UI child and the service.</summary>
    public static class UiServiceProtocol
    {
        /// <summary>
        /// Message kind names. Both ends match on the exact text, so changing a value here gives
        /// the other side a message kind it does not handle.
        /// </summary>
        public const string State = "ui.state", Toast = "ui.toast", Show = "ui.show";
        public const string SettingsWrite = "ui.settings";
        public const string Quit = "ui.quit";
        public const string DismissConnectedNotice = "ui.connected-notice-dismiss";
        public const string ConnectedNoticeShown = "ui.connected-notice-shown";
        public const string MainWindowClosed = "ui.main-window-closed";

        /// <summary>
        /// Enums are written by name through ToString so the decoder's Enum.Parse can read them
        /// back. A null Products list is sent as JSON null, not as an empty array, so the receiver
        /// can tell "no product data" from "no products". PromoCopy is serialized by its own
        /// ToJson, and a null PromoCopy becomes null.
        /// </summary>
        public static JsonObject Account(AccountSnapshot value) => new()
        {
            ["status"] = value.Status.ToString(),
            ["accountId"] = value.AccountId,
            ["title"] = value.Title,
            ["commercePhase"] = value.CommercePhase,
            ["membership"] = value.Membership.ToString(),
            ["products"] = value.Products is null ? null
                : new JsonArray(value.Products.Select(p => (JsonNode)new JsonObject
                  {
                      // Only the display name and display price of each product are sent; the
                      // decoder rebuilds each CommerceProduct from these two strings alone.
                      ["name"] = p.DisplayName,
                      ["price"] = p.DisplayPrice
                  }).ToArray()),
            ["planTier"] = value.PlanTier,
            ["membershipDetail"] = value.MembershipDetail,
            ["deletionPending"] = value.AccountDeletionPending,
            ["configured"] = value.Configured,
            ["membershipLabel"] = value.MembershipLabel,
            ["commerceLoading"] = value.CommerceLoading,
            ["deletionSupported"] = value.AccountDeletionSupported,
            ["purchaseOpen"] = value.PurchaseOpen,
            ["highFpsTrial"] = value.HighFpsTrial,
            ["taskNotifications"] = value.TaskNotifications,
            ["promoCopy"] = value.PromoCopy?.ToJson(),
            ["purchaseHere"] = value.PurchaseHere
        };

        /// <summary>
        /// A missing status or membership falls back to "Unsettled" or "Standard". A name that is
        /// present but not in the enum makes Enum.Parse throw ArgumentException, so the whole
        /// decode fails instead of taking the default. Product entries that are not objects are
        /// skipped, and an absent or non-array "products" stays null.
        /// </summary>
        public static AccountSnapshot Account(JsonNode? node)
        {
            // Anything that is not a JSON object, including null, decodes as
            // AccountSnapshot.Unsettled.
            if (node is not JsonObject o) return AccountSnapshot.Unsettled;
            var s = new AccountSnapshot(
                Enum.Parse<AccountStatus>(JsJson.Str(o["status"]) ?? "Unsettled"),
                JsJson.Str(o["accountId"]),
                JsJson.Str(o["title"]),
                JsJson.Str(o["commercePhase"]),
                Enum.Parse<MembershipKind>(JsJson.Str(o["membership"]) ?? "Standard"),
                o["products"] is JsonArray arr
                    ? arr.OfType<JsonObject>().Select(p => new CommerceProduct(
                          JsJson.Str(p["name"]) ?? "", JsJson.Str(p["price"]) ?? "")).ToList()
                    : null,
                JsJson.Str(o["planTier"]),
                JsJson.Str(o["membershipDetail"]),
                JsJson.Bool(o["deletionPending"]) ?? false)
            {
                // "!= false" reads a missing or non-boolean value as true, while "?? false" reads
                // it as false. For example, an empty object gives Configured and
                // AccountDeletionSupported true but CommerceLoading, PurchaseOpen and HighFpsTrial
                // false. TaskNotifications stays nullable, so the receiver still sees "not set".
                Configured = JsJson.Bool(o["configured"]) != false,
                MembershipLabel = JsJson.Str(o["membershipLabel"]),
                CommerceLoading = JsJson.Bool(o["commerceLoading"]) ?? false,
                AccountDeletionSupported = JsJson.Bool(o["deletionSupported"]) != false,
                PromoCopy = MembershipPromoCopy.Validate(o["promoCopy"]),
                PurchaseOpen = JsJson.Bool(o["purchaseOpen"]) ?? false,
                HighFpsTrial = JsJson.Bool(o["highFpsTrial"]) ?? false,
                TaskNotifications = JsJson.Bool(o["taskNotifications"]),
                PurchaseHere = JsJson.Bool(o["purchaseHere"]) ?? false
            };
            return s;
        }

        // -- device aliases -------------------------------------------------

        public static JsonArray? Aliases(IReadOnlyList<DeviceAliasEntry>? value)
            => value is null ? null : new JsonArray(value.Select(entry => (JsonNode)new JsonObject
            {
                // A null alias list is sent as JSON null rather than an empty array, and the
                // decoder keeps that distinction.
                ["deviceId"] = entry.DeviceId,
                ["controllerDeviceId"] = entry.ControllerDeviceId,
                ["alias"] = entry.Alias,
                ["hostName"] = entry.HostName
            }).ToArray());

        /// <summary>
        /// A non-array decodes as null, and array items that are not objects are skipped. A missing
        /// deviceId or hostName becomes an empty string, while controllerDeviceId and alias stay
        /// null when absent.
        /// </summary>
        public static IReadOnlyList<DeviceAliasEntry>? Aliases(JsonNode? node)
            => node is JsonArray arr
                ? arr.OfType<JsonObject>().Select(entry => new DeviceAliasEntry(
                      JsJson.Str(entry["deviceId"]) ?? "",
                      JsJson.Str(entry["controllerDeviceId"]),
                      JsJson.Str(entry["alias"]),
                      JsJson.Str(entry["hostName"]) ?? "")).ToList()
                : null;

        // -- native login / security surfaces -------------------------------

        public static JsonObject Call(LoginDeviceCallResult value) => new()
        {
            ["ok"] = value.Ok, ["code"] = value.Code,
            ["attemptsLeft"] = value.AttemptsLeft, ["retryAfterSeconds"] = value.RetryAfterSeconds,
            ["maskedPhone"] = value.MaskedPhone, ["resendAfterSeconds"] = value.ResendAfterSeconds,
            ["verifiedUntil"] = value.VerifiedUntil, ["deviceRemoved"] = value.DeviceRemoved,
            ["signedIn"] = value.SignedIn
        };

        /// <summary>
        /// The decoder is the inverse of the encoder above, with defaults chosen so a broken reply
        /// reads as a failure but not as a sign-out.
        /// </summary>
        public static LoginDeviceCallResult Call(JsonNode? node)
        {
            // For a non-object reply the result is failure code "login-device-operation-failed",
            // every counter, the phone and verifiedUntil null, deviceRemoved false and signedIn
            // true.
            if (node is not JsonObject o)
                return new LoginDeviceCallResult(false, "login-device-operation-failed",
                    null, null, null, null, null, false, true);
            // ok and deviceRemoved need a literal true, and signedIn is true unless it is
            // literally false. For example, {"ok":"yes"} gives ok false and signedIn true.
            // Counters pass through ReadOptionalInt, so 2.5 or a string becomes null.
            return new LoginDeviceCallResult(
                JsJson.Bool(o["ok"]) == true,
                JsJson.Str(o["code"]),
                ReadOptionalInt(o["attemptsLeft"]), ReadOptionalInt(o["retryAfterSeconds"]),
                JsJson.Str(o["maskedPhone"]), ReadOptionalInt(o["resendAfterSeconds"]), JsJson.Str(o["verifiedUntil"]),
                JsJson.Bool(o["deviceRemoved"]) == true,
                JsJson.Bool(o["signedIn"]) != false);
        }

        /// <summary>
        /// The value is deep-cloned because a JsonNode can have only one parent. Adding the
        /// caller's node directly would throw if it already sits in another tree, and otherwise it
        /// would be tied to this message.
        /// </summary>
        public static JsonObject Security(AccountSecurityResult value) => new()
        {
            ["ok"] = value.Ok,
            ["value"] = value.Value?.DeepClone(),
            ["code"] = value.Code,
            ["attemptsLeft"] = value.AttemptsLeft,
            ["retryAfterSeconds"] = value.RetryAfterSeconds,
            ["deviceRemoved"] = value.DeviceRemoved,
            ["signedIn"] = value.SignedIn
        };

        /// <summary>
        /// The decoder keeps the payload only for successful results and copies it, so the returned
        /// object never shares nodes with the incoming message.
        /// </summary>
        public static AccountSecurityResult Security(JsonNode? node)
        {
            // A non-object reply decodes as AccountSecurityResult.Failure with the same failure
            // code the login-device decoder uses.
            if (node is not JsonObject o)
                return AccountSecurityResult.Failure("login-device-operation-failed");
            // ok needs a literal JSON true; any other value, including a missing field, counts as
            // failure and drops "value" below.
            var ok = JsJson.Bool(o["ok"]) == true;
            return new AccountSecurityResult(
                ok,
                ok ? (o["value"] as JsonObject)?.DeepClone() as JsonObject : null,
                JsJson.Str(o["code"]),
                ReadSafeNullableInt(o["attemptsLeft"]), ReadSafeNullableInt(o["retryAfterSeconds"]),
                JsJson.Bool(o["deviceRemoved"]) == true,
                JsJson.Bool(o["signedIn"]) != false);
        }

        // -- device overview -------------------------------------------------

        public static JsonObject? LocalHost(LocalHostView? value)
            => value is null ? null : new JsonObject
            {
                ["phase"] = value.Phase,
                ["code"] = value.Code,
                ["deviceName"] = value.DeviceName,
                ["platform"] = value.Platform,
                ["retryable"] = value.Retryable,
                ["hostDeviceId"] = value.HostDeviceId,
                ["clockSkewed"] = value.ClockSkewed
            };

        /// <summary>
        /// A non-object decodes as null. Otherwise phase falls back to an empty string, retryable
        /// and clockSkewed to false, and the other strings stay null.
        /// </summary>
        public static LocalHostView? LocalHost(JsonNode? node)
            => node is not JsonObject o ? null : new LocalHostView(
               JsJson.Str(o["phase"]) ?? "",
               JsJson.Str(o["code"]),
               JsJson.Str(o["deviceName"]),
               JsJson.Str(o["platform"]),
               JsJson.Bool(o["retryable"]) ?? false,
               JsJson.Str(o["hostDeviceId"]),
               JsJson.Bool(o["clockSkewed"]) ?? false);

        /// <summary>
        /// A null tuple encodes as null; otherwise the code and the possibly null limit are written
        /// as they are.
        /// </summary>
        public static JsonObject? RefreshLimit(
            (string Code, int? Limit)? value) => value is { } refreshLimit
                ? new JsonObject
                {
                    ["code"] = refreshLimit.Code,
                    ["limit"] = refreshLimit.Limit
                }
                : null;

        /// <summary>
        /// The decoder returns null unless there is an object with a non-empty "code" string.
        /// </summary>
        public static (string Code, int? Limit)? RefreshLimit(JsonNode? node)
        {
            if (node is not JsonObject value) return null;
            var code = JsJson.Str(value["code"]);
            if (code is not { Length: > 0 }) return null;
            // A limit that is not a number passing JsJson.IsSafeInteger becomes null while the
            // code is kept. For example, {"code":"c","limit":2.5} gives ("c", null), and
            // {"code":""} gives null.
            int? limit = JsJson.Num(value["limit"]) is double raw
                && JsJson.IsSafeInteger(raw)
                ? (int)raw
                : null;
            return (code, limit);
        }

        /// <summary>Recovery state for an interrupted elevated restart. Only
        /// the known action vocabulary is accepted.</summary>
        public static JsonObject? RemoteAfterRestart(RemoteAfterRestartView? value)
            => value is null ? null : new JsonObject
            {
                ["phase"] = value.Phase,
                ["action"] = value.Action
            };

        /// <summary>
        /// The view exists only when "phase" is a string. "action" survives only as "authorize",
        /// "repair" or "retry", so a phase with action "restart" still yields a view, with a null
        /// action.
        /// </summary>
        public static RemoteAfterRestartView? RemoteAfterRestart(JsonNode? node)
            => node is JsonObject value
               && JsJson.Str(value["phase"]) is { } phase
               ? new RemoteAfterRestartView(
                   phase,
                   JsJson.Str(value["action"]) is "authorize" or "repair" or "retry"
                       ? JsJson.Str(value["action"])
                       : null)
               : null;

        /// <summary>
        /// The presence sent is the device's EffectivePresence, and the LAN freshness flag travels
        /// under the short key "lan".
        /// </summary>
        public static JsonArray Devices(IEnumerable<AccountDevice> devices)
            => new(devices.Select(d => (JsonNode)new JsonObject
            {
                ["deviceId"] = d.DeviceId,
                ["displayName"] = d.DisplayName,
                ["platform"] = d.Platform,
                ["presence"] = d.EffectivePresence,
                ["isHost"] = d.IsHost,
                ["revoked"] = d.Revoked,
                ["activeSession"] = d.ActiveSession,
                ["authorization"] = d.AuthorizationState,
                ["lan"] = d.LanAnnouncementFresh
            }).ToArray());

        /// <summary>
        /// Devices decode with these defaults: deviceId, displayName and platform become empty
        /// strings, presence becomes "unknown", and isHost is true unless it is literally false.
        /// revoked, activeSession and lan need a literal true.
        /// </summary>
        public static List<AccountDevice> Devices(JsonNode? node)
        {
            var list = node is not JsonArray array ? null
                : array.OfType<JsonObject>().Select(o => new AccountDevice(
                    JsJson.Str(o["deviceId"]) ?? "",
                    JsJson.Str(o["displayName"]) ?? "",
                    JsJson.Str(o["platform"]) ?? "",
                    JsJson.Str(o["presence"]) ?? "unknown",
                    JsJson.Bool(o["isHost"]) != false,
                    JsJson.Bool(o["revoked"]) == true,
                    JsJson.Bool(o["activeSession"]) == true,
                    JsJson.Str(o["authorization"]),
                    JsJson.Bool(o["lan"]) == true)).ToList();
            // A non-array input gives an empty list, so callers never get null from this decoder.
            return list ?? [];
        }

        /// <summary>Command state for a live hosted control session.</summary>
        public static JsonObject? Hosted(HostedControlView? value)
            => value is null ? null : new JsonObject
            {
                ["token"] = value.Token,
                ["deviceName"] = value.DeviceName,
                ["phase"] = value.Phase.ToString(),
                ["controlling"] = value.Controlling,
                ["connectedAt"] = value.ConnectedAt?.ToUnixTimeMilliseconds()
            };

        /// <summary>
        /// connectedAt travels as Unix milliseconds in a double, and the cast to long drops any
        /// fraction. The phase defaults to "Unavailable" only when missing; an unknown phase name
        /// makes Enum.Parse throw.
        /// </summary>
        public static HostedControlView? Hosted(JsonNode? node)
            => node is not JsonObject value ? null : new HostedControlView(
                JsJson.Str(value["token"]) ?? "",
                JsJson.Str(value["deviceName"]) ?? "",
                Enum.Parse<HostedControlPhase>(JsJson.Str(value["phase"]) ?? "Unavailable"),
                JsJson.Bool(value["controlling"]) ?? false,
                JsJson.Num(value["connectedAt"]) is { } milliseconds
                    ? DateTimeOffset.FromUnixTimeMilliseconds((long)milliseconds)
                    : null);

        /// <summary>
        /// All three identity fields are sent as they are, and only candidateId may be null.
        /// </summary>
        public static JsonObject About(AboutIdentity value) => new()
        {
            ["version"] = value.Version,
            ["candidateId"] = value.CandidateId,
            ["platform"] = value.Platform
        };

        /// <summary>
        /// A non-object gives an identity with empty version and platform and a null candidate id,
        /// and the same defaults apply to missing fields.
        /// </summary>
        public static AboutIdentity About(JsonNode? node)
            => node is not JsonObject value
                ? new AboutIdentity("", null, "")
                : new AboutIdentity(JsJson.Str(value["version"]) ?? "", JsJson.Str(value["candidateId"]),
                    JsJson.Str(value["platform"]) ?? "");

        /// <summary>
        /// The prompt is flattened into its own object with short keys ("confirm", "dismiss"), and
        /// a missing prompt is sent as null.
        /// </summary>
        public static JsonObject Update(UpdateView value) => new()
        {
            ["stateLabel"] = value.StateLabel,
            ["tone"] = value.Tone,
            ["copy"] = value.Copy,
            ["checkEnabled"] = value.CheckEnabled,
            ["actionLabel"] = value.ActionLabel,
            ["checking"] = value.Checking,
            ["actionEnabled"] = value.ActionEnabled,
            ["prompt"] = value.Prompt is { } prompt
                ? new JsonObject
                {
                    ["kind"] = prompt.Kind, ["version"] = prompt.Version,
                    ["title"] = prompt.Title, ["body"] = prompt.Body,
                    ["notes"] = prompt.Notes, ["confirm"] = prompt.ConfirmLabel,
                    ["dismiss"] = prompt.DismissLabel,
                    ["confirmEnabled"] = prompt.ConfirmEnabled
                }
                : null
        };

        /// <summary>
        /// The decoder rebuilds the update view, falling back to a neutral, idle one when the input
        /// is unusable.
        /// </summary>
        public static UpdateView Update(JsonNode? node)
        {
            // For a non-object the fallback has empty labels, tone "neutral", checking and check
            // disabled, no action label or prompt, and actionEnabled true.
            if (node is not JsonObject value)
                return new UpdateView("", "neutral", "", false, null, null, false, true);
            // A prompt is built only when "prompt" is an object. Its confirmEnabled follows the
            // same rule as actionEnabled: true unless it is literally false.
            var promptNode = value["prompt"] as JsonObject;
            var prompt = promptNode is null ? null : new UpdatePrompt(
                JsJson.Str(promptNode["kind"]) ?? "", JsJson.Str(promptNode["version"]) ?? "",
                JsJson.Str(promptNode["title"]) ?? "", JsJson.Str(promptNode["body"]) ?? "",
                JsJson.Str(promptNode["notes"]), JsJson.Str(promptNode["confirm"]) ?? "",
                JsJson.Str(promptNode["dismiss"]) ?? "",
                JsJson.Bool(promptNode["confirmEnabled"]) != false);
            // checkEnabled and checking need a literal true, and actionEnabled is true unless it
            // is literally false. For example, an empty object decodes to check disabled and
            // action enabled.
            return new UpdateView(
                JsJson.Str(value["stateLabel"]) ?? "",
                JsJson.Str(value["tone"]) ?? "neutral",
                JsJson.Str(value["copy"]) ?? "",
                JsJson.Bool(value["checkEnabled"]) == true,
                JsJson.Str(value["actionLabel"]),
                prompt,
                JsJson.Bool(value["checking"]) == true,
                JsJson.Bool(value["actionEnabled"]) != false);
        }

        /// <summary>
        /// The renewal notice repeats the subscription fields next to its optional offer in one
        /// flat object. The purchase section is written by the Purchase encoder, and the campaign
        /// by its own ToJson.
        /// </summary>
        public static JsonObject Plan(PlanFacts value) => new()
        {
            ["tier"] = value.Tier,
            ["catalog"] = value.Catalog is { } catalog ? new JsonObject
            {
                ["schemaVersion"] = catalog.SchemaVersion,
                ["currency"] = catalog.Currency,
                ["plans"] = new JsonArray(catalog.Plans.Select(entry => (JsonNode)new JsonObject
                {
                    ["tier"] = entry.Tier,
                    ["offers"] = new JsonArray(entry.Offers.Select(offer => (JsonNode)new JsonObject
                    {
                        ["billing"] = offer.Billing,
                        ["priceMinor"] = offer.PriceMinor,
                        ["trialDays"] = offer.TrialDays,
                        ["recommended"] = offer.Recommended
                    }).ToArray())
                }).ToArray())
            } : null,
            ["subscription"] = value.Subscription is { } subscription ? new JsonObject
            {
                ["state"] = subscription.State,
                ["autoRenew"] = subscription.AutoRenewEnabled,
                ["validUntil"] = subscription.ValidUntil,
                ["trial"] = subscription.IntroductoryTrial
            } : null,
            ["provider"] = value.SubscriptionProvider,
            ["productId"] = value.SubscriptionProductId,
            ["trialAvailable"] = value.TrialAvailable,
            ["reminder"] = value.RenewalReminder,
            ["purchaseOpen"] = value.PurchaseOpen,
            ["purchase"] = Purchase(value.Purchase),
            ["campaign"] = value.Campaign?.ToJson(),
            ["renewalNotice"] = value.RenewalNotice is { } notice ? new JsonObject
            {
                ["state"] = notice.Subscription.State,
                ["autoRenew"] = notice.Subscription.AutoRenewEnabled,
                ["validUntil"] = notice.Subscription.ValidUntil,
                ["trial"] = notice.Subscription.IntroductoryTrial,
                ["offer"] = notice.Offer is { } offer ? new JsonObject
                {
                    ["billing"] = offer.Billing,
                    ["priceMinor"] = offer.PriceMinor,
                    ["trialDays"] = offer.TrialDays,
                    ["recommended"] = offer.Recommended
                } : null
            } : null
        };

        /// <summary>
        /// The decoder rebuilds plan facts section by section. Catalog, subscription and renewal
        /// notice each stay null unless their node is an object.
        /// </summary>
        public static PlanFacts Plan(JsonNode? node)
        {
            // For a non-object the fallback has trialAvailable true, purchaseOpen false and every
            // other field null.
            if (node is not JsonObject value) return new PlanFacts(
                null, null, null, null, null, true, null, false, null, null, null);
            AccountPlanCatalog? catalog = null;
            if (value["catalog"] is JsonObject catalogNode)
            {
                // A missing "plans" or "offers" array becomes an empty array, and items that are
                // not objects are skipped.
                var entries = (catalogNode["plans"] as JsonArray)
                    ?.OfType<JsonObject>().Select(entry =>
                    {
                        var offers = (entry["offers"] as JsonArray)
                            ?.OfType<JsonObject>().Select(offer =>
                                new AccountPlanOffer(
                                    JsJson.Str(offer["billing"]) ?? "",
                                    (int)(JsJson.Num(offer["priceMinor"]) ?? 0),
                                    JsJson.Num(offer["trialDays"]) is { } n ? (int)n : null,
                                    JsJson.Bool(offer["recommended"]) == true)).ToArray()
                            ?? [];
                        return new AccountPlanCatalogEntry(
                            JsJson.Str(entry["tier"]) ?? "",
                            offers);
                    }).ToArray() ?? [];
                // A missing schemaVersion defaults to 1, and a missing currency to an empty
                // string.
                catalog = new AccountPlanCatalog(
                    (int)(JsJson.Num(catalogNode["schemaVersion"]) ?? 1),
                    JsJson.Str(catalogNode["currency"]) ?? "",
                    entries);
            }
            // autoRenew and trial stay nullable, so "unknown" is kept apart from false; state and
            // validUntil default to empty strings.
            var subscription = value["subscription"] is JsonObject subscriptionNode
                ? new PlanSubscriptionFacts(
                    JsJson.Str(subscriptionNode["state"]) ?? "",
                    JsJson.Bool(subscriptionNode["autoRenew"]),
                    JsJson.Str(subscriptionNode["validUntil"]) ?? "",
                    JsJson.Bool(subscriptionNode["trial"]))
                : null;
            AccountPlanRenewalNotice? renewalNotice = null;
            if (value["renewalNotice"] is JsonObject noticeNode)
            {
                AccountPlanOffer? offer = null;
                // The renewal offer is accepted only when billing is one of
                // AccountPlans.BillingKinds and priceMinor is an integer passing
                // JsJson.IsSafeInteger between 1 and 1,000,000. Otherwise the notice is still
                // built, with a null offer. For example, priceMinor 0 or 1.5 drops the offer.
                if (noticeNode["offer"] is JsonObject offerNode
                    && JsJson.Str(offerNode["billing"]) is { } notationBilling
                    && AccountPlans.BillingKinds.Contains(notationBilling)
                    && JsJson.Num(offerNode["priceMinor"]) is { } rawPrice
                    && JsJson.IsSafeInteger(rawPrice)
                    && rawPrice is >= 1 and <= 1_000_000)
                    offer = new AccountPlanOffer(
                        notationBilling,
                        (int)rawPrice,
                        JsJson.Num(offerNode["trialDays"]) is { } trialDays ? (int)trialDays : null,
                        JsJson.Bool(offerNode["recommended"]) == true);
                renewalNotice = new AccountPlanRenewalNotice(
                    new PlanSubscriptionFacts(
                        JsJson.Str(noticeNode["state"]) ?? "",
                        JsJson.Bool(noticeNode["autoRenew"]),
                        JsJson.Str(noticeNode["validUntil"]) ?? "",
                        JsJson.Bool(noticeNode["trial"])),
                    offer);
            }
            // trialAvailable is true unless it is literally false, while purchaseOpen needs a
            // literal true. The purchase and campaign sections go through their own validating
            // readers.
            return new PlanFacts(
                JsJson.Str(value["tier"]),
                catalog,
                subscription,
                JsJson.Str(value["provider"]),
                JsJson.Str(value["productId"]),
                JsJson.Bool(value["trialAvailable"]) != false,
                JsJson.Str(value["reminder"]),
                JsJson.Bool(value["purchaseOpen"]) == true,
                renewalNotice,
                Purchase(value["purchase"]),
                MembershipCampaigns.Read(value["campaign"]));
        }

        // -- local desktop purchase -----------------------------------------

        public static JsonObject? Purchase(DesktopPurchaseFacts? value)
            => value is null ? null : new JsonObject
            {
                ["products"] = new JsonArray(value.Products.Select(p => (JsonNode)new JsonObject
                {
                    // The pay channels are written as a plain array of strings, which
                    // ReadPayChannels filters against the app's channel list when reading.
                    ["productId"] = p.ProviderProductId,
                    ["billing"] = p.Billing,
                    ["amountMinor"] = p.AmountMinor,
                    ["displayName"] = p.DisplayName,
                    ["channels"] = new JsonArray(p.PayChannels.Select(channel => (JsonNode)channel).ToArray())
                }).ToArray()),
                ["trialAvailable"] = value.TrialAvailable,
                ["attempt"] = new JsonObject
                {
                    ["phase"] = value.Attempt.Phase.ToString(),
                    ["productId"] = value.Attempt.ProductId,
                    ["amountMinor"] = value.Attempt.AmountMinor,
                    ["codeUrl"] = value.Attempt.CodeUrl,
                    ["expiresAt"] = value.Attempt.ExpiresAt,
                    ["notice"] = value.Attempt.Notice,
                    ["checking"] = value.Attempt.Checking,
                    ["errorCode"] = value.Attempt.ErrorCode,
                    ["channel"] = value.Attempt.Channel,
                    ["heldChannel"] = value.Attempt.HeldChannel
                }
            };

        /// <summary>Validates and copies one purchase view; unknown phases and
        /// payment channels are dropped.</summary>
        public static DesktopPurchaseFacts? Purchase(JsonNode? node)
        {
            // A non-object, including null, means no purchase view.
            if (node is not JsonObject value) return null;
            // A product is kept only if all of these hold: a non-empty displayName; a productId
            // that is absent or 1 to 200 characters; a billing kind from
            // AccountPlans.BillingKinds; an amountMinor that is an integer of at least 1 passing
            // JsJson.IsSafeInteger; and a "channels" array. Because of the amount check,
            // ReadPositiveLong cannot return null here, which is what the null-forgiving Value
            // relies on. For example, an amount of 0 or a productId of 201 characters drops that
            // product.
            var products = (value["products"] as JsonArray ?? new JsonArray())
                .OfType<JsonObject>()
                .Where(p => JsJson.Str(p["displayName"]) is { Length: > 0 } &&
                            (JsJson.Str(p["productId"]) is null
                                or { Length: > 0 and <= 200 }) &&
                            JsJson.Str(p["billing"]) is { } b && AccountPlans.BillingKinds.Contains(b) &&
                            JsJson.Num(p["amountMinor"]) is { } amount &&
                            JsJson.IsSafeInteger(amount) && amount >= 1 &&
                            p["channels"] is JsonArray)
                .Select(p => new DesktopPurchaseProduct(
                    JsJson.Str(p["productId"]),
                    JsJson.Str(p["billing"])!,
                    ReadPositiveLong(p["amountMinor"])!.Value,
                    JsJson.Str(p["displayName"]) ?? "",
                    ReadPayChannels(p["channels"])))
                .ToList();
            // A missing or non-object "attempt" is read as an empty object, so its phase is null,
            // TryParse fails and the attempt becomes DesktopPurchaseState.Idle.
            var attemptNode = value["attempt"] as JsonObject ?? new JsonObject();
            // Enum.IsDefined is needed because Enum.TryParse also accepts numeric strings; "42"
            // would parse to a value that has no named phase. Channel and heldChannel are kept
            // only when DesktopPayment.IsChannel accepts them, otherwise they become null.
            var attempt = Enum.TryParse<DesktopPurchasePhase>(
                              JsJson.Str(attemptNode["phase"]), out var phase)
                          && Enum.IsDefined(phase)
                ? new DesktopPurchaseState(
                    phase,
                    JsJson.Str(attemptNode["productId"]),
                    ReadPositiveLong(attemptNode["amountMinor"]),
                    JsJson.Str(attemptNode["codeUrl"]),
                    JsJson.Str(attemptNode["expiresAt"]),
                    JsJson.Str(attemptNode["notice"]),
                    JsJson.Bool(attemptNode["checking"]) == true,
                    JsJson.Str(attemptNode["errorCode"]),
                    DesktopPayment.IsChannel(JsJson.Str(attemptNode["channel"]))
                        ? JsJson.Str(attemptNode["channel"]) : null,
                    DesktopPayment.IsChannel(JsJson.Str(attemptNode["heldChannel"]))
                        ? JsJson.Str(attemptNode["heldChannel"]) : null)
                : DesktopPurchaseState.Idle;
            // trialAvailable needs a literal true here, unlike the plan decoder, where it defaults
            // to true.
            return new DesktopPurchaseFacts(
                products,
                JsJson.Bool(value["trialAvailable"]) == true,
                attempt);
        }

        /// <summary>Settings state for the UI, read from the settings store.</summary>
        public static JsonObject Settings(ISettingsStore store, string? accountId)
        {
            // All values are read fresh from the store on each call; nothing is cached between
            // calls.
            var startup = store.ReadStartup();
            // Each diagnostic switch is sent as its enabled flag plus an optional expiry in Unix
            // milliseconds.
            JsonObject Diagnostic(DiagnosticSwitch which)
            {
                var value = store.ReadDiagnostic(which);
                return new JsonObject
                {
                    ["enabled"] = value.Enabled,
                    ["expiresAt"] = value.ExpiresAt?.ToUnixTimeMilliseconds()
                };
            }
            // Renderer values are copied only for keys in the shared controller-store list.
            var renderer = new JsonObject();
            // One shared key list with the validator in ApplySettingsWrite,
            // so the two cannot drift apart.
            foreach (var key in Migration.PriroviaLocalStorageKeys.ControllerStore)
            {
                var raw = store.ReadRendererValue(key);
                // Keys with no stored value are left out rather than sent as null, so the receiver
                // sees only keys that were actually stored.
                if (raw is not null) renderer[key] = raw;
            }
            // A null window state is sent as JSON null. Otherwise the four bounds are sent as
            // numbers, in the ranges ApplySettingsWrite enforces when they are written back.
            var window = store.ReadWindowState();
            return new JsonObject
            {
                ["automaticAccountRestore"] = startup.AutomaticAccountRestore,
                ["launchAtLogin"] = startup.LaunchAtLogin,
                ["robotIdleMotion"] = store.ReadRobotIdleMotion(),
                ["robotEnabled"] = store.ReadRobotEnabled(),
                ["desktopReminders"] = store.ReadDesktopReminders(),
                ["notificationsAccount"] = accountId,
                ["programNotifications"] = store.ReadProgramNotifications(accountId),
                ["bypassVpn"] = store.ReadBypassVpn(),
                ["webPreview"] = store.ReadWebPreview(),
                ["diagnostics"] = Diagnostic(DiagnosticSwitch.ConnectionDiagnostics),
                ["statsOverlay"] = Diagnostic(DiagnosticSwitch.ConnectionStatsOverlay),
                ["window"] = window is null ? null : new JsonObject
                {
                    ["x"] = window.X, ["y"] = window.Y,
                    ["width"] = window.Width, ["height"] = window.Height
                },
                ["renderer"] = renderer
            };
        }

        /// <summary>
        /// Each write message carries an "op" that selects one store write. Bad or missing fields
        /// throw SurfaceBrokerProtocol.Invalid() or the helpers' own failures before anything is
        /// written. An op that matches no case, or a missing op, writes nothing and does not throw.
        /// </summary>
        public static void ApplySettingsWrite(ISettingsStore store, JsonObject message)
        {
            // A flag must be a JSON boolean. A missing value or another type throws, so it is
            // never treated as false.
            bool Flag(string key) => JsJson.Bool(message[key]) ?? throw SurfaceBrokerProtocol.Invalid();
            switch (JsJson.Str(message["op"]))
            {
                case "startup":
                    store.WriteStartup(new StartupPreferences(
                        Flag("automaticAccountRestore"), Flag("launchAtLogin")));
                    break;
                case "robot":
                    store.WriteRobotIdleMotion(Flag("value"));
                    break;
                case "robot-enabled":
                    store.WriteRobotEnabled(Flag("value"));
                    break;
                case "reminders":
                    store.WriteDesktopReminders(Flag("value"));
                    break;
                case "notifications":
                    store.WriteProgramNotifications(
                        SurfaceBrokerProtocol.RequiredText(message, "accountId", 200),
                        Flag("value"));
                    break;
                case "bypassVpn":
                    store.WriteBypassVpn(Flag("value"));
                    break;
                case "webPreview":
                    store.WriteWebPreview(Flag("value"));
                    break;
                case "diagnostic":
                    // Only the exact text "stats" selects the stats overlay; any other required
                    // text up to 40 characters selects connection diagnostics.
                    store.WriteDiagnostic(
                        SurfaceBrokerProtocol.RequiredText(message, "which", 40) == "stats"
                            ? DiagnosticSwitch.ConnectionStatsOverlay
                            : DiagnosticSwitch.ConnectionDiagnostics,
                        Flag("value"));
                    break;
                case "window":
                    // Position may be negative (down to -1,000,000, as on monitors left of or
                    // above the primary), while width and height must be at least 1. All four are
                    // capped at 1,000,000 before the casts to int.
                    store.WriteWindowState(new WindowBounds(
                        (int)SurfaceBrokerProtocol.Integer(message["x"], -1_000_000, 1_000_000),
                        (int)SurfaceBrokerProtocol.Integer(message["y"], -1_000_000, 1_000_000),
                        (int)SurfaceBrokerProtocol.Integer(message["width"], 1, 1_000_000),
                        (int)SurfaceBrokerProtocol.Integer(message["height"], 1, 1_000_000)));
                    break;
                case "renderer":
                    // The key is checked against the same controller-store list that Settings
                    // reads from, so only keys the reader would return can be written.
                    var key = SurfaceBrokerProtocol.RequiredText(message, "key", 100);
                    if (!Migration.PriroviaLocalStorageKeys.ControllerStore.Contains(key))
                        throw SurfaceBrokerProtocol.Invalid();
                    // Values up to 262,144 characters are accepted, far longer than the
                    // 100-character limit on the key.
                    var rendererValue = SurfaceBrokerProtocol.RequiredText(message, "value", 262_144);
                    store.WriteRendererValue(key, rendererValue);
                    // The display-language key is stored first and then applied at once through
                    // DisplayLanguage.Configure; other renderer keys are only stored.
                    if (key == "prirovia.display-language.v1") DisplayLanguage.Configure(rendererValue);
                    break;
            }
        }

        public static JsonObject AgentReminders(AgentRemindersView view) => new()
        {
            ["consent"] = view.Consent,
            ["detected"] = view.Detected,
            ["problem"] = view.Problem
        };

        public static AgentRemindersView AgentReminders(JsonNode? node)
        {
            // Accept only the three lowercase consent tokens. Numerics,
            // booleans, or unknown casing decode closed as Unavailable.
            if (node is not JsonObject value
                || JsJson.Str(value["consent"]) is not ("unset" or "enabled" or "declined")
                || JsJson.Bool(value["detected"]) is not { } detected)
                return AgentRemindersView.Unavailable;
            // The problem code survives only when it is 1 to 64 characters; an empty or longer
            // string becomes null, while the view itself is still returned.
            var problem = JsJson.Str(value["problem"]);
            return new AgentRemindersView(
                JsJson.Str(value["consent"])!,
                detected,
                problem is { Length: > 0 and <= 64 } ? problem : null);
        }

        // -- scan-to-login protocol ------------------------------------------

        public static JsonObject QrTicket(QrLoginTicket ticket) => new()
        {
            ["ticketId"] = ticket.TicketId,
            ["payload"] = ticket.Payload,
            ["expiresAt"] = ticket.ExpiresAt.ToUnixTimeMilliseconds(),
            ["pollMs"] = (long)ticket.PollInterval.TotalMilliseconds,
            ["retryMs"] = (long?)ticket.RetryInterval?.TotalMilliseconds
        };

        /// <summary>Inverse of the ticket schema. Missing fields and impossible
        /// poll timing are rejected.</summary>
        public static QrLoginTicket QrTicket(JsonNode? value)
        {
            // The id is limited to 64 characters and the payload to 256. expiresAt must be a
            // number, and pollMs a number from 0 to 600,000 ms. Any other case throws
            // SurfaceBrokerProtocol.Invalid(), so no partial ticket is ever returned.
            if (value is not JsonObject o ||
                SurfaceBrokerProtocol.Text(o, "ticketId", 64) is not { } id ||
                SurfaceBrokerProtocol.Text(o, "payload", 256) is not { } payload ||
                JsJson.Num(o["expiresAt"]) is not { } expires ||
                JsJson.Num(o["pollMs"]) is not { } poll ||
                poll is < 0 or > 600_000)
                throw SurfaceBrokerProtocol.Invalid();
            // retryMs is optional and is not enforced as strictly as pollMs: a value from 0 to
            // 600,000 becomes the retry interval, and anything else, such as 700,000 or a missing
            // field, becomes null without failing the ticket.
            var retry = JsJson.Num(o["retryMs"]);
            return new QrLoginTicket(
                id, payload, DateTimeOffset.FromUnixTimeMilliseconds((long)expires),
                TimeSpan.FromMilliseconds(poll),
                retry is >= 0 and <= 600_000
                    ? TimeSpan.FromMilliseconds(retry.Value) : null);
        }

        /// <summary>
        /// The exception is reduced to one of three strings. The type check runs first, so an
        /// unavailable error is never classed as transport even if QrLoginViewModel.Transport would
        /// also accept it.
        /// </summary>
        public static string QrFailure(Exception error) => error switch
        {
            QrLoginUnavailableException => "unavailable",
            _ when QrLoginViewModel.Transport(error) => "transport",
            _ => "invalid"
        };

        /// <summary>
        /// This is the inverse of QrFailure by kind only. "unavailable" gives a
        /// QrLoginUnavailableException again, "transport" an HttpRequestException, and any other
        /// text, including null, an InvalidDataException with that text in its message. The
        /// original exception's message and stack do not cross.
        /// </summary>
        public static Exception QrException(string failure) => failure switch
        {
            "unavailable" => new QrLoginUnavailableException(),
            "transport" => new HttpRequestException("qr-login: " + failure),
            _ => new InvalidDataException("qr-login: " + (failure ?? "failed"))
        };

        // -- login devices ---------------------------------------------------

        public static JsonObject LoginDevices(ILoginDevices value) => new()
        {
            ["devices"] = new JsonArray(value.Devices.Select(device =>
                device.DeepClone()).ToArray()),
            ["verifiedUntil"] = value.VerifiedUntil,
            ["maskedPhone"] = value.MaskedPhone,
            ["refreshFailed"] = value.RefreshFailed,
            ["phoneEntry"] = value.PhoneEntryRequired,
            ["phoneEntryHint"] = value.PhoneEntryHint
        };

        /// <summary>Counter off the wire <c>double</c>: integral and exactly
        /// representable. Anything else crosses as an honest absence.</summary>
        internal static int? ReadOptionalInt(JsonNode? value)
            => JsJson.Num(value) is double d && JsJson.IsSafeInteger(d)
                ? (int)d
                : null;

        /// <summary>Security-result counter (attempts left, retry seconds): integral
        /// and exactly representable. Anything else is honest absence.</summary>
        internal static int? ReadSafeNullableInt(JsonNode? value)
            => JsJson.Num(value) is double d && JsJson.IsSafeInteger(d)
                ? (int)d
                : null;

        /// <summary>Positive integral amount off the wire; anything else is
        /// absence.</summary>
        internal static long? ReadPositiveLong(JsonNode? value)
            => JsJson.Num(value) is double d && JsJson.IsSafeInteger(d) && d >= 1
                ? (long)d
                : null;

        /// <summary>Channel hint intersected with the closed app vocabulary;
        /// unknown names are dropped.</summary>
        internal static IReadOnlyList<string>? ReadPayChannels(JsonNode? value)
        {
            // A non-array decodes as null, which is distinct from an array whose channels are all
            // unknown, which gives an empty list.
            if (value is not JsonArray list) return null;
            List<string> accepted = [];
            // The loop walks the app's channel list and keeps each channel that the wire array
            // mentions. The result therefore follows DesktopPayment.Channels order, and duplicates
            // collapse. For example, if the list is A then B and the wire sends B, A, B and an
            // unknown name, the result is A, B.
            accepted.AddRange(DesktopPayment.Channels.Where(channel =>
                list.Any(item => JsJson.Str(item) == channel)));
            // The accepted list is returned only through a read-only view, so callers cannot add
            // or remove channels through it.
            IReadOnlyList<string> result = new ReadOnlyListView<string>(accepted);
            return result;
        }
    }
}
