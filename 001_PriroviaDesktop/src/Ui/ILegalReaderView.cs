/*
 * Declares a legal reader view with status HTML, navigation, disposable timers and the navigation
 * decisions it can make.
 */
namespace Prirovia.Desktop.Ui;

public interface ILegalReaderView
{
    void ShowStatus(string html);

    void Navigate(string url);

    void Stop();

    void Show();

    IDisposable StartTimer(TimeSpan delay, Action elapsed);
}

public enum LegalNavigation
{
    Allow,
    Block,
    Retry,
    Fail
}
