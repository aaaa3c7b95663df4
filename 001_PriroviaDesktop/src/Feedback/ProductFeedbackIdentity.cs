/*
 * Holds a submitter's platform, app version and optional support identity.
 */
using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Feedback;

public sealed record ProductFeedbackIdentity(
    string Platform,
    string AppVersion,
    string? SupportIdentity);
