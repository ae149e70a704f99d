// Stand-in for the WebView2 runtime: each load is a real HTTP GET whose <title> is read; nothing is rendered.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Status = Microsoft.Web.WebView2.Core.CoreWebView2WebErrorStatus;

namespace Microsoft.Web.WebView2.Core;

/// <summary>
/// Has only four of the real enum's values, so any other failure reports Unknown here.
/// </summary>
public enum CoreWebView2WebErrorStatus
{
    Unknown,
    HostNameNotResolved,
    CannotConnect,
    OperationCanceled,
}

public sealed class CoreWebView2Settings
{
    /// <summary>
    /// Both settings default to false and nothing reads them, unlike WebView2, where they default
    /// to true and take effect.
    /// </summary>
    public bool IsWebMessageEnabled;
    public bool AreHostObjectsAllowed;
}

public sealed class CoreWebView2NewWindowRequestedEventArgs
{
    public string Uri { get; }
    public bool IsUserInitiated { get; }
    public bool Handled;
}

public sealed class CoreWebView2NavigationStartingEventArgs(string uri)
{
    public string Uri => uri;
    public bool Cancel;
}

public sealed class CoreWebView2NavigationCompletedEventArgs(bool isSuccess, Status webErrorStatus)
{
    public bool IsSuccess => isSuccess;
    public Status WebErrorStatus => webErrorStatus;
}

public sealed class CoreWebView2
{
    static readonly HttpClient client = new();
    readonly List<string> history = [];
    int index = -1;
    CancellationTokenSource loading;

    public CoreWebView2Settings Settings { get; } = new();
    public string Source => index < 0 ? null : history[index];
    public string DocumentTitle { get; private set; }
    internal bool CanGoBack => index > 0;
    internal bool CanGoForward => index < history.Count - 1;

    /// <summary>
    /// Never raised by this stub, unlike WebView2, which raises it when page content asks for a new
    /// window.
    /// </summary>
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler SourceChanged;
    public event EventHandler DocumentTitleChanged;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

    public void Navigate(string uri)
    {
        if (!Starting(uri))
            return;
        history.RemoveRange(++index, history.Count - index);
        history.Add(uri);
        _ = Load();
    }

    internal void Go(int step)
    {
        if (!Starting(history[index + step]))
            return;
        index += step;
        _ = Load();
    }

    public void Reload() => Go(0);

    public void Stop() => loading?.Cancel();

    bool Starting(string uri)
    {
        var e = new CoreWebView2NavigationStartingEventArgs(uri);
        NavigationStarting?.Invoke(this, e);
        return !e.Cancel;
    }

    async Task Load()
    {
        loading?.Cancel();
        var cancel = loading = new CancellationTokenSource();
        SourceChanged?.Invoke(this, EventArgs.Empty);
        var title = "";
        var success = false;
        var status = Status.Unknown;
        try
        {
            using var response = await client.GetAsync(Source, cancel.Token);
            var text = await response.Content.ReadAsStringAsync();
            // The title is the raw text between the tags, with entities not decoded, unlike a
            // rendered document's title.
            title = Regex.Match(text, "(?is)<title[^>]*>(.*?)</title>").Groups[1].Value;
            success = response.IsSuccessStatusCode;
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            status = Status.OperationCanceled;
        }
        catch (HttpRequestException ex)
        {
            status = (ex.InnerException as SocketException)?.SocketErrorCode switch
            {
                SocketError.HostNotFound => Status.HostNameNotResolved,
                SocketError.ConnectionRefused => Status.CannotConnect,
                _ => Status.Unknown,
            };
        }
        if (cancel != loading)
            return;
        DocumentTitle = title;
        DocumentTitleChanged?.Invoke(this, EventArgs.Empty);
        NavigationCompleted?.Invoke(this, new(success, status));
    }
}
