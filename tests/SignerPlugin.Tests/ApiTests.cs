/*
 * Exercises the signing listener end to end over HTTP. ListenerFixture adds a fresh self-signed
 * certificate to the current user's MY store, starts the listener once, and polls port 11368 until
 * it accepts a TCP connection. The module initializer has already set ALLOW_ORIGIN_URL by then.
 * Each test sends a request through Call, reads the reply as Output, and checks ErrNo and Data.
 * The CORS test briefly serves the allowlist URL itself, so the origins fetched from that URL come
 * from an in-process HttpListener.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Newtonsoft.Json;
using Xunit;

namespace SignerPlugin.Tests
{
    // Starts the listener once, as the host does, with a test certificate in the current user's MY store.
    public class ListenerFixture : IDisposable
    {
        /// <summary>
        /// The part of this URL up to the last slash is also the prefix the CORS test listens on,
        /// so the two stay tied to this one constant.
        /// </summary>
        public const string ALLOW_ORIGIN_URL = "http://127.0.0.1:11370/u/d/allowed_origin";
        public X509Certificate2 Certificate { get; }

        /// <summary>
        /// A module initializer runs when the test assembly loads, so the variable is set before
        /// the fixture constructs and starts HttpSignListener.
        /// </summary>
        [ModuleInitializer]
        internal static void PointAllowOriginUrlHere()
        {
            Environment.SetEnvironmentVariable("ALLOW_ORIGIN_URL", ALLOW_ORIGIN_URL);
        }

        public ListenerFixture()
        {
            // A new certificate is made on every run, so its serial is fresh and the tests can
            // pick it out by serial among whatever else the store holds.
            Certificate = MakeCertificate("CN=SignerPlugin Test");
            using (X509Store store = new X509Store("MY", StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(Certificate);
            }
            // The task from StartAsync is not awaited. The loop below waits instead: up to 100
            // connects with 100 ms sleeps, about 10 seconds. After that the fixture carries on
            // whether or not a connect succeeded.
            new HttpSignListener().StartAsync(CancellationToken.None);
            for (int i = 0; i < 100; i++)
            {
                try { using TcpClient tcp = new TcpClient("127.0.0.1", 11368); break; }
                catch (SocketException) { Thread.Sleep(100); }
            }
        }

        public static X509Certificate2 MakeCertificate(string subject)
        {
            CertificateRequest request = new CertificateRequest(subject, RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // NotBefore is one day back, so the certificate is already inside its validity period
            // when used. It expires a year from now.
            return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        }

        public void Dispose()
        {
            using X509Store store = new X509Store("MY", StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            // Removes the run's certificate so the user's MY store is not left holding test
            // certificates.
            store.Remove(Certificate);
        }
    }

    public class ApiTests : IClassFixture<ListenerFixture>
    {
        /// <summary>
        /// One client is shared by all tests. Paths such as "list" or "sign" are resolved against
        /// SERVICE_LISTEN_URI.
        /// </summary>
        private static readonly HttpClient client = new HttpClient { BaseAddress = new Uri(HttpSignListener.SERVICE_LISTEN_URI) };
        private readonly X509Certificate2 certificate;

        public ApiTests(ListenerFixture fixture)
        {
            certificate = fixture.Certificate;
        }

        /// <summary>
        /// The Origin header and the JSON body are added only when given. The reply is parsed as
        /// Output whatever its status code, so error replies are expected in the same JSON shape.
        /// </summary>
        private static async Task<Output> Call(HttpMethod method, string path, object? body = null, string? origin = null)
        {
            HttpRequestMessage message = new HttpRequestMessage(method, path);
            if (origin != null)
                message.Headers.Add("Origin", origin);
            if (body != null)
                message.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            HttpResponseMessage response = await client.SendAsync(message);
            return JsonConvert.DeserializeObject<Output>(await response.Content.ReadAsStringAsync())!;
        }

        /// <summary>
        /// Makes an enveloped signature over the whole document (Uri "") with the certificate in
        /// KeyInfo, appended under the root element. Verify is thereby tested on signatures the
        /// listener did not make.
        /// </summary>
        private static string Sign(string xml, X509Certificate2 cert)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            SignedXml signedXml = new SignedXml(doc) { SigningKey = cert.GetRSAPrivateKey() };
            Reference reference = new Reference { Uri = "" };
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(reference);
            signedXml.KeyInfo.AddClause(new KeyInfoX509Data(cert));
            signedXml.ComputeSignature();
            doc.DocumentElement!.AppendChild(doc.ImportNode(signedXml.GetXml(), true));
            return doc.OuterXml;
        }

        [Fact]
        public async Task List_GivesTheCertificateWithItsKey()
        {
            Output output = await Call(HttpMethod.Get, "list");

            Assert.Equal(0, output.ErrNo);
            string serial = certificate.SerialNumber;
            // The predicate form of Assert.Single requires exactly one entry carrying the fixture
            // certificate's serial.
            CertInfo info = Assert.Single(JsonConvert.DeserializeObject<CertInfo[]>(output.Data)!, c => c.Serial == serial);
            // Expected name: the CN value, the last five characters of the serial, then the
            // expiry. For a serial ending "ABCDE" this gives "SignerPlugin
            // Test==[..ABCDE]==>Expire:" followed by the date string.
            Assert.Equal($"SignerPlugin Test==[..{serial.Substring(serial.Length - 5)}]==>Expire:{certificate.GetExpirationDateString()}", info.Name);
        }

        /// <summary>
        /// A missing x or a missing s gives ErrNo 1 with no SignError check. The other rows give 2
        /// with the named SignError: for unparsable XML, an unknown serial, r true without a pin,
        /// and the real serial with no pin and r false.
        /// </summary>
        [Theory]
        [InlineData("<a>1</a>", null, null, false, 1, null)]
        [InlineData(null, "01", null, false, 1, null)]
        [InlineData("<a>1", "01", null, false, 2, "INVALID_XML_FORMAT")]
        [InlineData("<a>1</a>", "0123456789", "1234", false, 2, "SERIAL_NOT_FOUND")]
        [InlineData("<a>1</a>", "0123456789", null, true, 2, "PIN_NOT_FOUND")]
        [InlineData("<a>1</a>", "", null, false, 2, "SIGNABLE_CERT_NOT_FOUND_OR_PIN_ERROR")]
        public async Task Sign_AnswersItsErrors(string? x, string? s, string? p, bool r, int errNo, string? signError)
        {
            // An empty s is swapped for the fixture certificate's serial. r is sent as the string
            // "True" or "False" from bool.ToString.
            Output output = await Call(HttpMethod.Post, "sign", new { x, s = s == "" ? certificate.SerialNumber : s, p, r = r.ToString() });

            Assert.Equal(errNo, output.ErrNo);
            if (signError != null)
                Assert.Contains($"<SignError>{signError}</SignError>", output.Data);
        }

        [Fact]
        public async Task Sign_WithTheFullPinSignsWithTheCertificate()
        {
            // Pin "*" with r "false" is the combination expected to sign. Data then holds the
            // signed XML, which is fed back to verify with the same serial.
            Output output = await Call(HttpMethod.Post, "sign", new { x = "<doc><v>100</v></doc>", s = certificate.SerialNumber, p = "*", r = "false" });

            Assert.Equal(0, output.ErrNo);
            Assert.Equal(0, (await Call(HttpMethod.Post, "verify", new { x = output.Data, s = certificate.SerialNumber })).ErrNo);
        }

        [Fact]
        public async Task Verify_ChecksTheSignatureAndTheCertificate()
        {
            string signed = Sign("<doc><v>100</v></doc>", certificate);
            string serial = certificate.SerialNumber;
            string otherSigned = Sign("<doc><v>100</v></doc>", ListenerFixture.MakeCertificate("CN=Other"));

            // Expected codes: 0 for a valid signature, with or without the matching serial. 2
            // after 100 becomes 900, which changes the digest. 3 for a valid signature from
            // another certificate. -3 for a serial not in the store. -4 when there is no
            // signature. -2 for unparsable XML. 1 when x is missing.
            Assert.Equal(0, (await Call(HttpMethod.Post, "verify", new { x = signed })).ErrNo);
            Assert.Equal(0, (await Call(HttpMethod.Post, "verify", new { x = signed, s = serial })).ErrNo);
            Assert.Equal(2, (await Call(HttpMethod.Post, "verify", new { x = signed.Replace("100", "900") })).ErrNo);
            Assert.Equal(3, (await Call(HttpMethod.Post, "verify", new { x = otherSigned, s = serial })).ErrNo);
            Assert.Equal(-3, (await Call(HttpMethod.Post, "verify", new { x = signed, s = "0123456789" })).ErrNo);
            Assert.Equal(-4, (await Call(HttpMethod.Post, "verify", new { x = "<doc/>" })).ErrNo);
            Assert.Equal(-2, (await Call(HttpMethod.Post, "verify", new { x = "<doc>" })).ErrNo);
            Assert.Equal(1, (await Call(HttpMethod.Post, "verify", new { s = serial })).ErrNo);
        }

        [Fact]
        public async Task Mac_GivesTheAddresses()
        {
            Output output = await Call(HttpMethod.Get, "mac");

            Assert.Equal(0, output.ErrNo);
            // Data is expected as semicolon-separated groups of uppercase hex. The pattern also
            // accepts an empty string and empty groups.
            Assert.Matches("^[0-9A-F]*(;[0-9A-F]*)*$", output.Data);
        }

        /// <summary>
        /// Both an unknown path and a known path with the wrong method give -1. The message begins
        /// with the method.
        /// </summary>
        [Theory]
        [InlineData("GET", "nothing")]
        [InlineData("GET", "sign")]
        public async Task OtherUrlOrMethod_IsUnsupported(string method, string path)
        {
            Output output = await Call(new HttpMethod(method), path);

            Assert.Equal(-1, output.ErrNo);
            Assert.StartsWith($"Unsupport HttpUrl or HttpMethod: {method}", output.Data);
        }

        [Fact]
        public async Task Cors_AllowsListedAndFetchedOrigins()
        {
            using HttpListener allowlist = new HttpListener();
            allowlist.Prefixes.Add(ListenerFixture.ALLOW_ORIGIN_URL.Substring(0, ListenerFixture.ALLOW_ORIGIN_URL.LastIndexOf('/') + 1));
            allowlist.Start();
            // Answers a single request with two origins, then stops taking requests.
            Task serve = Task.Run(async () =>
            {
                HttpListenerContext context = await allowlist.GetContextAsync();
                byte[] list = Encoding.UTF8.GetBytes("https://a.example,https://c.example");
                context.Response.OutputStream.Write(list, 0, list.Length);
                context.Response.Close();
            });

            HttpResponseMessage listed = await SendWithOrigin("https://web.broker.example");
            // This origin is allowed although the served list lacks it, so it comes from origins
            // the listener holds already.
            Assert.Equal("https://web.broker.example", AllowedOrigin(listed));
            Assert.Equal("POST, GET, OPTIONS", string.Join(",", listed.Headers.GetValues("Access-Control-Allow-Methods")));
            HttpResponseMessage fetched = await SendWithOrigin("https://a.example");
            Assert.Equal("https://a.example", AllowedOrigin(fetched));
            Assert.True(fetched.Headers.Contains("Access-Control-Allow-Methods"));
            // Waits up to 10 seconds for the one served request. b.example, absent from both
            // sources, must then get no Allow-Origin header.
            await serve.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Null(AllowedOrigin(await SendWithOrigin("https://b.example")));
            // A refused origin's sign request is expected to return -1 with no Signature in Data,
            // meaning no signing took place.
            Output refused = await Call(HttpMethod.Post, "sign", new { x = "<a>1</a>", s = certificate.SerialNumber, p = "*" }, "https://b.example");
            Assert.Equal(-1, refused.ErrNo);
            Assert.DoesNotContain("Signature", refused.Data);
        }

        private static Task<HttpResponseMessage> SendWithOrigin(string origin)
        {
            HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Get, "mac");
            message.Headers.Add("Origin", origin);
            return client.SendAsync(message);
        }

        private static string? AllowedOrigin(HttpResponseMessage response)
        {
            // Gives null when the header is absent and joins several values with commas.
            return response.Headers.TryGetValues("Access-Control-Allow-Origin", out var values) ? string.Join(",", values) : null;
        }
    }
}
