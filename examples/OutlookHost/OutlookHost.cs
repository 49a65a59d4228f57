// Example host: plays Outlook's part for the add-in. It builds an Outlook session whose explorer
// selection holds the one item described on the command line, creates the add-in's module,
// connects it to that session, and shows the module's ribbon tab above the toolbar form that the
// forms manager created.
//
//   OutlookHost.exe [--mail | --appointment] [--subject S] [--from ADDRESS] [--from-type SMTP|EX]
//                   [--from-smtp SMTP] [--to ADDRESS]... [--user ADDRESS] [--culture de-DE]
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using AddinExpress.MSO;
using AddinExpress.OL;
using Belmetra;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookHost
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Application.Run(CreateWindow(Connect(args)));
        }

        /// <summary>Builds the session that the command line describes and connects a new AddinModule to it.</summary>
        public static AddinModule Connect(params string[] args)
        {
            var options = Parse(args);
            if (options.TryGetValue("culture", out var culture))
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture[0]);
            }
            var application = CreateSession(options);
            var explorer = new Outlook.Explorer();
            var item = CreateItem(options, application.Session);
            if (item != null)
            {
                explorer.Selection.Items.Add(item);
            }

            var module = new AddinModule();
            module.ConnectToHost(application, explorer);
            return module;
        }

        static Dictionary<string, List<string>> Parse(string[] args)
        {
            var options = new Dictionary<string, List<string>>();
            for (int i = 0; i < args.Length; i++)
            {
                if (!args[i].StartsWith("--")) continue;
                var name = args[i].Substring(2);
                if (!options.ContainsKey(name)) options[name] = new List<string>();
                if (i + 1 < args.Length && !args[i + 1].StartsWith("--")) options[name].Add(args[++i]);
            }
            return options;
        }

        static string Option(Dictionary<string, List<string>> options, string name, string fallback = null)
        {
            return options.TryGetValue(name, out var values) && values.Count > 0 ? values[0] : fallback;
        }

        static Outlook.Application CreateSession(Dictionary<string, List<string>> options)
        {
            var application = new Outlook.Application();
            var session = application.Session;
            var user = Option(options, "user", "me@example.com");
            session.CurrentUser = new Outlook.Recipient(session, user)
            {
                AddressEntry = new Outlook.AddressEntry { Name = user, Address = user, Type = "SMTP" }
            };
            var smtp = Option(options, "from-smtp");
            if (smtp != null)
            {
                // The sender as Exchange knows it: its X.500 address resolves to this SMTP address.
                var from = Option(options, "from");
                session.AddressEntries.Add(new Outlook.AddressEntry
                {
                    Name = from, Address = from, Type = "EX",
                    ExchangeUser = new Outlook.ExchangeUser { PrimarySmtpAddress = smtp }
                });
            }
            return application;
        }

        static object CreateItem(Dictionary<string, List<string>> options, Outlook.NameSpace session)
        {
            var subject = Option(options, "subject", "");
            if (options.ContainsKey("appointment"))
            {
                return new Outlook.AppointmentItem { Subject = subject };
            }
            if (!options.ContainsKey("mail"))
            {
                return null;
            }
            var mail = new Outlook.MailItem
            {
                Subject = subject,
                SenderEmailAddress = Option(options, "from"),
                SenderEmailType = Option(options, "from-type", "SMTP")
            };
            foreach (var to in options.TryGetValue("to", out var values) ? values : new List<string>())
            {
                mail.Recipients.Add(new Outlook.Recipient(session, to)
                {
                    AddressEntry = new Outlook.AddressEntry { Name = to, Address = to, Type = "SMTP" }
                });
            }
            return mail;
        }

        static Form CreateWindow(AddinModule module)
        {
            var window = new Form { Text = "Outlook (example host)", Width = 960, Height = 220 };
            var ribbon = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 110, AutoScroll = true };
            var tab = module.GetContainer().Components.OfType<ADXRibbonTab>().First();
            window.Text += " - " + tab.Caption;
            foreach (var group in tab.Controls.OfType<ADXRibbonGroup>())
            {
                var box = new GroupBox { Text = group.Caption, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
                var row = new FlowLayoutPanel { Location = new Point(6, 18), AutoSize = true, WrapContents = false };
                foreach (var control in group.Controls)
                {
                    if (control is ADXRibbonButton button)
                    {
                        var b = new Button { Text = button.Caption, AutoSize = true };
                        b.Click += (s, e) => button.RaiseClick(false);
                        row.Controls.Add(b);
                    }
                    else if (control is ADXRibbonComboBox combo)
                    {
                        row.Controls.Add(CreateCombo(combo));
                    }
                }
                box.Controls.Add(row);
                ribbon.Controls.Add(box);
            }

            var form = module.GetContainer().Components.OfType<ADXOlFormsCollectionItem>().First().GetCurrentForm();
            form.TopLevel = false;
            form.FormBorderStyle = FormBorderStyle.None;
            form.Dock = DockStyle.Fill;
            window.Controls.Add(form);
            window.Controls.Add(ribbon);
            form.Show();
            return window;
        }

        static ComboBox CreateCombo(ADXRibbonComboBox combo)
        {
            var box = new ComboBox { Text = combo.Text, Width = 220 };
            void Refill()
            {
                box.Items.Clear();
                box.Items.AddRange(combo.Items.Select(i => (object)i.Caption).ToArray());
            }
            Refill();
            box.DropDown += (s, e) => Refill();
            box.SelectionChangeCommitted += (s, e) => combo.RaiseChange(box.SelectedItem?.ToString());
            box.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    combo.RaiseChange(box.Text);
                    Refill();
                }
            };
            return box;
        }
    }
}
