namespace Prirovia.Desktop.Ui;

/// <summary>What the card for the machine this app is on shows.</summary>
public sealed record LocalHostPresentation(
    UiTone Tone, string State, string Detail, bool RetryAction,
    bool DetailOpensPlans = false, bool RestartAction = false);

/// <summary>What the remote card says after a requested restart of a
/// computer.</summary>
public sealed record RemoteAfterRestartPresentation(
    UiTone Tone, string State, string Message, string Button);

/// <summary>What the attention bar reports for one signal source.</summary>
public sealed record AttentionBarView(
    string Source, string State, string Title, string Detail, string Action,
    bool Busy = false, bool Dismissible = true);
