/*
 * Routes JSON messages from a web view tab to handlers chosen by action prefix: lk goes to
 * BelmetraOperations, wz to WizardOperations, and ctx to ContextOperations on a new background STA
 * thread, which also receives the current OutlookHealthManager. Also owns that health manager's
 * start and stop, and posts serialized replies back to a tab. The payload classes use
 * System.Text.Json defaults, so JSON keys must match the lowercase property names exactly.
 */
using System;
using System.Text.Json;
using System.Reflection.Metadata;
using System.Threading;
using System.Management;
using static System.Net.Mime.MediaTypeNames;
using System.Collections.Generic;
using System.Linq;
using Belmetra.Client.Webview;

namespace Belmetra.Client.Operations {
    public class Operations {
        private WizardOperations wizardOperations;
        public BelmetraOperations belmetraOperations;
        private ContextOperations contextOperations;
        private OutlookHealthManager outlookHealthManager;
        public static ContextOperation? Context(string json) {
            return JsonSerializer.Deserialize<ContextOperation>(json);
        }

        public static ClientOperation? Client(string json) {
            return JsonSerializer.Deserialize<ClientOperation>(json);
        }

        /// <summary>
        /// The message is typed as object, so System.Text.Json serializes its runtime type,
        /// including fields declared on subclasses such as ComposeRequest. The full JSON is logged
        /// before posting.
        /// </summary>
        public static void PostMessage(WebViewTab webView, object message) {
            var json = JsonSerializer.Serialize(message);
            Logger.Info("Posting message " + json);
            webView.PostWebMessageAsJson(json);
        }

        /// <summary>
        /// The health manager stays null until StartStoreHealthUpdates is called; Dispatch passes
        /// that null to ctx handlers.
        /// </summary>
        internal Operations(MainWindow mainWindow) {
            wizardOperations = new WizardOperations();
            belmetraOperations = new BelmetraOperations();
            contextOperations = new ContextOperations();
        }

        internal void StartStoreHealthUpdates(WebViewTab tab) {
            outlookHealthManager = new OutlookHealthManager(tab);
        }

        /// <summary>
        /// With no manager running, this only sets the field to null again.
        /// </summary>
        internal void StopStoreHealthUpdates() {
            outlookHealthManager?.Dispose();
            outlookHealthManager = null;
        }

        public OutlookHealthManager? GetOutlookHealthManager() => outlookHealthManager;

        /// <summary>
        /// Reads only the base ClientOperation to get the action and passes the raw JSON on, so
        /// each handler can deserialize its own richer type. Malformed JSON and unknown actions are
        /// logged here; no reply is posted to the tab.
        /// </summary>
        internal void Dispatch(WebViewTab tab, string json) {
            try {
                var operation = JsonSerializer.Deserialize<ClientOperation>(json);
                var action = operation.action;
                if (Base.empty(action)) {
                    Logger.Info("received empty action operation");
                    return;
                };
                if (action.StartsWith("lk")) {
                    belmetraOperations.Dispatch(tab, json);
                } else if (action.StartsWith("wz")) {
                    wizardOperations.Dispatch(tab, json);
                }
                else if (action.StartsWith("ctx")) {
                    // Run contextOperations in a dedicated STA thread.
                    var thread = new Thread(() => {
                        try {
                            // Blocking on the async dispatch keeps the work on this STA thread and
                            // brings its exceptions into this catch. The outer catch cannot see
                            // them because they happen on another thread.
                            contextOperations.Dispatch(tab, json, outlookHealthManager).GetAwaiter().GetResult();
                        } catch (Exception exception) {
                            Logger.Error("Error in ctx operation", exception);
                        }
                    });
                    // The apartment state has to be set before Start; afterwards the call throws.
                    thread.SetApartmentState(ApartmentState.STA);
                    // A background thread does not keep the process alive when the application
                    // exits.
                    thread.IsBackground = true;
                    thread.Start();
                }
                else {
                    throw new Exception("Unknown action " + action);
                }
            } catch (Exception exception) {
                Logger.Error("Error executing wizard operation", exception);
            }
        }
    }

    public class ClientOperation {
        /// <summary>
        /// Treated as required, but Dispatch still checks it with Base.empty before routing.
        /// </summary>
        public string action { get; set; } = null!;
        public string? mode { get; set; }
        public string? value { get; set; }

        public string? language { get; set; }
        public string? product { get; set; }
        public string? profile { get; set; }
        public bool manual { get; set; }
    }
    public class ContextOperation : ClientOperation {
        public List<Item>? items { get; set; }

        public string? query { get; set; }
        /// <summary>
        /// Hides the inherited value property, so code holding a ContextOperation reference reads
        /// this one.
        /// </summary>
        public string? value { get; set; }
        public string? range { get; set; }
    }

    public class Item {
        /// <summary>
        /// The parameterless constructor lets System.Text.Json create items when deserializing
        /// items lists.
        /// </summary>
        public Item() { }
        public Item(string id, string name, string? itemType, string? url, string? originalId) {
            this.id = id;
            this.name = name;
            this.itemType = itemType;
            this.url = url;
            this.originalId = originalId;
        }
        public string id { get; set; } = null!;

        public string name { get; set; } = null!;

        public string? itemType { get; set; } = null!;
        public string? url { get; set; }
        public string? originalId { get; set; }
        public string? newName { get; set; }
        /// <summary>
        /// File content data
        /// </summary>
        public string? content { get; set; }
    }

    // Compose request parameters
    public class ComposeRequest : ClientOperation {
        public string? to { get; set; }
        public string? from { get; set; }
        public string? cc { get; set; }
        public string? subject { get; set; }
        public string? body { get; set; }
        public List<string>? attachments { get; set; }
        /// <summary>
        /// For drafts: ID of the message to reply to
        /// </summary>
        public string? replyTo { get; set; }
    }

}
