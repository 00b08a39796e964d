/*
 * Test helpers that drive the deployed site over HTTP and read its log file and Metrics database
 * straight from disk, so the tests must run on the host that serves the site. Tester.aspx takes
 * form posts carrying a method name and a params string and answers with JSON, and Tester.asmx
 * takes SOAP envelopes. The static constructor holds back every helper until the page serves its
 * marker text. WaitFor polls a condition, and EndedMetric uses it to wait until a run's Metrics
 * row is stamped as ended.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Service.Tests
{
    /// <summary>
    /// The deployed site as a client reaches it: Tester.aspx, Tester.asmx, its log file and its Metrics table.
    /// </summary>
    public static class Site
    {
        public static readonly string Url = Environment.GetEnvironmentVariable("SERVICE_URL") ?? "http://localhost/";
        private const string logPath = "/var/www/html/App_Data/Service.log";
        private const string metricsPath = "/var/www/html/App_Data/Metrics.db";
        /// <summary>
        /// One shared client for all tests, and any single request is abandoned after 60 seconds.
        /// </summary>
        private static readonly HttpClient client = new HttpClient { BaseAddress = new Uri(Url), Timeout = TimeSpan.FromSeconds(60) };

        /// <summary>
        /// Runs before any member is first used, so every test starts only once the page contains
        /// YAY, and an HttpRequestException while the server is still starting counts as not yet.
        /// </summary>
        static Site()
        {
            // the first request starts mod-mono-server4 and the application
            WaitFor(() => { try { return Get().Contains("YAY"); } catch (HttpRequestException) { return false; } });
        }

        public static string Get()
        {
            // GetAwaiter().GetResult() rethrows the original exception instead of an
            // AggregateException, which is what lets the static constructor catch
            // HttpRequestException.
            return client.GetStringAsync("Tester.aspx").GetAwaiter().GetResult();
        }

        public static JsonNode Post(string method, string parameters = "")
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "method", method }, { "params", parameters } });
            var response = client.PostAsync("Tester.aspx", form).Result;
            response.EnsureSuccessStatusCode();
            var body = response.Content.ReadAsStringAsync().Result;
            // Some methods answer with an empty body, which becomes null here instead of a parse
            // error, as SetScreenshotLevel's test expects.
            return body.Length == 0 ? null : JsonNode.Parse(body);
        }

        public static JsonNode Run(string scenario, string batch, string configuration)
        {
            // Scenario and batch are quoted without escaping, configuration goes in as raw JSON,
            // and a null batch concatenates as empty, so Run("Wait", null, "[]") posts
            // {"Scenario":"Wait","LoadTestGroupUId":"","Configuration":[]}.
            return Post("Run", "{\"Scenario\":\"" + scenario + "\",\"LoadTestGroupUId\":\"" + batch + "\",\"Configuration\":" + configuration + "}");
        }

        public static string Milliseconds(int milliseconds)
        {
            // Milliseconds(500) gives [{"Name":"milliseconds","Value":"500"}], with the number as
            // a string because Wait reads it through int.TryParse.
            return "[{\"Name\":\"milliseconds\",\"Value\":\"" + milliseconds + "\"}]";
        }

        public static string Soap(string method, string body, string field)
        {
            // A SOAP 1.1 envelope whose method element is in the tempuri.org namespace, matching
            // the quoted SOAPAction header set below.
            var envelope = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
                + "<" + method + " xmlns=\"http://tempuri.org/\">" + body + "</" + method + "></soap:Body></soap:Envelope>";
            var request = new HttpRequestMessage(HttpMethod.Post, "Tester.asmx") { Content = new StringContent(envelope, Encoding.UTF8, "text/xml") };
            request.Headers.Add("SOAPAction", "\"http://tempuri.org/" + method + "\"");
            var response = client.SendAsync(request).Result;
            response.EnsureSuccessStatusCode();
            // Elements are matched by local name regardless of namespace, and Single throws unless
            // exactly one element in the reply has that name.
            return XDocument.Parse(response.Content.ReadAsStringAsync().Result).Descendants().Single(e => e.Name.LocalName == field).Value;
        }

        public static string Log()
        {
            // FileShare.ReadWrite lets the log be read while the site still holds it open for
            // writing.
            using (var reader = new StreamReader(new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>StartedOn, EndedOn and Exception of a Metrics row, once its EndedOn is set.</summary>
        public static string[] EndedMetric(long id)
        {
            string[] row = null;
            WaitFor(() =>
            {
                // The site sees this table as dbo.Metrics because the stub attaches the file under
                // that schema name; opened directly, it is plain Metrics. A fresh connection on
                // each poll sees rows committed since the last one.
                using (var connection = new SqliteConnection("Data Source=" + metricsPath + ";Mode=ReadOnly"))
                {
                    connection.Open();
                    var command = connection.CreateCommand();
                    command.CommandText = "SELECT StartedOn, EndedOn, Exception FROM Metrics WHERE MetricId = $id AND EndedOn IS NOT NULL";
                    command.Parameters.AddWithValue("$id", id);
                    using (var reader = command.ExecuteReader())
                    {
                        // Only rows whose EndedOn is set are selected, so a null row means the run
                        // has not ended yet and the poll repeats.
                        row = reader.Read() ? new[] { reader.GetString(0), reader.GetString(1), reader.GetString(2) } : null;
                    }
                }
                return row != null;
            });
            return row;
        }

        public static void WaitFor(Func<bool> condition)
        {
            // The condition is checked before the deadline, so a condition that comes true within
            // 60 seconds passes. The assertion fails only after a false check past the deadline,
            // with 100 ms between checks.
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                Thread.Sleep(100);
            }
        }
    }
}
