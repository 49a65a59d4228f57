/*
 * Hands search and settings requests to the running belmetra app. Each request runs in a thread
 * pool task that first writes its arguments to the app's per-user named pipe. When that fails or
 * the pipe is turned off, it starts belmetra.exe with the same arguments quoted on its command
 * line. The static Search event fires after each handoff. BelmetraParams turns such argument lists
 * back into fields and can round-trip itself through XML.
 */
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Serialization;

namespace galvetia
{
    public class SearchEventArgs : EventArgs
    {
        public Source Source { get; }
        public string Query { get; }
        public SearchEventArgs(Source source, string query)
        {
            Source = source;
            Query = query;
        }
    }

    public class BelmetraIpc
    {
        public const string COMMAND_SETTINGS = "settings";

        /// <summary>
        /// When false, every request starts belmetra.exe and never tries the pipe.
        /// </summary>
        public static bool UseDirectPipe = true;

        static string PipeName
        {
            get
            {
                // The user's SID makes the pipe name unique per Windows account, so requests reach
                // this user's instance; when no SID is available, the user name with backslashes
                // replaced is used instead.
                using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
                string userId = identity.User?.Value
                    ?? Environment.UserName.Replace('\\', '_');
                return "Belmetra_SI_Pipe_belmetra_InstanceIPC_" + userId;
            }
        }

        /// <summary>
        /// Writes the command-line args directly to the running instance's named pipe,
        /// bypassing process creation entirely.
        /// </summary>
        /// <returns>True on success; false if the pipe is unavailable (caller should fall back).</returns>
        private static bool TrySendViaPipe(string[] args)
        {
            try
            {
                // Opens a write-only connection; with no instance listening, Connect throws after
                // its timeout, the catch logs the error and the method returns false.
                using var client = new System.IO.Pipes.NamedPipeClientStream(
                    ".", PipeName, System.IO.Pipes.PipeDirection.Out);
                // 1s timeout: the instance is already running, so it should be ready immediately.
                client.Connect(1000);
                WriteArgs(client, args);
                return true;
            }
            catch (Exception ex)
            {
                // Fall back with a trail for debugging, rather than swallowing the cause silently.
                Log.Error("BelmetraIpc: direct pipe send failed, falling back to RunBelmetra", ex);
                return false;
            }
        }

        /// <summary>
        /// Writes one message as the running instance reads it.
        /// </summary>
        public static void WriteArgs(Stream pipe, string[] args)
        {
            // Arguments are joined with NUL characters and encoded as UTF-8. The 4-byte length
            // prefix comes from BitConverter in the machine's byte order, so the reader must
            // frame the message the same way. For example, ["--query=x"] gives a 9-byte
            // payload after a prefix holding 9.
            byte[] payload = Encoding.UTF8.GetBytes(string.Join("\0", args));
            byte[] lengthPrefix = BitConverter.GetBytes(payload.Length);
            pipe.Write(lengthPrefix, 0, lengthPrefix.Length);
            pipe.Write(payload, 0, payload.Length);
            pipe.Flush();
        }

        public class BelmetraParams
        {
            public string? Query { get; set; }
            public string? From { get; set; }
            public string? To { get; set; }
            public string? Exclude { get; set; }
            public string? Subject { get; set; }
            public string? Command { get; set; }

            public BelmetraParams(string[] args)
            {
                string? query;

                // parse belmetra:// syntax for old plugin compatibility
                foreach (var arg in args)
                {
                    if (arg.StartsWith("belmetra://", StringComparison.OrdinalIgnoreCase))
                    {
                        this.Query = Uri.UnescapeDataString(arg[11..]);
                        break;
                    }
                }

                query = ParseArgs(args, "query");
                if (!string.IsNullOrEmpty(query))
                    this.Query = query;

                From = ParseArgs(args, "from");
                To = ParseArgs(args, "to");
                Subject = ParseArgs(args, "subject");
                Exclude = ParseArgs(args, "ex");
                Command = ParseArgs(args, "cmd");
            }

            /// <summary>
            /// XmlSerializer needs this public parameterless constructor to rebuild instances in
            /// FromByteArray.
            /// </summary>
            public BelmetraParams() { }
            public BelmetraParams(string query) { Query = query; }

