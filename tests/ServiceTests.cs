using Microsoft.Owin.Hosting;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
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

        static byte[] digest = SHA256.Create().ComputeHash(new byte[] { 1, 2, 3 });
        static string digestHex = BitConverter.ToString(digest).Replace("-", "");

        async Task<string> Post(string path, object value)
        {
            return await (await client.PostAsJsonAsync(path, value)).Content.ReadAsAsync<string>();
        }

        static X509Certificate2 Parse(string pem)
        {
            return new X509Certificate2(Convert.FromBase64String(HelperFunctions.RemoveBeginEndCert(pem)));
        }

        static X509KeyUsageFlags KeyUsages(string pem)
        {
            return Parse(pem).Extensions.OfType<X509KeyUsageExtension>().Single().KeyUsages;
        }

        [Fact]
        public async Task GetProbesAnswerTheirCommand()
        {
            Assert.Equal("\"GetCertCommand\"", await client.GetStringAsync("api/GetCert"));
            Assert.Equal("\"SignCommand\"", await client.GetStringAsync("api/Sign"));
            Assert.Equal("\"VerifyCommand\"", await client.GetStringAsync("api/Verify"));
        }

        [Fact]
        public async Task CorsPreflightIsAllowedOnlyFromTheOriginsOfConfigIni()
        {
            HttpResponseMessage response = await Preflight("http://localhost");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("http://localhost", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Equal("POST", response.Headers.GetValues("Access-Control-Allow-Methods").Single());
            Assert.Equal("content-type", response.Headers.GetValues("Access-Control-Allow-Headers").Single());
            Assert.False((await Preflight("http://example.org")).Headers.Contains("Access-Control-Allow-Origin"));
        }

        async Task<HttpResponseMessage> Preflight(string origin)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Options, "api/Sign");
            request.Headers.Add("Origin", origin);
            request.Headers.Add("Access-Control-Request-Method", "POST");
            request.Headers.Add("Access-Control-Request-Headers", "content-type");
            return await client.SendAsync(request);
        }

        [Fact]
        public async Task GetCertAnswersTheCertificateOfEachType()
        {
            Assert.Equal(X509KeyUsageFlags.DigitalSignature, KeyUsages(await Post("api/GetCert", new { type = "SIG_EP" })));
            Assert.Equal(X509KeyUsageFlags.KeyEncipherment, KeyUsages(await Post("api/GetCert", new { type = "AUTH" })));
            Assert.Equal(X509KeyUsageFlags.NonRepudiation, KeyUsages(await Post("api/GetCert", new { type = "SIG_ZEP" })));
            Assert.Equal("Not Found!!!!!!!!!", await Post("api/GetCert", new { type = "UNKNOWN" }));
            Assert.Equal(3, Pkcs11Manager.getInstance().getCertificates()[CertificateType.SIG_EP].Count);
        }

        [Theory]
        [InlineData("SIG_EP", "SIG_EP")]
        [InlineData("ZEP", "SIG_ZEP")]
        public async Task SignSignsWithTheKeyOfTheCard(string signatureType, string card)
        {
            byte[] signature = Convert.FromBase64String(await Post("api/Sign", new { hash = digestHex, signatureType }));
            RSA key = Parse(await Post("api/GetCert", new { type = card })).GetRSAPublicKey();

            Assert.True(key.VerifyHash(digest, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        [Fact]
        public async Task VerifyTellsASignatureOfTheHashByTheCertificate()
        {
            string certificate = await Post("api/GetCert", new { type = "SIG_EP" });
            string signature = await Post("api/Sign", new { hash = digestHex, signatureType = "SIG_EP" });
            string signatureZEP = await Post("api/Sign", new { hash = digestHex, signatureType = "SIG_ZEP" });

            Assert.Equal("True", await Post("api/Verify", new { hash = digestHex, signature, certificate }));
            Assert.Equal("False", await Post("api/Verify", new { hash = new string('0', 64), signature, certificate }));
            Assert.Equal("False", await Post("api/Verify", new { hash = digestHex, signature = signatureZEP, certificate }));
        }
    }
}
