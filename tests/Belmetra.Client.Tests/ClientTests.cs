/*
 * Tests for client services: handing a search from a second process to the first, a cookie store
 * keyed by host and port, reading policy from a JSON file, health thresholds for a store, and
 * choosing a local path or URL for a document. Each test builds its own objects. The cookie tests
 * use distinct host names because the store is static.
 */
using System.Text;
using Belmetra.Client;
using Belmetra.Client.Operations;
using Belmetra.Client.Policies;
using Xunit;
using static belmetra.Operations.StoreHealthTracker;
using static galvetia.BelmetraIpc;

namespace Belmetra.Client.Tests
{
    public class SingleInstanceManagerTests
    {
        [Fact]
        public void ASecondInstanceHandsItsSearchToTheFirst()
        {
            // The random suffix keeps this name from colliding with other runs or other tests.
            string name = "test_" + Guid.NewGuid().ToString("N");
            using var first = new SingleInstanceManager(name);
            var received = new TaskCompletionSource<string[]>();
            // The handler is attached before the claim, so arguments forwarded by the second
            // instance reach it.
            first.InstanceInvoked += args => received.TrySetResult(args);
            Assert.True(first.TryClaimFirstInstance());

            using var second = new SingleInstanceManager(name);
            Assert.False(second.TryClaimFirstInstance());
            // The subject contains quotes and a backslash, so it is escaped and then parsed again
            // on the receiving side.
            second.ForwardToFirstInstance(new[] { "--subject=" + galvetia.Base.Escape(@"Plan ""B"" in C:\x"), "--from=a@example.com" });

            // The bounded wait makes a lost handoff fail the test instead of hanging it.
            Assert.True(received.Task.Wait(TimeSpan.FromSeconds(10)));
            var parameters = new BelmetraParams(received.Task.Result);
            Assert.Equal(@"Plan ""B"" in C:\x", parameters.Subject);
            Assert.Equal("a@example.com", parameters.From);
        }
    }

    public class CookieManagerTests
    {
        [Fact]
        public void StoresPerHostAndPortAndLeavesOutAttributeNames()
        {
            // "Path" is left out while lowercase "path" is kept in the header. GetCookies below
            // lists only sid and lang.
            CookieManager.StoreCookies("https://srv.example:8443/app", new[] { ("sid", "1"), ("Path", "/"), ("path", "/x"), ("lang", "en") });

            Assert.Equal("sid=1; path=/x; lang=en", CookieManager.GetCookieHeader("https://srv.example:8443"));
            // The same host without the port has no cookies, so entries are separate per port.
            Assert.Equal("", CookieManager.GetCookieHeader("https://srv.example"));
            var cookies = CookieManager.GetCookies("https://srv.example:8443/api");
            Assert.Equal(new[] { "sid", "lang" }, cookies.Select(c => c.Name));
            // Each cookie's Domain is the bare host, without the port.
            Assert.All(cookies, c => Assert.Equal("srv.example", c.Domain));
        }

        [Fact]
        public void ClearsTheServerItWasGivenAsAUrl()
        {
            CookieManager.StoreCookies("https://clear.example:8443/app", new[] { ("sid", "1") });
            // Clearing accepts a full URL with a path, not only the origin.
            CookieManager.ClearCookies("https://clear.example:8443/app");

            Assert.Equal("", CookieManager.GetCookieHeader("https://clear.example:8443"));
        }

        [Fact]
        public void RejectsAUrlThatIsNotAbsolute()
        {
            Assert.Throws<ArgumentException>(() => CookieManager.GetCookies("srv.example/api"));
        }
    }

    public class RegistryReaderTests
    {
        [Fact]
        public void ReadsAPolicyFile()
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "{\"DisableUpdates\":true,\"Hotkey\":\"ctrlctrl\",\"ResultCount\":50}");

            var policy = new RegistryReader().Read(file);

            Assert.True(policy.DisableUpdates);
            Assert.Equal("ctrlctrl", policy.Hotkey);
            Assert.Equal(50, policy.ResultCount);
            // A key missing from the file reads as false.
            Assert.False(policy.DisableWizard);
        }
    }

    public class StoreHealthTests
    {
        /// <summary>
        /// With no calls at all the store is healthy, and two timeouts make it unhealthy. One
        /// failure among four calls makes it unhealthy, while one among five keeps it healthy.
        /// </summary>
        [Theory]
        [InlineData(0, 0, 0, true)]
        [InlineData(0, 0, 2, false)]
        [InlineData(3, 1, 0, false)]
        [InlineData(4, 1, 0, true)]
        public void HealthyUntilTwoTimeoutsOrTooManyFailures(int successes, int failures, int timeouts, bool healthy)
        {
            var health = new StoreHealth { SuccessCount = successes, FailureCount = failures, TimeoutCount = timeouts };

            Assert.Equal(healthy, health.IsHealthy);
        }
    }

    public class DocumentPathTests
    {
        [Fact]
        public void FindsTheLocalFileOrFallsBackToTheUrl()
        {
            // DocumentPath works here with a null first argument and a token that is never
            // cancelled.
            var documents = new DocumentOperations(null, CancellationToken.None);
            var file = Path.GetTempFileName();
            var folder = Path.Combine(Path.GetTempPath(), "Belmetra docs");
            // The folder name contains a space, so it is escaped inside the file URL.
            var managementUrl = "file://server/d/FILE/" + Uri.EscapeDataString(folder) + "/report.pdf";
            var webUrl = "https://srv.example/d/MAIL/42";

            Assert.Equal(file, documents.DocumentPath(new Item("1", "x.txt", "FILE", webUrl, file)));
            // With true, an item that has no local path but has a file URL resolves to the decoded
            // folder plus the file name.
            Assert.Equal(Path.Combine(folder, "report.pdf"), documents.DocumentPath(new Item("2", "report.pdf", "FILE", managementUrl, null), true));
            Assert.Equal(webUrl, documents.DocumentPath(new Item("3", "mail", "MAIL", webUrl, null)));
            // With true, a MAIL item with only a web URL yields null instead of the URL.
            Assert.Null(documents.DocumentPath(new Item("3", "mail", "MAIL", webUrl, null), true));
        }
    }
}
