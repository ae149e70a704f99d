/*
 * Drives the real Navigator window through its controls from test threads. A static constructor
 * starts one background thread that runs each queued Program.Main, and every read or action on the
 * window goes through Invoke. Each test gets its own HttpListener on a random local port, whose
 * pages are titled after their path. Each test also gets a fresh temporary folder, passed as
 * XDG_DATA_HOME, where the bookmark profile lives. Controls are found by their position in the
 * form's control tree, so changing the layout breaks these tests.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public sealed class NavigatorTests : IDisposable
{
    const string Home = "https://startseite.example/";
    const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    /// <summary>
    /// Each Start queues one Main call. Main blocks in its message loop until its window closes, so
    /// the next Start's Main runs only after that.
    /// </summary>
    static readonly BlockingCollection<Action> runs = [];
    readonly string data = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly HttpListener server = new();
    readonly string site = $"http://127.0.0.1:{new Random().Next(20000, 60000)}/";
    Navigator window;
    /// <summary>
    /// Counts answered requests, so a test can tell a reload from the page already shown.
    /// </summary>
    int served;

    static NavigatorTests()
    {
        new Thread(() =>
        {
            foreach (var run in runs.GetConsumingEnumerable())
                run();
        }) { IsBackground = true }.Start();
    }

    public NavigatorTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        Directory.CreateDirectory(data);
        server.Prefixes.Add(site);
        server.Start();
        // The loop runs until Dispose closes the listener, which makes the pending GetContextAsync
        // fail and ends the task.
        _ = Serve();
        Start();
    }

    async Task Serve()
    {
        while (true)
        {
            var context = await server.GetContextAsync();
            var path = context.Request.Url.AbsolutePath;
            served++;
            // Delays /langsam by 3 s, so Stop gets to cancel it while it is still loading.
            await Task.Delay(path == "/langsam" ? 3000 : 0);
            // The title is the path plus 40 dashes, so "/a" gives 42 characters. "/ohne" sends an
            // empty body with no title at all.
            context.Response.Close(System.Text.Encoding.UTF8.GetBytes(path == "/ohne" ? "" : $"<title>{path}{new string('-', 40)}</title>"), false);
        }
    }

    public void Dispose()
    {
        Close();
        server.Close();
        Directory.Delete(data, true);
    }

    void Start()
    {
        // Main is not public, so it is invoked through reflection on the background thread.
        runs.Add(() => typeof(Program).GetMethod("Main", Hidden).Invoke(null, null));
        // LastOrDefault picks the newest form, because a closing one may still be listed. The wait
        // lasts up to 10 s until it is visible.
        SpinWait.SpinUntil(() => (window = Application.OpenForms.OfType<Navigator>().LastOrDefault()) is { Visible: true }, 10000);
        // The home page's host never resolves, so every start ends with an interrupted delivery.
        Until(() => Status.StartsWith("🐹 Zustellung"));
    }

    void Close()
    {
        Do(window.Close);
        // Waits for disposal, so Main returns and frees the background thread for the next Start.
        SpinWait.SpinUntil(() => window.IsDisposed);
    }

    T On<T>(Func<T> read) => (T)window.Invoke(read);

    void Do(Action action) => window.Invoke(action);

    /// <summary>
    /// Polls the condition on the UI thread for up to 5 s.
    /// </summary>
    void Until(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(() => On(condition), 5000));

    void Says(string status) => Assert.Equal(status, On(() => Status));

    void Loaded(string path) => Until(() => Status.StartsWith("🐹 Fertig.") && Address.Text == site + path);

    TabControl Tabs => (TabControl)window.Controls[0];
    Control Address => window.Controls[1].Controls[0];
    ToolStrip Bar => (ToolStrip)window.Controls[2];
    string Status => ((ToolStrip)window.Controls[3]).Items[0].Text;
    /// <summary>
    /// The tenth toolbar item is the bookmark menu.
    /// </summary>
    ToolStripDropDownButton Menu => (ToolStripDropDownButton)Bar.Items[9];

    void Click(string label) => Do(Bar.Items.Cast<ToolStripItem>().Single(item => item.Text == label).PerformClick);

    /// <summary>
    /// Calls ProcessCmdKey directly with an empty Message, which skips focus and normal key
    /// routing.
    /// </summary>
    void Key(Keys keys) => Do(() => typeof(Navigator).GetMethod("ProcessCmdKey", Hidden).Invoke(window, [new Message(), keys]));

    void Enter(string input) => Do(() =>
    {
        Address.Text = input;
        // Raises the protected OnKeyDown the way a real Enter press would.
        typeof(Control).GetMethod("OnKeyDown", Hidden).Invoke(Address, [new KeyEventArgs(Keys.Enter)]);
    });

    void Load(string path)
    {
        Enter(site + path);
        Loaded(path);
    }

    [Fact]
    public void Start_OpensTheWindowAndTellsHowTheHomePageEnded()
    {
        Assert.Equal(("🐹 ZenleLia Navigator", Home), On(() => (window.Text, Address.Text)));
        Says("🐹 Zustellung unterbrochen: HostNameNotResolved");
    }

    [Fact]
    public void Address_LoadsWebPagesAndRefusesTheRest()
    {
        Load("a");
        // The 42-character title is cut to 32 characters in the tab caption.
        Assert.Equal(32, On(() => Tabs.SelectedTab.Text.Length));
        Do(() => Address.Text = site + "ohne");
        // The second control next to the address box starts the same load as Enter.
        Do(((Button)window.Controls[1].Controls[1]).PerformClick);
        Loaded("ohne");
        Assert.Equal("Webseite", On(() => Tabs.SelectedTab.Text));
        Enter("ftp://127.0.0.1/");
        Says("🐹 Bitte eine HTTP- oder HTTPS-Adresse eingeben.");
        Enter("127.0.0.1");
        Assert.Equal("https://127.0.0.1/", On(() => Address.Text));
    }

    [Fact]
    public void Toolbar_GoesBackForwardReloadsStopsAndHome()
    {
        Load("a");
        Load("b");
        Click("◀ Zurück");
        Loaded("a");
        Click("Vor ▶");
        Loaded("b");
        Click("Neu laden");
        // The requests are a, b, back to a, forward to b, and the reload of b: 5 in all. The home
        // page never reaches the server.
        Until(() => Status.StartsWith("🐹 Fertig.") && served == 5);
        Enter(site + "langsam");
        Click("Stopp");
        Until(() => Status == "🐹 Zustellung unterbrochen: OperationCanceled");
        Click("Startseite");
        Until(() => Address.Text == Home);
    }

    [Fact]
    public void Tabs_OpenCloseComeBackAndTheLastClosedOpensHome()
    {
        Load("a");
        Click("+ Tab");
        Until(() => Tabs.TabCount == 2 && Address.Text == Home);
        Do(() => Tabs.SelectedIndex = 0);
        Assert.Equal((site + "a", "🐹 Bereit."), On(() => (Address.Text, Status)));
        Click("Tab schließen");
        Until(() => Tabs.TabCount == 1 && Address.Text == Home);
        Click("Tab zurückholen");
        Loaded("a");
        // With two tabs, the second close hits the last tab, which is replaced by a fresh Home tab
        // rather than leaving none.
        Click("Tab schließen");
        Click("Tab schließen");
        Until(() => Tabs.TabCount == 1 && Address.Text == Home);
    }

    [Fact]
    public void Bookmarks_AreKeptAndOpenedOnTheNextStart()
    {
        var profile = Path.Combine(data, "ZenleLiaNavigator");
        // A file blocking that path makes saving fail until it is deleted.
        File.WriteAllText(profile, "");
        Do(Menu.ShowDropDown);
        Assert.Equal("Noch keine Lesezeichen", On(() => Menu.DropDownItems[0].Text));
        Load("a");
        Click("☆ Merken");
        Says("🐹 Lesezeichen konnte nicht gespeichert werden.");
        File.Delete(profile);
        Click("☆ Merken");
        Says("🐹 Lesezeichen amtlich abgeheftet.");
        Click("☆ Merken");
        Says("🐹 Schon abgeheftet.");
        Close();
        // A new window reads the bookmark saved by the previous one.
        Start();
        Do(Menu.ShowDropDown);
        Do(Menu.DropDownItems[0].PerformClick);
        Loaded("a");
    }

    [Fact]
    public void Shortcuts_ReachTheToolbarActionsAndTheAddressBar()
    {
        Load("b");
        Key(Keys.Control | Keys.L);
        Assert.True(On(() => Address.Focused && ((TextBox)Address).SelectedText == Address.Text));
        Key(Keys.F5);
        // The load of b is 1 request and F5 adds the 2nd.
        Until(() => Status.StartsWith("🐹 Fertig.") && served == 2);
        Key(Keys.Control | Keys.D);
        Says("🐹 Lesezeichen amtlich abgeheftet.");
        Key(Keys.Control | Keys.T);
        Key(Keys.Control | Keys.W);
        Key(Keys.Control | Keys.Shift | Keys.T);
        Until(() => Tabs.TabCount == 2 && Address.Text == Home);
    }

    [Fact]
    public void Navigation_ToAnythingButHttpIsCancelled()
    {
        // Navigates the core directly, past the address bar. The file: URL is cancelled, so the
        // address stays Home.
        Do(() => ((Microsoft.Web.WebView2.WinForms.WebView2)Tabs.SelectedTab.Tag).CoreWebView2.Navigate("file:///etc/hostname"));
        Assert.Equal(Home, On(() => Address.Text));
    }
}
