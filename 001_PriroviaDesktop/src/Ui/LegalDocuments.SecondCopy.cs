using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Prirovia.Desktop.Ui;

public enum LegalNavigation { Allow, Block, Retry, Fail }

public interface ILegalReaderView
{
    void ShowStatus(string html);
    void Show();
    void Navigate(string url);
    void Stop();
    /// <summary>
    /// Returns a handle the caller disposes when the timer is no longer wanted.
    /// </summary>
    IDisposable StartTimer(TimeSpan delay, Action expired);
}
