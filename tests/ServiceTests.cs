using Microsoft.Owin.Hosting;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace PkcsApp.Tests
{
    // Starts the service as Program does, once for all the tests
    public class Service : IDisposable
    {
        IDisposable app = WebApp.Start<StartUp>(Config.baseAddress);
        public HttpClient client = new HttpClient { BaseAddress = new Uri(Config.baseAddress) };

        public void Dispose()
        {
            app.Dispose();
        }
    }

    public class ServiceTests : IClassFixture<Service>
    {
        HttpClient client;

        public ServiceTests(Service service)
        {
            client = service.client;
        }

        [Fact]
        public async Task GetProbesAnswerTheirCommand()
        {
            Assert.Equal("\"GetCertCommand\"", await client.GetStringAsync("api/GetCert"));
            Assert.Equal("\"SignCommand\"", await client.GetStringAsync("api/Sign"));
            Assert.Equal("\"VerifyCommand\"", await client.GetStringAsync("api/Verify"));
        }

        [Fact]
        public async Task CorsPreflightFromAnotherOriginIsAllowed()
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Options, "api/Sign");
            request.Headers.Add("Origin", "http://example.org");
            request.Headers.Add("Access-Control-Request-Method", "POST");
            request.Headers.Add("Access-Control-Request-Headers", "content-type");
            HttpResponseMessage response = await client.SendAsync(request);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("*", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Equal("POST", response.Headers.GetValues("Access-Control-Allow-Methods").Single());
            Assert.Equal("content-type", response.Headers.GetValues("Access-Control-Allow-Headers").Single());
        }
    }
}
