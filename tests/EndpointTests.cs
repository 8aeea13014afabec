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
        public readonly ServiceProcess Service = new ServiceProcess(ServiceProcess.OutputDirectory);
        public readonly HttpClient Http = new HttpClient { BaseAddress = new Uri("http://localhost:8080/") };

        public ServiceFixture()
        {
            Assert.True(Service.WaitFor("HostingConfiguration Initialization Complete"), Service.Output);
        }

        public void Dispose()
        {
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
            Assert.Equal(new[] { "line1", "line2", "production" }, Sorted(Body(Get("TagSets"))));
            var jsonp = Body(Get("TagSets?callback=page.show"));
            Assert.StartsWith("page.show([", jsonp);
            Assert.EndsWith("]);", jsonp);
            Assert.Equal(HttpStatusCode.BadRequest, Get("TagSets?callback=1x").StatusCode);
        }

        [Fact]
        public void TagsListsTheAliases()
        {
            Assert.Equal(new[] { "Count1", "Speed1", "Speed2", "Temperature2" }, Sorted(Body(Get("Tags?callback="))));
        }

        [Fact]
        public void ReadTagSetNamesTheSetsTagsWithOrWithoutServerAlias()
        {
            var withAlias = JObject.Parse(Body(Get("ReadTagSet?name=Line2&includeServerAlias=Y")));
            Assert.Equal("{\"Line2_Speed2\":null,\"Line2_Temperature2\":null,\"Success\":true}", Sorted(withAlias));
            var plain = JObject.Parse(Body(Get("ReadTagSet?name=line2&includeServerAlias=no")));
            Assert.Equal("{\"Speed2\":null,\"Temperature2\":null,\"Success\":true}", Sorted(plain));
            Assert.Equal(HttpStatusCode.NotAcceptable, Get("ReadTagSet?name=").StatusCode);
        }

        [Fact]
        public void ReadTagsAnswersTheListedTags()
        {
            Assert.Equal("{\"Temperature2\":null,\"Success\":true}", Sorted(JObject.Parse(Body(Post("ReadTags?callbackup=", "{\"TagList\":[\"Temperature2\"]}")))));
            Assert.Equal(HttpStatusCode.InternalServerError, Post("ReadTags?callbackup=", "{}").StatusCode);
        }

        private HttpResponseMessage Get(string uri)
        {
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
            return new JObject(answer.Properties().OrderBy(p => p.Name == "Success").ThenBy(p => p.Name)).ToString(Formatting.None);
        }
    }
}