            private static string? ParseArgs(string[] args, string arg)
            {
                foreach (var a in args)
                {
                    // Matching ignores case and the first matching argument wins. The slice skips
                    // the two dashes, the name and the "=": with "--from=x", the name from has 4
                    // letters, so the value starts at index 7. The &quot; and &bslash; escapes
                    // made by Base.Escape are then undone.
                    if (a.StartsWith("--" + arg + "=", StringComparison.OrdinalIgnoreCase))
                        return a[(arg.Length + 3)..]
                            .Replace("&quot;", "\"")
                            .Replace("&bslash;", @"\");
                }
                return null;
            }

            public override string ToString()
            {
                return "query " + Query + " from " + From + " to" + To + " subject" + Subject + "exclude " + Exclude;
            }

            public byte[] ToByteArray()
            {
                // XmlSerializer writes the public read/write properties, so all six fields survive
                // the round trip through FromByteArray.
                var serializer = new XmlSerializer(typeof(BelmetraIpc.BelmetraParams));
                using var ms = new MemoryStream();
                serializer.Serialize(ms, this);
                return ms.ToArray();
            }

            public static BelmetraParams? FromByteArray(byte[] data)
            {
                // Null or empty input gives null; malformed XML makes Deserialize throw.
                if (data == null || data.Length == 0)
                    return null;

                var serializer = new XmlSerializer(typeof(BelmetraIpc.BelmetraParams));
                using var ms = new MemoryStream(data);
                return (BelmetraIpc.BelmetraParams)serializer.Deserialize(ms)!;
            }

            internal static BelmetraParams withSubject(string topic)
            {
                return new BelmetraParams { Subject = topic };
            }

            internal static BelmetraParams withQuery(string query)
            {
                return new BelmetraParams { Query = query };
            }

            internal static BelmetraParams withConversation(string sender, string to, string exclude)
            {
                return new BelmetraParams { From = sender, To = to, Exclude = exclude };
            }
        }

        public static event EventHandler? Search;

        public void ExecuteSearch(Source source, string query)
        {
            Task.Run(() =>
            {
                ExecuteSearchCmd(query);
                // The event fires after the handoff returns, whether or not the pipe write or
                // process start succeeded, and it runs on a thread pool thread, so UI handlers
                // must marshal back to the dispatcher.
                Search?.Invoke(this, new SearchEventArgs(source, query));
            });
        }

        public void ExecuteSearchWithTopic(Source source, string topic)
        {
            Task.Run(() =>
            {
                ExecuteSearchWithTopicCmd(topic);
                // Topic and conversation searches report an empty query in the event.
                Search?.Invoke(this, new SearchEventArgs(source, ""));
            });
        }

        public void ExecuteSearchWithConversation(Source source, string sender, List<string> to, string exclude)
        {
            Task.Run(() =>
            {
                try
                {
                    // Null or empty recipients are dropped before joining, e.g. ["a@x", "", "b@x"]
                    // becomes "a@x,b@x".
                    var toString = string.Join(",", to.Where(item => !string.IsNullOrEmpty(item)));
                    ExecuteSearchWithConversationCmd(sender, toString, exclude);
                }
                catch (Exception ex)
                {
                    Log.Error("Error in ExecuteSearchWithConversation", ex);
                }
                Search?.Invoke(this, new SearchEventArgs(source, ""));
            });
        }

        static void ExecuteSearchCmd(string query)
        {
            // On the pipe each argument is its own NUL-separated element, so no quotes are added;
            // the process fallback wraps the value in quotes instead.
            if (UseDirectPipe &&
                TrySendViaPipe(new[] { "--query=" + Base.Escape(query) }))
                return;
            Base.RunBelmetra("--query=\"" + Base.Escape(query) + "\" ");
        }

        static void ExecuteSearchWithTopicCmd(string topic)
        {
            // The topic is first reduced by Base.GetSubject, so "RE: Budget" is sent as "Budget"
            // on either path.
            if (UseDirectPipe &&
                TrySendViaPipe(new[] { "--subject=" + Base.Escape(Base.GetSubject(topic)) }))
                return;
            Base.RunBelmetra("--subject=\"" + Base.Escape(Base.GetSubject(topic)) + "\" ");
        }

        static void ExecuteSearchWithConversationCmd(string sender, string to, string exclude)
        {
            if (UseDirectPipe &&
                TrySendViaPipe(new[]
                {
                    "--from="    + Base.Escape(sender),
                    "--to="      + Base.Escape(to),
                    "--ex="      + Base.Escape(exclude)
                }))
                return;
            Base.RunBelmetra($"--from=\"{Base.Escape(sender)}\" --to=\"{Base.Escape(to)}\" --ex=\"{Base.Escape(exclude)}\" ");
        }

        public void ExecuteSettings()
        {
            Task.Run(() => { ExecuteSettingsCmd(); });
        }

        void ExecuteSettingsCmd()
        {
            // Uses the same pipe-then-process order with the fixed argument "--cmd=settings",
            // which BelmetraParams reads into Command.
            if (UseDirectPipe && TrySendViaPipe(new[] { "--cmd=settings" }))
                return;
            Base.RunBelmetra("--cmd=settings");
        }
    }
}
