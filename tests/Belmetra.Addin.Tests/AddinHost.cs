/*
 * Test base for the add-in. Each test gets a fresh temp folder holding a fake belmetra.exe, a
 * shell script that appends its arguments to handoffs.txt. The machine-wide InstallFolder value
 * points at that folder, and the user's Belmetra key is removed so the search history starts
 * empty. Start connects the add-in through OutlookHost.Program.Connect and takes the one Outlook
 * form. The helpers find toolbar and ribbon controls, and AssertHandedOver polls the file for an
 * expected argument line. Because every test rewrites the same registry keys, test parallelization
 * is switched off for the assembly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using AddinExpress.MSO;
using AddinExpress.OL;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Belmetra.Addin.Tests
{
    /// <summary>
    /// Joins the add-in as the example host does, with an empty search history and a belmetra.exe
    /// script in InstallFolder that records each handoff.
    /// </summary>
    public abstract class AddinHost : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder, and with it
        /// its own script and handoff file.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "belmetra-test-" + Guid.NewGuid().ToString("N"));
        readonly string handoffs;
        /// <summary>
        /// Captured before a test can pass --culture, so Dispose can put the thread's UI culture
        /// back.
        /// </summary>
        readonly System.Globalization.CultureInfo culture = Thread.CurrentThread.CurrentUICulture;

        protected AddinModule Module;
        protected ADXOlForm1 Form;

        protected AddinHost()
        {
            Directory.CreateDirectory(folder);
            handoffs = Path.Combine(folder, "handoffs.txt");
            var script = Path.Combine(folder, "belmetra.exe");
            File.WriteAllText(script, "#!/bin/sh\necho \"$*\" >> '" + handoffs + "'\n");
            Process.Start("chmod", "+x " + script).WaitForExit();
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Belmetra\Desktop", "InstallFolder", folder);
            // false means no exception when the key is absent, which is the case on a first run.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Belmetra\Desktop", false);
        }

        protected void Start(params string[] args)
        {
            Module = OutlookHost.Program.Connect(args);
            // Single throws unless the module's container holds exactly one forms collection item.
            Form = (ADXOlForm1)Module.GetContainer().Components.OfType<ADXOlFormsCollectionItem>().Single().GetCurrentForm();
        }

        protected ToolStripItem Toolbar(string name) => Form.Controls.OfType<ToolStrip>().Single().Items[name];

        protected ToolStripComboBox SearchBox => (ToolStripComboBox)Toolbar("cbSearch");

        protected T Ribbon<T>(string caption) where T : ADXRibbonControl =>
            Module.GetContainer().Components.OfType<T>().Single(c => c.Caption == caption);

        /// <summary>Waits for belmetra.exe to be started with these arguments.</summary>
        protected void AssertHandedOver(string arguments)
        {
            // The handoff runs in another process, so this polls up to 100 times at 100 ms, about
            // 10 seconds. The Assert below then reports the lines found when the expected one
            // never came.
            for (int i = 0; i < 100 && !(File.Exists(handoffs) && File.ReadAllLines(handoffs).Contains(arguments)); i++)
                Thread.Sleep(100);
            Assert.Contains(arguments, File.Exists(handoffs) ? File.ReadAllLines(handoffs) : new string[0]);
        }

        public void Dispose()
        {
            Thread.CurrentThread.CurrentUICulture = culture;
            Form?.Dispose();
            Module?.Dispose();
        }
    }
}
