/*
 * End-to-end tests of the Tester service through the Site helpers. Each test queues scenarios,
 * mostly Wait, and checks the JSON or SOAP reply, the log text and the Metrics row. Tests that
 * read the log note its length first and search only the text appended after it, so entries from
 * earlier runs do not count. Site.cs disables test parallelization for the assembly, since batches
 * and the log are server state that all tests share.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace Service.Tests
{
    public class TesterTests
    {
        /// <summary>
        /// SOAP parameters for a Run of Wait with milliseconds 10, the same shape as the JSON
        /// configuration.
        /// </summary>
        private const string waitSoap = "<parameters><Scenario>Wait</Scenario><Configuration><NameValue><Name>milliseconds</Name><Value>10</Value></NameValue></Configuration></parameters>";

        [Fact]
        public void StartFindsTheScenariosAndLogs()
        {
            Assert.Contains("<html><body>YAY</body></html>", Site.Get());
            var log = Site.Log();
            // The path assumes the site's bin folder is deployed under /var/www/html.
            Assert.Contains("Searching /var/www/html/bin/ScenarioExample.dll for Scenarios...", log);
            Assert.Contains("App Started on " + Dns.GetHostName(), log);
        }

        [Fact]
        public void RunStampsItsMetricsRowThroughJsonAndSoap()
        {
            var info = Site.Run("Wait", null, Site.Milliseconds(500));
            Assert.True((bool)info["WasQueued"]);
            var id = (long)info["TaskId"];
            var row = Site.EndedMetric(id);
            // A 500 ms wait must separate StartedOn from EndedOn by at least 500 ms, which shows
            // the row is stamped before and after the run itself.
            Assert.True(DateTime.Parse(row[1]) - DateTime.Parse(row[0]) >= TimeSpan.FromMilliseconds(500));
            // An empty Exception column marks a run that finished without throwing.
            Assert.Equal(string.Empty, row[2]);

            Assert.Equal("true", Site.Soap("Run", waitSoap, "WasQueued"));
            // A later Run gets a larger TaskId than the JSON run above, because the row ids keep
            // increasing.
            Assert.True(long.Parse(Site.Soap("Run", waitSoap, "TaskId")) > id);
        }

        [Fact]
        public void UnknownScenarioAndRefusedConfigurationAreLoggedAndEndTheirRow()
        {
            // The Guid suffix makes the name unique, so the log line found below cannot come from
            // an earlier run.
            var unknown = "Nope" + Guid.NewGuid().ToString("N");
            // The test waits for the row to end before reading the log, so by then the run has
            // finished its logging.
            Site.EndedMetric((long)Site.Run(unknown, null, "[]")["TaskId"]);
            Assert.Contains("Unknown scenario " + unknown, Site.Log());

            var before = Site.Log().Length;
            // "soon" fails int.TryParse, so Wait's Configure returns false.
            Site.EndedMetric((long)Site.Run("Wait", null, "[{\"Name\":\"milliseconds\",\"Value\":\"soon\"}]")["TaskId"]);
            Assert.Contains("Error in configuration for scenario Wait", Site.Log().Substring(before));
        }

        [Fact]
        public void FailingScenarioIsRetriedOnlyWhenConfigured()
        {
            var before = Site.Log().Length;
            // WaitOne accepts -1 as its only negative timeout, so -5 makes Wait's Run throw
            // ArgumentOutOfRangeException on every attempt.
            Site.EndedMetric((long)Site.Run("Wait", null, Site.Milliseconds(-5))["TaskId"]);
            var log = Site.Log().Substring(before);
            Assert.Single(Regex.Matches(log, "Exception running Wait"));
            Assert.DoesNotContain("Retrying scenario", log);

            before = Site.Log().Length;
            Site.EndedMetric((long)Site.Run("Wait", null, "[{\"Name\":\"milliseconds\",\"Value\":\"-5\"},{\"Name\":\"retryOnException\",\"Value\":\"true\"},{\"Name\":\"retryOnExceptionTimes\",\"Value\":\"2\"}]")["TaskId"]);
            log = Site.Log().Substring(before);
            // With retryOnExceptionTimes 2 there is one first attempt plus two retries: 2 retry
            // lines and 3 exceptions.
            Assert.Equal(2, Regex.Matches(log, "Retrying scenario Wait").Count);
            Assert.Equal(3, Regex.Matches(log, "Exception running Wait").Count);
        }

        [Fact]
        public void NamedBatchIsCountedCancelledAndRenewed()
        {
            var batch = "batch-" + Guid.NewGuid().ToString("N");
            var other = "other-" + Guid.NewGuid().ToString("N");
            // -1 makes Wait block until its batch is cancelled, so the Backlog stays at 1 until
            // the cancel.
            var id = (long)Site.Run("Wait", batch, Site.Milliseconds(-1))["TaskId"];
            Site.Run("Wait", other, Site.Milliseconds(-1));
            Site.WaitFor(() => (int)Site.Post("GetNamedBatchStatus", batch)["Backlog"] == 1);
            Site.WaitFor(() => (int)Site.Post("GetNamedBatchStatus", other)["Backlog"] == 1);

            Assert.Equal("Cancellation initiated...", (string)Site.Post("CancelNamedBatch", batch)["Message"]);
            // A second cancel while the first is still in progress gets a different message and
            // starts nothing new.
            Assert.Equal("Cancellation already in progress...", (string)Site.Post("CancelNamedBatch", batch)["Message"]);
            Site.WaitFor(() => (int)Site.Post("GetNamedBatchStatus", batch)["Backlog"] == 0);
            // The cancelled run's row still gets EndedOn, so this returns instead of timing out.
            Site.EndedMetric(id);
            var aborted = Site.Run("Wait", batch, Site.Milliseconds(10));
            Assert.Equal("Cancellation in progress -> aborting Wait", (string)aborted["Message"]);
            // While the batch is cancelled a new Run is not queued and gets no TaskId.
            Assert.Null(aborted["TaskId"]);
            // Cancelling one named batch leaves the other batch's waiting run untouched.
            Assert.Equal(1, (int)Site.Post("GetNamedBatchStatus", other)["Backlog"]);

            var renewed = Site.Post("NewNamedBatch", batch);
            Assert.Equal("New batch created", (string)renewed["Message"]);
            Assert.Equal("NewBatch -> " + batch, (string)renewed["Scenario"]);
            Assert.True((bool)Site.Run("Wait", batch, Site.Milliseconds(10))["WasQueued"]);
            // Cancelling the other batch releases its endless Wait so it does not linger into
            // later tests.
            Site.Post("CancelNamedBatch", other);
        }

        [Fact]
        public void DefaultBatchIsCountedCancelledAndRenewed()
        {
            // The default batch is the one every null-batch Run in the other tests uses, so it
            // must be renewed even if an assertion here fails.
            try
            {
                var id = (long)Site.Run("Wait", null, Site.Milliseconds(-1))["TaskId"];
                Site.WaitFor(() => (int)Site.Post("GetBatchStatus")["Backlog"] == 1);
                Assert.Equal("Cancellation initiated...", (string)Site.Post("CancelBatch")["Message"]);
                Site.WaitFor(() => (int)Site.Post("GetBatchStatus")["Backlog"] == 0);
                Site.EndedMetric(id);
                // A run on the cancelled default batch is not queued, so it has no TaskId.
                Assert.Null(Site.Run("Wait", null, Site.Milliseconds(10))["TaskId"]);
            }
            finally
            {
                Assert.Equal("NewBatch -> default", (string)Site.Post("NewBatch")["Scenario"]);
            }
            Assert.True((bool)Site.Run("Wait", null, Site.Milliseconds(10))["WasQueued"]);
        }

        [Fact]
        public void SayHelloNamesTheHostThroughJsonAndSoap()
        {
            var expected = new Regex("^" + Regex.Escape(Dns.GetHostName()) + @" - \d+\.\d+\.\d+\.\d+ - Says Hello$");
            Assert.Matches(expected, (string)Site.Post("SayHello")["Message"]);
            Assert.Matches(expected, Site.Soap("SayHello", string.Empty, "Message"));
        }

        [Fact]
        public void SetScreenshotLevelIsTaken()
        {
            var before = Site.Log().Length;
            // "2" is ScreenshotLevel.All's value, and the method replies with an empty body, which
            // Post turns into null.
            Assert.Null(Site.Post("SetScreenshotLevel", "2"));
            Assert.Contains("Setting screenshot level All", Site.Log().Substring(before));
        }
    }
}
