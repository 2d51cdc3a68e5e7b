// A plain stand-in for the WebView2 browser control (NuGet Microsoft.Web.WebView2), whose Edge
// runtime can't be had here; built instead of the package off Windows. It renders no page and runs
// no JavaScript: it shows, as plain text, the address it was sent to and the last script it was
// asked to run.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    private Uri? _source;
    private string _lastScript = "";

    public WebView2()
    {
        ForeColor = Color.FromArgb(207, 224, 242);
        Font = new Font(FontFamily.GenericMonospace, 9);
    }

    public Color DefaultBackgroundColor
    {
        get => BackColor;
        set => BackColor = value;
    }

    public CoreWebView2? CoreWebView2 { get; private set; }

    /// <summary>
    /// Setting it is a navigation that completes at once; NavigationCompleted follows on the UI thread.
    /// </summary>
    public Uri? Source
    {
        get => _source;
        set
        {
            _source = value;
            ShowText();
            BeginInvoke(new Action(() => CoreWebView2?.OnNavigationCompleted()));
        }
    }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
    {
        CoreWebView2 ??= new CoreWebView2(script =>
        {
            _lastScript = script;
            ShowText();
        });
        return Task.CompletedTask;
    }

    private void ShowText()
    {
        Text = _source + Environment.NewLine + Environment.NewLine + _lastScript.Trim();
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var brush = new SolidBrush(ForeColor);
        e.Graphics.DrawString(Text, Font, brush, ClientRectangle);
    }
}
