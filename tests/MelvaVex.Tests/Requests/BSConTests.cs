/*
 * Each test runs on a fresh instance. The constructor reserves a free loopback port, starts Serve
 * on a background thread, points HOME at a new temporary folder whose url file names the listener,
 * and resets the LoginSimple statics; Dispose stops the listener and undoes HOME. Serve logs every
 * request as method and path and answers /endpoints with the discovery document and /token with a
 * token or an error, depending on tokenStatus. Tests change discovery or tokenStatus before
 * calling BSCon and then compare the logged request list. The shared "Home folder" collection
 * keeps these tests from running alongside other classes that change HOME.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;
using GallaRio.Comms;
using MongoDB.Bson;
using Xunit;

namespace MelvaVex.Tests.Requests
{
    /// <summary>
    /// BSCon finds the identity provider through the access server and runs a password grant
    /// against it. HOME points at a folder of the test's own whose test_access_server.url names a
    /// loopback HttpListener, which plays both the access server and the provider.
    /// </summary>
    [Collection("Home folder")]
    public class BSConTests : IDisposable
    {
        readonly string oldHome = Environment.GetEnvironmentVariable("HOME");
        readonly string home = Path.Combine(Path.GetTempPath(), "melvavex-bscon-" + Guid.NewGuid().ToString("N"));
        readonly HttpListener listener = new HttpListener();
        readonly string root;
        readonly List<string> requests = new List<string>();
        NameValueCollection tokenForm;
        BsonDocument discovery;
        int tokenStatus = 200;

        public BSConTests()
        {
            // Binding to port 0 lets the system choose a free port. The probe is stopped at once
            // so HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            root = "http://127.0.0.1:" + port;

            discovery = new BsonDocument
            {
                { "idpType", "oidc" }, { "idpUrlRoot", root }, { "idpKeysPath", "keys" }, { "idpTokenPath", "token" },
                { "idpDesktopClientId", "desk" }, { "idpDesktopClientSecret", "s3cret" }, { "idpDesktopScope", "openid profile" },
                { "idpWebappClientId", "web" }, { "accessServerUrlRoot", root + "/access" },
            };

            // HttpListener prefixes must end in a slash; this one catches every path under the
            // root.
            listener.Prefixes.Add(root + "/");
            listener.Start();
            // A background thread does not keep the test process alive after the tests end.
            new Thread(Serve) { IsBackground = true }.Start();

            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("HOME", home);
            // The file names the endpoint with an empty company parameter; the expected
            // "?company=acme&idp=okta" shows that BSCon fills in the company and appends the idp.
            File.WriteAllText(Path.Combine(home, "test_access_server.url"), root + "/endpoints?company=\n");
            // These statics outlive a test, so they are cleared to make each test see only its own
            // log lines and error.
            LoginSimple.Lines.Clear();
            LoginSimple.logInError = "";
        }

        void Serve()
        {
            try
            {
                while (true)
                {
                    var ctx = listener.GetContext();
                    // The whole body is read before any reply is written; for /token it is the
                    // form that tokenForm parses.
                    string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                    // The listener thread appends to the list while the test thread reads it.
                    lock (requests)
                        requests.Add(ctx.Request.HttpMethod + " " + ctx.Request.Url.PathAndQuery);
                    string reply = "";
                    if (ctx.Request.Url.AbsolutePath == "/endpoints")
                        reply = discovery.ToJson();
                    else if (ctx.Request.Url.AbsolutePath == "/token")
                    {
                        // Parsing the form-encoded body lets the asserts compare decoded values,
                        // such as the password with its ampersand and space.
                        tokenForm = HttpUtility.ParseQueryString(body);
                        // The status code has to be set before anything is written to the output
                        // stream.
                        ctx.Response.StatusCode = tokenStatus;
                        reply = tokenStatus == 200 ? "{ \"access_token\" : \"tok\", \"expires_in\" : 3600 }" : "{ \"error\" : \"invalid_grant\" }";
                    }
                    byte[] b = Encoding.UTF8.GetBytes(reply);
                    ctx.Response.OutputStream.Write(b, 0, b.Length);
                    ctx.Response.Close();
                }
            }
            catch (Exception)
            {
                // the listener was stopped
            }
        }

        public void Dispose()
        {
            // Closing the listener makes GetContext throw, which ends Serve through its catch.
            listener.Close();
            Environment.SetEnvironmentVariable("HOME", oldHome);
            Directory.Delete(home, true);
        }

        [Fact]
        public void PasswordGrantGoesToTheDiscoveredProvider()
        {
            // The client name splits so that "okta" becomes the idp and "acme" the company, while
            // Translated keeps "acme-eu".
            BsonDocument token = BSCon.GetOktaToken("okta-acme-eu", "ann", "p&ss word");

            Assert.Equal("tok", token["access_token"].AsString);
            // Exactly one discovery GET and then one token POST, in that order.
            Assert.Equal(new[] { "GET /endpoints?company=acme&idp=okta", "POST /token" }, requests);
            Assert.Equal("desk", tokenForm["client_id"]);
            Assert.Equal("ann", tokenForm["username"]);
            Assert.Equal("p&ss word", tokenForm["password"]);
            Assert.Equal("password", tokenForm["grant_type"]);
            Assert.Equal("openid profile", tokenForm["scope"]);
            Assert.Equal("s3cret", tokenForm["client_secret"]);
            // The discovered access server root is kept in the static idpAccess.
            Assert.Equal(root + "/access", BSCon.idpAccess.accessServerUrlRoot);
            Assert.Equal("acme-eu", BSCon.Translated("okta-acme-eu"));
            // The log shows the body, but never the password or the client secret.
            Assert.Contains(LoginSimple.Lines, l => l.Contains("username=ann"));
            // "p%26ss" is how the password's ampersand looks once form-encoded, so neither the
            // encoded password nor the client secret may appear in the log.
            Assert.DoesNotContain(LoginSimple.Lines, l => l.Contains("p%26ss") || l.Contains("s3cret"));
        }

        [Fact]
        public void RefusedGrantGivesNullAndBadCredentials()
        {
            // With 401 the /token handler replies with an invalid_grant error body.
            tokenStatus = 401;

            Assert.Null(BSCon.GetOktaToken("okta-acme-eu", "ann", "wrong"));
            Assert.Equal("Bad Credentials", LoginSimple.logInError);
        }

        [Fact]
        public void DiscoveryWithoutAKeyEndsBeforeTheGrant()
        {
            // Without the token path the call returns null after discovery, sends no token request
            // and sets no login error.
            discovery.Remove("idpTokenPath");

            Assert.Null(BSCon.GetOktaToken("okta-acme-eu", "ann", "p"));
            Assert.Equal(new[] { "GET /endpoints?company=acme&idp=okta" }, requests);
            Assert.Equal("", LoginSimple.logInError);
        }

        [Fact]
        public void ClientNameChoosesCompanyAndProvider()
        {
            Assert.NotNull(BSCon.GetAccessServerInfo("acme-eu"));
            Assert.Equal(new[] { "GET /endpoints?company=acme" }, requests);
            // A two-part name queries by company alone, with no idp parameter.
            Assert.Equal("acme-eu", BSCon.Translated("acme-eu"));

            // One part, or more than three, is no client name: nothing is asked.
            Assert.Null(BSCon.GetAccessServerInfo("acme"));
            // Neither call sends a request, so an invalid name is rejected before any network use.
            Assert.Null(BSCon.GetAccessServerInfo("a-b-c-d"));
            Assert.Single(requests);
            // Translated gives "" for a name it rejects.
            Assert.Equal("", BSCon.Translated("acme"));
        }
    }
}
