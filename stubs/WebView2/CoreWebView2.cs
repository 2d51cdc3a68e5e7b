// Part of the plain stand-in for the WebView2 browser (see stubs/WebView2/WebView2.cs): the browser
// core, which runs no script and only hands each one to the control to show.
namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2Environment
{
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
    {
        return Task.FromResult(new CoreWebView2Environment());
    }
}

public class CoreWebView2Settings
{
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
}

public class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
}

public class CoreWebView2
{
    private readonly Action<string> _showScript;

    internal CoreWebView2(Action<string> showScript)
    {
        _showScript = showScript;
    }

    public CoreWebView2Settings Settings { get; } = new();

    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

    /// <summary>
    /// Shows the script instead of running it; its result is JavaScript's undefined, "null" in JSON.
    /// </summary>
    public Task<string> ExecuteScriptAsync(string javaScript)
    {
        _showScript(javaScript);
        return Task.FromResult("null");
    }

    internal void OnNavigationCompleted()
    {
        NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs());
    }
}
