/*
 * One fixture starts the service process from the output directory's Setup.xml once for the whole
 * class, waits for its ready line, and shares an HttpClient aimed at localhost:8080. The tests
 * call the endpoints synchronously through that client. They check plain JSON against JSONP
 * wrapping chosen by the callback query, the listed sets and aliases, error status codes, per-tag
 * write results, async writes that come back through later reads, and the CORS headers.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace OpcServerProxy.Tests
{
    // Starts the service from Setup.xml once for the endpoint tests.
    public sealed class ServiceFixture : IDisposable
    {
        /// <summary>
        /// ServiceProcess launches the process in its constructor, so the service is already
        /// starting when the fixture is built. The port must be the one the service listens on,
        /// which HostingTests also binds.
        /// </summary>
        public readonly ServiceProcess Service = new ServiceProcess(ServiceProcess.OutputDirectory);
        public readonly HttpClient Http = new HttpClient { BaseAddress = new Uri("http://localhost:8080/") };

        public ServiceFixture()
        {
            // If the ready line does not appear within WaitFor's 30 s, every test in the class
            // fails, with the collected output as the message.
            Assert.True(Service.WaitFor("HostingConfiguration Initialization Complete"), Service.Output);
        }

        public void Dispose()
        {
            // Stop sends SIGINT and waits for the exit before Dispose runs, because Dispose would
            // otherwise kill a process that is still running.
            Service.Stop();
            Service.Dispose();
            Http.Dispose();
        }
    }

    public class EndpointTests : IClassFixture<ServiceFixture>
    {
        private readonly HttpClient http;

        public EndpointTests(ServiceFixture fixture)
        {
            http = fixture.Http;
        }

        [Fact]
        public void TagSetsListsTheConfiguredSetsAsJsonOrJsonp()
        {
            // Sorting makes the check independent of the order the service lists the sets in.
            // "page.show" is accepted and wraps the array, while the callback "1x" gives 400.
            Assert.Equal(new[] { "line1", "line2", "production" }, Sorted(Body(Get("TagSets"))));
            var jsonp = Body(Get("TagSets?callback=page.show"));
            Assert.StartsWith("page.show([", jsonp);
            Assert.EndsWith("]);", jsonp);
            Assert.Equal(HttpStatusCode.BadRequest, Get("TagSets?callback=1x").StatusCode);
        }

        [Fact]
        public void TagsListsTheAliases()
        {
            // An empty callback parameter still yields a plain JSON array that parses directly.
            Assert.Equal(new[] { "Count1", "Speed1", "Speed2", "Temperature2" }, Sorted(Body(Get("Tags?callback="))));
        }

        [Fact]
        public void ReadTagSetNamesTheSetsTagsWithOrWithoutServerAlias()
        {
            // The set name matches in either case ("Line2" and "line2"). With includeServerAlias=Y
            // the keys carry a "Line2_" prefix, and with "no" they don't. Tags that have no value
            // yet read as null.
            var withAlias = JObject.Parse(Body(Get("ReadTagSet?name=Line2&includeServerAlias=Y")));
            Assert.Equal("{\"Line2_Speed2\":null,\"Line2_Temperature2\":null,\"Success\":true}", Sorted(withAlias));
            var plain = JObject.Parse(Body(Get("ReadTagSet?name=line2&includeServerAlias=no")));
            Assert.Equal("{\"Speed2\":null,\"Temperature2\":null,\"Success\":true}", Sorted(plain));
            // An empty set name gives 406 rather than an empty answer.
            Assert.Equal(HttpStatusCode.NotAcceptable, Get("ReadTagSet?name=").StatusCode);
        }

        [Fact]
        public void ReadTagsAnswersTheListedTags()
        {
            // A body without TagList gives 500. An empty TagList still answers with an object,
            // wrapped as fn({...}); when a callback is given.
            Assert.Equal("{\"Temperature2\":null,\"Success\":true}", Sorted(JObject.Parse(Body(Post("ReadTags?callback=", "{\"TagList\":[\"Temperature2\"]}")))));
            var jsonp = Body(Post("ReadTags?callback=fn", "{\"TagList\":[]}"));
            Assert.StartsWith("fn({", jsonp);
            Assert.EndsWith("});", jsonp);
            Assert.Equal(HttpStatusCode.InternalServerError, Post("ReadTags?callback=", "{}").StatusCode);
        }

        [Fact]
        public void WriteTagsAnswersEachTagsResult()
        {
            // One unknown alias makes the overall Success false, while Results keeps one entry per
            // tag in request order and Speed1's own entry still succeeds with an empty
            // ErrorMessage.
            var answer = JObject.Parse(Body(Post("WriteTags?callback=", "{\"Tag\":[\"Speed1\",\"Unknown\"],\"Value\":[\"3\",\"4\"]}")));
            Assert.False((bool)answer["Success"]);
            Assert.Equal("{\"Tagname\":\"Speed1\",\"Success\":true,\"ErrorMessage\":\"\"}", answer["Results"][0].ToString(Formatting.None));
            Assert.Equal("Tag alias Unknown not found in list of available tags", (string)answer["Results"][1]["ErrorMessage"]);
            // Unequal Tag and Value array lengths give Success false with empty Results, even in
            // the JSONP form.
            var mismatch = Body(Post("WriteTags?callback=fn", "{\"Tag\":[\"Speed1\"],\"Value\":[\"1\",\"2\"]}"));
            Assert.Equal("fn({\"Success\":false,\"ErrorMessage\":\"Mismatch in the number of tags and values to set. Check array sizes\",\"Results\":[]});", mismatch);
        }

        [Fact]
        public void ValuesWrittenAsyncFlowBackThroughTheCache()
        {
            // WriteTagsAsync only queues the values. They appear in ReadTags after the service has
            // written and polled them, so the read is retried for up to 5 s until Count1 reads
            // "7". A timeout shows up as the failed Equal below.
            Assert.Equal("{\"Queued\":true}", Body(Post("WriteTagsAsync?callback=", "{\"Tag\":[\"Speed1\",\"Count1\"],\"Value\":[\"12.5\",\"7\"]}")));
            JObject read = null;
            ServiceProcess.Within(5, () => (string)(read = JObject.Parse(Body(Post("ReadTags?callback=", "{\"TagList\":[\"Speed1\",\"Count1\"]}"))))["Count1"] == "7");
            Assert.Equal("{\"Count1\":\"7\",\"Speed1\":\"12.5\",\"Success\":true}", Sorted(read));
            var set = JObject.Parse(Body(Get("ReadTagSet?name=line1")));
            Assert.Equal("12.5", (string)set["Speed1"]);
            // Timestamps under the _ts keys are compared as milliseconds since 1970 based on local
            // DateTime.Now. The range allows up to 10 s before now.
            var msSince1970 = (DateTime.Now - new DateTime(1970, 1, 1)).TotalMilliseconds;
            Assert.InRange((double)set["Count1_ts"], msSince1970 - 10000, msSince1970);
        }

        [Fact]
        public void RepliesCarryTheCorsHeaders()
        {
            // Both a GET and a POST reply are checked. Single also fails if a header appears
            // twice.
            foreach (var response in new[] { Get("Tags"), Post("ReadTags?callback=", "{\"TagList\":[]}") })
            {
                Assert.Equal("*", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
                Assert.Equal("GET, POST", response.Headers.GetValues("Access-Control-Allow-Methods").Single());
                Assert.Equal("Content-Type", response.Headers.GetValues("Access-Control-Allow-Headers").Single());
            }
        }

        private HttpResponseMessage Get(string uri)
        {
            // .Result blocks, so the steps run in order. Error statuses don't throw, which lets
            // tests assert on StatusCode.
            return http.GetAsync(uri).Result;
        }

        private HttpResponseMessage Post(string uri, string json)
        {
            return http.PostAsync(uri, new StringContent(json, Encoding.UTF8, "application/json")).Result;
        }

        private static string Body(HttpResponseMessage response)
        {
            return response.Content.ReadAsStringAsync().Result;
        }

        private static string[] Sorted(string jsonArray)
        {
            return JArray.Parse(jsonArray).Select(t => (string)t).OrderBy(t => t).ToArray();
        }

        // The object with its tag properties sorted by name and Success last, as one line.
        private static string Sorted(JObject answer)
        {
            // false sorts before true, so {"Success":true,"B":1,"A":2} becomes
            // {"A":2,"B":1,"Success":true}.
            return new JObject(answer.Properties().OrderBy(p => p.Name == "Success").ThenBy(p => p.Name)).ToString(Formatting.None);
        }
    }
}
