/*
 * Pushes hardware snapshots into the loaded page by running script in the WebView2.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;

namespace PCGCAgent;

internal sealed class WebViewBridge
{
    private readonly WebView2 _webView;

    public WebViewBridge(WebView2 webView)
    {
        _webView = webView;
    }

    public async Task InjectAsync(HardwareSnapshot snapshot)
    {
        // Returns quietly if the core has not been created yet.
        if (_webView.CoreWebView2 is null)
        {
            return;
        }

        var json = JsonConvert.SerializeObject(snapshot);
        // The JSON becomes an object literal in the page; the script then sets a ready flag and
        // fires a pcgc-agent-ready event carrying the snapshot.
        var script = $@"
              window.PCGC_AGENT_SNAPSHOT = {json};
              window.PCGC_AGENT_READY = true;
              window.dispatchEvent(new CustomEvent('pcgc-agent-ready', {{ detail: window.PCGC_AGENT_SNAPSHOT }}));
            ";
        await _webView.CoreWebView2.ExecuteScriptAsync(script);
    }
}
