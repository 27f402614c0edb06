/*
 * Builds a private test environment for each test and tears it down again. A licence service keeps
 * its state and marker files in a unique temporary folder and reads the clock from the mutable Now
 * field. A command listener runs on a free loopback port with that service, and an HttpClient
 * sends the bearer token by default. Send and SendJson make blocking requests against BaseAddress.
 * SignedLicense signs licence text with the shared static key pair, whose public half the licence
 * service is given, so imported licences pass verification.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace SqlDebugger.Poc.Extension.Tests
{
    /// <summary>
    /// A listener on a free loopback port behind a fresh trial in temporary folders, signed
    /// licences from the test's own key pair, and a client with the bearer token.
    /// </summary>
    internal sealed class TestWorkbench : IDisposable
    {
        /// <summary>
        /// Passed to the listener as its bearer token and set on Client, so every request through
        /// Client carries it unless another client is passed in.
        /// </summary>
        public const string Token = "test-token-0123456789";
        public const string SessionToken = "test-session-0123456789";
        /// <summary>
        /// Created once on type initialisation and shared by every workbench, so a licence signed
        /// in one test verifies in any other.
        /// </summary>
        public static readonly AsymmetricCipherKeyPair Keys = CreateKeys();
        /// <summary>
        /// The DER-encoded SubjectPublicKeyInfo of the public key, base64, in the form the licence
        /// service takes.
        /// </summary>
        public static readonly string PublicKey = Convert.ToBase64String(
            SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(Keys.Public).GetDerEncoded());
        /// <summary>
        /// The limit is raised to int.MaxValue so large responses, such as many result rows,
        /// deserialize without hitting JavaScriptSerializer's default length limit.
        /// </summary>
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        /// <summary>
        /// The GUID in "N" form (32 hex digits) keeps each workbench's folder apart; only its
        /// subpaths are handed to the licence service.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "sqlwire-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The licence service reads this through a lambda on each call, so a test can move the
        /// clock by assigning it after construction.
        /// </summary>
        public DateTime Now = DateTime.UtcNow;
        public readonly ProductLicenseService License;
        public readonly BrowserCommandListener Listener;
        public readonly string BaseAddress;
        public readonly HttpClient Client = new HttpClient();

        public TestWorkbench(string? allowedOrigin = null, IBrowserDebugController? debugController = null)
        {
            License = new ProductLicenseService(Path.Combine(Folder, "state"), Path.Combine(Folder, "marker"), () => Now, PublicKey);
            var port = FreePort();
            BaseAddress = "http://127.0.0.1:" + port + "/";
            // The callback discards its argument; the null-forgiving operator only silences the
            // warning, so the listener receives null when no controller is given.
            Listener = new BrowserCommandListener(BaseAddress, Token, SessionToken, "pair-token", allowedOrigin, _ => { }, debugController!, License);
            Listener.Start();
            Client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Token);
        }

        /// <summary>
        /// Binding port 0 lets the operating system choose an unused port, which is read back and
        /// released for the listener to take.
        /// </summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public HttpResponseMessage Send(string method, string path, object? body = null, HttpClient? client = null)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), BaseAddress + path.TrimStart('/'));
            if (body != null)
                request.Content = new StringContent(body as string ?? Json.Serialize(body), Encoding.UTF8, "application/json");
            return (client ?? Client).SendAsync(request).GetAwaiter().GetResult();
        }

        /// <summary>
        /// The response is disposed once its body is read; JavaScriptSerializer yields int for
        /// small integers and ArrayList for arrays, which the tests rely on.
        /// </summary>
        public (HttpStatusCode status, Dictionary<string, object> json) SendJson(string method, string path, object? body = null, HttpClient? client = null)
        {
            using (var response = Send(method, path, body, client))
                return (response.StatusCode, Json.Deserialize<Dictionary<string, object>>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult()));
        }

        /// <summary>
        /// Expects a body of the form {"error":{"code":...}}; any other shape throws a cast or key
        /// exception.
        /// </summary>
        public static string Error(Dictionary<string, object> json) => (string)((Dictionary<string, object>)json["error"])["code"];

        /// <summary>
        /// A licence in the stand-in's text format, signed with the test's key over its lines.
        /// </summary>
        public static string SignedLicense(string product = "SQLWire", string edition = "Perpetual", string major = "1", int quantity = 2)
        {
            // Lines are joined with "\n", and the signature covers exactly these UTF-8 bytes, so
            // changing any field afterwards makes verification fail.
            string content = "Id=" + Guid.NewGuid().ToString("D") + "\nQuantity=" + quantity + "\nCustomer=Test Customer\nFeature.Product=" + product
                + "\nFeature.Edition=" + edition + "\nFeature.MajorVersion=" + major;
            var signer = SignerUtilities.GetSigner("SHA256withECDSA");
            signer.Init(true, Keys.Private);
            var bytes = Encoding.UTF8.GetBytes(content);
            signer.BlockUpdate(bytes, 0, bytes.Length);
            return content + "\nSignature=" + Convert.ToBase64String(signer.GenerateSignature()) + "\n";
        }

        private static AsymmetricCipherKeyPair CreateKeys()
        {
            var generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(ECNamedCurveTable.GetOid("P-256"), new SecureRandom()));
            return generator.GenerateKeyPair();
        }

        public void Dispose()
        {
            Listener.Dispose();
            Client.Dispose();
            // DirectoryNotFoundException derives from IOException, so a folder that was never
            // created is also ignored.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
