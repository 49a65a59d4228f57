/*
 * Drives the add-in's toolbar, ribbon buttons and search boxes the way a user would. Each test
 * checks the argument line handed to the fake belmetra.exe, and some also check the saved search
 * history and the localized texts. The arguments to Start describe what the host has selected:
 * --mail or --appointment with --subject, plus --from and --user.
 */
using System.IO;
using System.Reflection;
using AddinExpress.MSO;
using galvetia;
using Microsoft.Win32;
using Xunit;

namespace Belmetra.Addin.Tests
{
    public class AddinJobsTests : AddinHost
    {
        [Fact]
        public void ToolbarSearchIsSavedHandedOverAndRefillsTheDropdown()
        {
            Start();
            SearchBox.Text = "budget 2025";
            Toolbar("btnSearch").PerformClick();

            AssertHandedOver("--query=budget 2025");
            // The query is saved to the registry history as its newest entry and also becomes the
            // first dropdown entry.
            Assert.Equal("budget 2025", SearchHistory.GetAllQueriesFromRegistry()[0]);
            Assert.Equal("budget 2025", SearchBox.Items[0]);
        }

        [Fact]
        public void ToolbarSearchIsHandedOverWhenBelmetraFillsItsErrorOutput()
        {
            var script = Path.Combine((string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Belmetra\Desktop", "InstallFolder", null), "belmetra.exe");
            // Inserts a line after the shebang that writes 200000 zero bytes to stderr before the
            // arguments are recorded. The handoff must still show up even though the child first
            // fills its error output.
            File.WriteAllText(script, File.ReadAllText(script).Replace("#!/bin/sh\n", "#!/bin/sh\nhead -c 200000 /dev/zero >&2\n"));
            Start();
            SearchBox.Text = "noisy";
            Toolbar("btnSearch").PerformClick();

            AssertHandedOver("--query=noisy");
        }

        [Fact]
        public void ToolbarDefaultTextCountsAsAnEmptyQuery()
        {
            Start();
            // Nothing is typed, so the box still holds its default text (in German "Suchen...",
            // see the last test). It is handed over as an empty query, not as that text.
            Toolbar("btnSearch").PerformClick();

            AssertHandedOver("--query=");
        }

        [Fact]
        public void PickingARecentSearchRunsItAgain()
        {
            // Saved before Start so that the dropdown loads it as entry 0.
            SearchHistory.SaveSearchQueryToRegistry("old offer");
            Start();
            SearchBox.SelectedIndex = 0;
            // WinForms raises SelectionChangeCommitted only for a user's pick, not when
            // SelectedIndex is set in code. So the protected raiser is called through reflection
            // on the inner ComboBox.
            typeof(System.Windows.Forms.ComboBox).GetMethod("OnSelectionChangeCommitted", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(SearchBox.ComboBox, new object[] { System.EventArgs.Empty });

            AssertHandedOver("--query=old offer");
        }

        [Fact]
        public void ToolbarTopicHandsOverTheMailSubjectWithoutPrefixes()
        {
            // "RE: AW: Budget" becomes "Budget": each stacked prefix is removed, the German AW as
            // well as RE.
            Start("--mail", "--subject", "RE: AW: Budget", "--from", "a@example.com");
            Toolbar("btnTopic").PerformClick();

            AssertHandedOver("--subject=Budget");
        }

        [Fact]
        public void RibbonTopicHandsOverTheAppointmentSubject()
        {
            // FW: is stripped from an appointment's subject too, the same way as from mail.
            Start("--appointment", "--subject", "FW: Offsite");
            Ribbon<ADXRibbonButton>("Topic").RaiseClick(false);

            AssertHandedOver("--subject=Offsite");
        }

        [Fact]
        public void TopicWithNothingSelectedIsAnEmptySearch()
        {
            Start();
            // With no item selected, Topic falls back to an empty query instead of a --subject.
            Toolbar("btnTopic").PerformClick();

            AssertHandedOver("--query=");
        }

        [Fact]
        public void ToolbarConversationHandsOverTheCurrentUser()
        {
            Start("--appointment", "--subject", "Offsite", "--user", "me@example.com");
            Toolbar("btnConversation").PerformClick();

            // For an appointment, --from and --to are handed over empty and --ex carries the
            // current user's address.
            AssertHandedOver("--from= --to= --ex=me@example.com");
        }

        [Fact]
        public void RibbonConversationReachesTheForm()
        {
            Start("--user", "boss@example.com");
            // The ribbon button must reach the same form handler as the toolbar button; here no
            // item is selected.
            Ribbon<ADXRibbonButton>("Conversation").RaiseClick(false);

            AssertHandedOver("--from= --to= --ex=boss@example.com");
        }

        [Fact]
        public void RibbonSearchBoxSearchesAndFillsItsHistory()
        {
            Start();
            var box = Ribbon<ADXRibbonComboBox>("Search");
            // RaiseChange sets Text and then fires OnChange. The box's first item then carries the
            // query as its caption.
            box.RaiseChange("quarterly report");

            AssertHandedOver("--query=quarterly report");
            Assert.Equal("quarterly report", box.Items[0].Caption);
        }

        [Fact]
        public void RibbonBelmetraButtonSearchesTheRibbonText()
        {
            Start();
            // Only Text is set, so no OnChange fires; the Belmetra button reads the box's text
            // itself.
            Ribbon<ADXRibbonComboBox>("Search").Text = "invoices";
            Ribbon<ADXRibbonButton>("Belmetra").RaiseClick(false);

            AssertHandedOver("--query=invoices");
        }

        [Fact]
        public void RibbonOptionsOpensTheSettings()
        {
            Start();
            Ribbon<ADXRibbonButton>("Options").RaiseClick(false);

            AssertHandedOver("--cmd=settings");
        }

        [Fact]
        public void GermanUiCultureGivesGermanTexts()
        {
            // Dispose restores the UI culture that this switches.
            Start("--culture", "de-DE");

            Assert.Equal("Konversation", Toolbar("btnConversation").Text);
            Assert.Equal("Thema", Toolbar("btnTopic").Text);
            Assert.Equal("Suchen...", SearchBox.Text);
            Assert.Equal("Suchen...", Ribbon<ADXRibbonComboBox>("Search").Text);
        }
    }
}
