using System.Text.Json;
using Belmetra.Client.Webview;

namespace Belmetra.Client.Operations
{
    /// <summary>
    /// The web UI's "wz…" (wizard) actions. None is named anywhere in the client yet, so each is
    /// logged as not handled.
    /// </summary>
    public class WizardOperations
    {
        internal void Dispatch(WebViewTab tab, string json)
        {
            var operation = JsonSerializer.Deserialize<ClientOperation>(json);
            Logger.Info("Wizard operation not handled: " + operation?.action);
        }
    }
}
