/*
 * Declares the application services the UI calls: about details, update checks and installs with
 * prompt handling, product feedback with mail and copy actions, diagnostic export to a path, and
 * quitting.
 */
using System.Threading.Tasks;
using Prirovia.Desktop.Feedback;

namespace Prirovia.Desktop.Ui.Contracts;

public interface IAppServices
{
    AboutIdentity About { get; }

    UpdateView Update { get; }

    event EventHandler UpdateChanged;

    Task CheckForUpdateAsync();

    Task InstallUpdateAsync();

    void UpdatePromptShown();

    void DismissUpdatePrompt();

    Task ConfirmUpdatePromptAsync();

    void QuitForCriticalUpdate();

    ProductFeedbackDesktopView Feedback { get; }

    event EventHandler FeedbackChanged;

    /// <summary>
    /// scope defaults to an empty string and draft to null, so a caller can pass the action alone.
    /// </summary>
    Task<ProductFeedbackDesktopView> FeedbackAsync(string action, string scope = "", ProductFeedbackDraft draft = null);

    Task<ProductFeedbackMailResult> FeedbackMailAsync(string scope, ProductFeedbackDraft draft);

    Task<ProductFeedbackCopyResult> FeedbackCopyAsync(string scope, string target, ProductFeedbackDraft draft);

    Task<bool> ExportDiagnosticsAsync(string path);

    void Quit();
}
