using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PCGCAgent.Tests;

/// <summary>
/// Each test drives a window on a UI thread of its own, pumping its messages; a display is needed
/// (xvfb-run gives one).
/// </summary>
public class MainFormTests
{
    [Fact]
    public void SecondStartExitsAtOnceWithoutAWindow()
    {
        // Holding the single-instance mutex makes this thread the first instance. Main must then
        // see the mutex as taken and return without opening a form.
        using var first = new Mutex(true, @"Local\PCGCAgent.Singleton", out _);
        var main = typeof(MainForm).Assembly.GetType("PCGCAgent.Program")!.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
        // A background thread cannot keep the test process alive if Main hangs. The Join timeout
        // below then fails the test instead.
        var second = new Thread(() => main.Invoke(null, new object[] { new[] { "--BACKGROUND" } })) { IsBackground = true };
        second.Start();

        Assert.True(second.Join(TimeSpan.FromSeconds(10)));
        Assert.Empty(Application.OpenForms);
    }

    [Fact]
    public void ShowsThePageWithTheSnapshotInjectedAndRefreshed()
    {
        OnUiThread(() =>
        {
            using var form = new MainForm();
            form.Show();
            var webView = WaitFor(() => form.Controls.OfType<WebView2>().FirstOrDefault(view => view.Text.Contains("PCGC_AGENT_SNAPSHOT")));
            var loadingLabel = form.Controls.OfType<Label>().Single(label => label.Text.StartsWith("Cargando"));
            // In WinForms a lower child index is nearer the front, so the browser must sit above
            // the loading label.
            Assert.True(form.Controls.GetChildIndex(webView) < form.Controls.GetChildIndex(loadingLabel));
            Assert.StartsWith(AgentConfig.SiteUrl, webView.Text);
            Assert.Contains("pcgc-agent-ready", webView.Text);
            // The greedy .* runs to the last "});" on a line, and . does not match a line break.
            // The snapshot JSON must therefore be written on a single line.
            var snapshot = JObject.Parse(Regex.Match(webView.Text, @"window\.PCGC_AGENT_SNAPSHOT = (\{.*\});").Groups[1].Value);
            Assert.True((int)snapshot["ProcessCount"]! > 0);

            // The 3.5 s refresh injects a new reading.
            var firstScript = webView.Text;
            // The 15 s limit in WaitFor leaves room for more than one refresh period.
            WaitFor(() => webView.Text != firstScript ? webView : null);
        });
    }

    [Fact]
    public void TrayOpensHidesOnCloseAndExits()
    {
        OnUiThread(() =>
        {
            // No using here, because the tray's exit item must dispose the form itself.
            var form = new MainForm(startHidden: true);
            form.Show();
            // Returns the form only once it is hidden, so this waits for startHidden to take
            // effect.
            WaitFor(() => form.Visible ? null : form);
            var menu = TrayMenu(form);

            // The tray items are pinned by position: item 0 opens the window and item 1 exits.
            menu.Items[0].PerformClick();
            Assert.True(form.Visible);
            WaitFor(() => form.Controls.OfType<WebView2>().FirstOrDefault());

            // Closing only hides the window; it must stay undisposed so the tray can show it
            // again.
            form.Close();
            Assert.False(form.Visible);
            Assert.False(form.IsDisposed);

            menu.Items[1].PerformClick();
            Assert.True(form.IsDisposed);
        });
    }

    [Fact]
    public void ShowsTheMessageWhenTheBrowserFailsAndRetriesFromTheTray()
    {
        var dataHome = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        var blocker = Path.Combine(dataHome, "PC Game Checker Agent");
        // A file where the browser's data folder should go keeps the folder from being created.
        File.WriteAllText(blocker, "");
        var oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        try
        {
            OnUiThread(() =>
            {
                using var form = new MainForm();
                form.Show();
                var message = WaitFor(() => form.Controls.OfType<Label>().FirstOrDefault(label => label.Text.Contains("No se pudo abrir")));
                // Index 0 is the front, so the failure message must be shown above everything
                // else.
                Assert.Equal(0, form.Controls.GetChildIndex(message));
                Assert.Empty(form.Controls.OfType<WebView2>());

                File.Delete(blocker);
                // With the blocking file removed, opening from the tray must create the browser
                // this time and put it in front.
                TrayMenu(form).Items[0].PerformClick();
                var webView = WaitFor(() => form.Controls.OfType<WebView2>().FirstOrDefault(view => view.Text.Contains("PCGC_AGENT_SNAPSHOT")));
                Assert.Equal(0, form.Controls.GetChildIndex(webView));
            });
        }
        finally
        {
            // This runs even when the test fails. Setting null removes the variable again if it
            // was unset before.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldDataHome);
            Directory.Delete(dataHome, true);
        }
    }

    private static ContextMenuStrip TrayMenu(MainForm form)
    {
        // Reads the private _notifyIcon field by its name, so renaming that field breaks these
        // tests.
        var notifyIcon = (NotifyIcon)typeof(MainForm).GetField("_notifyIcon", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form);
        return notifyIcon.ContextMenuStrip;
    }

    /// <summary>
    /// Polls every 20 ms and pumps messages with DoEvents in between. The test runs on the UI
    /// thread, so nothing else pumps meanwhile. After 15 s it throws with the last result still
    /// null.
    /// </summary>
    private static T WaitFor<T>(Func<T?> find) where T : class
    {
        var deadline = DateTime.UtcNow.AddSeconds(15);
        T? found;
        while ((found = find()) == null && DateTime.UtcNow < deadline)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }

        return found ?? throw new TimeoutException("The window never reached the awaited state.");
    }

    /// <summary>
    /// Runs the test on its own STA thread, as WinForms needs, and waits for it to end. Any
    /// exception is rethrown on the calling thread with its original stack trace, so xUnit reports
    /// the real failure.
    /// </summary>
    private static void OnUiThread(Action test)
    {
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            try
            {
                test();
            }
            catch (Exception ex)
            {
                failure = ex;
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (failure != null)
        {
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }
}
