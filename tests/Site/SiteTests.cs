/*
 * Starts the sample web site as a separate process through its run-site script and drives it over
 * HTTP the way a browser would, reading the HTML with regular expressions and posting forms back
 * together with their hidden fields. RunningSite is a collection fixture, so one site serves every
 * test in the Site collection. The tests that stop or kill parts of it start it again before they
 * return. Entries added by one test stay in the database for the others, so each test uses names
 * of its own.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace GarvaNia.Tests.Site
{
    /// <summary>
    /// The sample site, started the README's way by run-site, over a SampleDatabase.mdf that the site
    /// copies from a read-only template.
    /// </summary>
    public sealed class RunningSite : IDisposable
    {
        /// <summary>
        /// Every path hangs off the repository directory, so the tests depend on that layout.
        /// </summary>
        private static readonly string SiteDirectory = Path.Combine(SqlServerStandIn.RepositoryDirectory, "003_GarvaNiaEnterpriseLibrarySampleW");

        public static readonly string DatabaseFileName = Path.Combine(SiteDirectory, "src", "App_Data", "SampleDatabase.mdf");

        private static readonly string TemplateFileName = Path.Combine(SiteDirectory, "src", "App_Data", "SampleDatabaseTemplate.mdf");

        private Process _process;

        public RunningSite()
        {
            // Deleting the database makes the site start from its template; the template is
            // read-only during this first start, so the copy can be shown to come out writable,
            // and the attribute is cleared again even if starting fails.
            File.Delete(DatabaseFileName);
            File.SetAttributes(TemplateFileName, File.GetAttributes(TemplateFileName) | FileAttributes.ReadOnly);
            try
            {
                Start();
            }
            finally
            {
                File.SetAttributes(TemplateFileName, File.GetAttributes(TemplateFileName) & ~FileAttributes.ReadOnly);
            }
        }

        public string Url { get; private set; }

        public void Start()
        {
            // Both ports are chosen afresh on each start, so Url can change across a restart.
            int sitePort = SqlServerStandIn.FreePort(), fastCgiPort = SqlServerStandIn.FreePort();
            // UseShellExecute must be false for EnvironmentVariables to reach the process.
            var startInfo = new ProcessStartInfo(Path.Combine(SiteDirectory, "run-site")) { UseShellExecute = false };
            startInfo.EnvironmentVariables["SITE_PORT"] = sitePort.ToString();
            startInfo.EnvironmentVariables["FASTCGI_PORT"] = fastCgiPort.ToString();
            _process = Process.Start(startInfo);
            Url = "http://127.0.0.1:" + sitePort + "/";
            // Waiting for the port and then fetching the page means Start returns only once a page
            // can actually be served.
            SqlServerStandIn.WaitForPort(sitePort);
            Get();
        }

        public void Stop()
        {
            // run-site stops the stand-in, the FastCGI server and nginx when it is interrupted.
            Process.Start("kill", "-INT " + _process.Id).WaitForExit();
            // kill is awaited first, so the signal has been sent before the script's own exit is
            // awaited.
            _process.WaitForExit();
        }

        public string Get()
        {
            // Failures are retried half a second apart; attempts 0 to 59 are caught, so the 61st
            // failure, after roughly 30 seconds, lets the WebException through.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using (var client = new WebClient { Encoding = Encoding.UTF8 })
                    {
                        return client.DownloadString(Url);
                    }
                }
                catch (WebException) when (attempt < 60)
                {
                    // nginx answers 502 until the FastCGI server listens.
                    Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// Posts the page back with its hidden fields and the given fields, as a browser's button does.
        /// </summary>
        public string PostBack(string page, NameValueCollection fields)
        {
            // Copies every hidden input, HTML-decoded, into the fields and overwrites any field of
            // the same name, so the page state goes back with the postback; the pattern expects
            // the attributes in the order type, name, id, value.
            foreach (Match hidden in Regex.Matches(page, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]*\" value=\"([^\"]*)\""))
            {
                fields[hidden.Groups[1].Value] = WebUtility.HtmlDecode(hidden.Groups[2].Value);
            }
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                // UploadValues posts the fields form-encoded to Url, and the response bytes are
                // decoded as UTF-8.
                return Encoding.UTF8.GetString(client.UploadValues(Url, fields));
            }
        }

        public string AddEntry(string name, string phoneNumber)
        {
            string page = Get();
            // Captures everything in the button's name up to and including the last '$' before
            // AddEntryButton; the text boxes share that prefix.
            string prefix = Regex.Match(page, "name=\"([^\"]*\\$)AddEntryButton\"").Groups[1].Value;
            return PostBack(page, new NameValueCollection
            {
                { prefix + "NameTextBox", name },
                { prefix + "PhoneNumberTextBox", phoneNumber },
                { prefix + "AddEntryButton", "Add" },
            });
        }

        public string UpdateEntry(string name, string phoneNumber)
        {
            string page = Get();
            // Singleline lets .*? cross lines, and because it is lazy it stops at the first
            // PhoneNumberTextBox after the cell holding name, so the prefix belongs to that
            // entry's row.
            string prefix = Regex.Match(page, "<td>" + Regex.Escape(name) + "</td>.*?name=\"([^\"]*\\$)PhoneNumberTextBox\"", RegexOptions.Singleline).Groups[1].Value;
            return PostBack(page, new NameValueCollection
            {
                { prefix + "PhoneNumberTextBox", phoneNumber },
                { prefix + "UpdateEntryButton", "Update" },
            });
        }

        public static string PhoneNumberOf(string page, string name)
        {
            // Reads the value of the first text input after the name's cell; it gives an empty
            // string when the name is not on the page.
            return Regex.Match(page, "<td>" + Regex.Escape(name) + "</td>\\s*<td><input type=\"text\" value=\"([^\"]*)\"").Groups[1].Value;
        }

        public void Dispose()
        {
            Stop();
        }
    }

    /// <summary>
    /// Ties RunningSite to the Site collection, so xUnit creates it once for the collection's tests
    /// and disposes it after them.
    /// </summary>
    [CollectionDefinition("Site")]
    public class SiteCollection : ICollectionFixture<RunningSite>
    {
    }

    [Collection("Site")]
    public class SiteTests
    {
        private readonly RunningSite _site;

        public SiteTests(RunningSite site)
        {
            _site = site;
        }

        [Fact]
        public void AtStartTheTemplateIsCopiedWritableAndKeptAcrossRestarts()
        {
            Assert.True(File.Exists(RunningSite.DatabaseFileName));
            // Masking with ReadOnly checks that only this bit is clear on the copy, although the
            // template was read-only when it was copied.
            Assert.Equal((FileAttributes)0, File.GetAttributes(RunningSite.DatabaseFileName) & FileAttributes.ReadOnly);

            // The entry must still be listed after the restart, because Start, unlike the
            // constructor, keeps the existing database file.
            _site.AddEntry("restart kept", "1");
            _site.Stop();
            _site.Start();
            Assert.Contains("<td>restart kept</td>", _site.Get());
        }

        [Fact]
        public void ADatabaseFailureReachesThePageAndTheSiteGoesOn()
        {
            // Kills the process whose command line matches the pattern, which this test takes to
            // be the site's database server.
            Process.Start("pkill", "-f \"SqlServer.dll 14330\"").WaitForExit();
            try
            {
                // A plain request without Get's retries: the site must answer 500 with
                // SqlException in the body.
                var failure = Assert.Throws<WebException>(() => new WebClient().DownloadString(_site.Url));
                Assert.Equal(HttpStatusCode.InternalServerError, ((HttpWebResponse)failure.Response).StatusCode);
                Assert.Contains("SqlException", new StreamReader(failure.Response.GetResponseStream()).ReadToEnd());
            }
            finally
            {
                // The site is restarted in every case, so the tests after this one find it
                // serving.
                _site.Stop();
                _site.Start();
            }
        }

        [Fact]
        public void AddEntryAddsOne()
        {
            string page = _site.AddEntry("added", "555-0100");
            Assert.Equal("555-0100", RunningSite.PhoneNumberOf(page, "added"));
        }

        [Fact]
        public void TheListShowsTheEntriesOrderedByName()
        {
            // Added out of order and in mixed case; the expected order a, B, c means the list
            // ignores case when sorting.
            _site.AddEntry("order c", "3");
            _site.AddEntry("order a", "1");
            _site.AddEntry("ORDER B", "2");
            string page = _site.Get();
            int a = page.IndexOf("<td>order a</td>"), b = page.IndexOf("<td>ORDER B</td>"), c = page.IndexOf("<td>order c</td>");
            Assert.True(a >= 0 && a < b && b < c);
        }

        [Fact]
        public void UpdateEntryChangesOneEntrysPhoneNumber()
        {
            _site.AddEntry("update me", "old");
            _site.AddEntry("leave me", "old");
            // Both entries start with the same number, so the unchanged one shows that only the
            // named row was updated.
            string page = _site.UpdateEntry("update me", "new");
            Assert.Equal("new", RunningSite.PhoneNumberOf(page, "update me"));
            Assert.Equal("old", RunningSite.PhoneNumberOf(_site.Get(), "leave me"));
        }
    }
}
