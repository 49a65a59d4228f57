/*
 * Tests for three add-in helpers: search history kept in the current user's registry, command-line
 * parameter parsing, and stripping reply and forward prefixes from titles. The history tests share
 * one registry key, and the constructor clears it before each test.
 */
using System.Linq;
using galvetia;
using Microsoft.Win32;
using Xunit;
using static galvetia.BelmetraIpc;

namespace Belmetra.Addin.Tests
{
    public class SearchHistoryTests
    {
        const string KeyPath = @"Software\Belmetra\Desktop";

        /// <summary>
        /// xUnit creates a new instance for every test, so this wipes the whole key tree before
        /// each one; passing false means an absent key raises no error.
        /// </summary>
        public SearchHistoryTests()
        {
            Registry.CurrentUser.DeleteSubKeyTree(KeyPath, false);
        }

        [Fact]
        public void NewestComesFirstAndADuplicateMovesToTheFront()
        {
            foreach (var q in new[] { "a", "b", "a", "c" })
                SearchHistory.SaveSearchQueryToRegistry(q);

            // Saving a, b, a, c gives newest first, and the repeated "a" moves up instead of being
            // listed twice: c, a, b.
            Assert.Equal(new[] { "c", "a", "b" }, SearchHistory.GetAllQueriesFromRegistry());
        }

        [Fact]
        public void KeepsTheNewestTwenty()
        {
            for (int i = 0; i < 25; i++)
                SearchHistory.SaveSearchQueryToRegistry("q" + i);

            var queries = SearchHistory.GetAllQueriesFromRegistry();
            // Of the 25 saves q0..q24, the oldest five are dropped, so q24 is first and q5 is
            // last.
            Assert.Equal(20, queries.Count);
            Assert.Equal("q24", queries.First());
            Assert.Equal("q5", queries.Last());
            // The raw registry array is also trimmed to 20, not just the list that is returned.
            Assert.Equal(20, ((string[])Registry.CurrentUser.OpenSubKey(KeyPath).GetValue("Queries")).Length);
        }

        [Fact]
        public void AnEntryThatDoesNotDecryptEmptiesTheListAndBlocksSaving()
        {
            // A plain-text value sits where encrypted entries are expected.
            Registry.CurrentUser.CreateSubKey(KeyPath).SetValue("Queries", new[] { "not encrypted" });

            // Reading then yields an empty list, and a later save leaves the stored value
            // unchanged.
            Assert.Empty(SearchHistory.GetAllQueriesFromRegistry());
            SearchHistory.SaveSearchQueryToRegistry("x");
            Assert.Equal(new[] { "not encrypted" }, (string[])Registry.CurrentUser.OpenSubKey(KeyPath).GetValue("Queries"));
        }
    }

    public class BelmetraParamsTests
    {
        [Fact]
        public void ReadsTheOldBelmetraUrlForm()
        {
            // The percent-encoded space is decoded.
            Assert.Equal("hello world", new BelmetraParams(new[] { "belmetra://hello%20world" }).Query);
        }

        [Fact]
        public void ReadsNamedValuesIgnoringCase()
        {
            // The leading "app.exe" has no "--" prefix and is skipped, and "QUERY" matches
            // regardless of case.
            var p = new BelmetraParams(new[] { "app.exe", "--QUERY=q", "--from=f", "--to=t", "--subject=s", "--ex=e", "--cmd=settings" });

            Assert.Equal(new[] { "q", "f", "t", "s", "e", "settings" }, new[] { p.Query, p.From, p.To, p.Subject, p.Exclude, p.Command });
        }

        [Fact]
        public void QuotesAndBackslashesSurviveEscape()
        {
            var value = @"say ""hi"" in C:\docs\";

            Assert.Equal(value, new BelmetraParams(new[] { "--query=" + Base.Escape(value) }).Query);
        }
    }

    public class GetSubjectTests
    {
        /// <summary>
        /// Prefixes are removed repeatedly and in any case: "aw:WG:  Plan" loses both prefixes and
        /// one space, leaving " Plan". A colon after an ordinary word leaves the title unchanged.
        /// </summary>
        [Theory]
        [InlineData("RE: Fw: Budget", "Budget")]
        [InlineData("aw:WG:  Plan", " Plan")]
        [InlineData("Budget", "Budget")]
        [InlineData("Call Andre: Budget", "Call Andre: Budget")]
        [InlineData("", "")]
        public void StripsReplyAndForwardPrefixes(string title, string subject)
        {
            Assert.Equal(subject, Base.GetSubject(title));
        }
    }
}
