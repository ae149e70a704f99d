// Stand-in for the WebView2 control, on the stand-in runtime in CoreWebView2.cs.
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.WinForms;

public sealed class CoreWebView2CreationProperties
{
    public string UserDataFolder;
}

public class WebView2 : System.Windows.Forms.Control
{
    public CoreWebView2CreationProperties CreationProperties;
    public Core.CoreWebView2 CoreWebView2 { get; private set; }
    public bool CanGoBack => CoreWebView2?.CanGoBack == true;
    public bool CanGoForward => CoreWebView2?.CanGoForward == true;

    /// <summary>
    /// Ignores CreationProperties, which the real control uses when creating its environment.
    /// </summary>
    public Task EnsureCoreWebView2Async() => Task.FromResult(CoreWebView2 ??= new());

    public void GoBack() => CoreWebView2?.Go(-1);

    public void GoForward() => CoreWebView2?.Go(1);
}
