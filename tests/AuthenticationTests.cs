using Newtonsoft.Json;
using RestSharp;
using SignInServer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using VelteRel;
using Xunit;

namespace Security.Tests
{
    // The sign-in stand-in on a free loopback port, with the tests' own users; the legacy URL reaches it as a proxy.
    public class SignInFixture : IDisposable
    {
        public readonly StringWriter Log = new StringWriter();
        public readonly string Url;
        private readonly SignInServer.SignInServer _server;

        public SignInFixture()
        {
            // Binding port 0 lets the system choose a free loopback port, which is read back and
            // released for the server to listen on.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            // The tests match logged request URLs against this exact string.
            Url = $"http://127.0.0.1:{port}";
            _server = new SignInServer.SignInServer(port, JsonConvert.DeserializeObject<List<User>>(@"[
                { 'password': 'pw7', 'data': { 'id': 7, 'username': 'lin@example.com', 'roleID': 2, 'zohoContactId': 'C7',
                  'systemSettings': { 'zoho_account_id': 'A7' }, 'bim_user': true, 'hw_user': true } },
                { 'password': 'pw8', 'data': { 'id': 8, 'username': 'max@testing.example', 'roleID': 1 } } ]"), Log);
            _server.Start();
            // DefaultWebProxy is process-wide, so requests using the default proxy go to this
            // server whatever their host. The server answers by path alone.
            WebRequest.DefaultWebProxy = new WebProxy(Url);
        }

        public void Dispose()
        {
            _server.Stop();
        }
    }

    public class AuthenticationTests : IClassFixture<SignInFixture>
    {
        private readonly SignInFixture _fixture;

        public AuthenticationTests(SignInFixture fixture)
        {
            _fixture = fixture;
            // a refused sign-in of a stranger drops whatever token an earlier test kept
            Authentication.Authenticate("nobody@example.com", "none", "Tests", "1.0", _fixture.Url);
            // Clearing the log here keeps the constructor's refused sign-in out of every test's
            // log match.
            _fixture.Log.GetStringBuilder().Clear();
        }

        [Fact]
        public void Authenticate_KeepsTheAccountFactsAndAnAuthenticatedClient()
        {
            Authentication.Authenticate("lin@example.com", "pw7", "Tests", "1.0", _fixture.Url);

            Assert.Matches($@"GET {_fixture.Url}/api/auth/user\?processor_id=[0-9A-F]{{16}}&serial_number={Environment.MachineName} 200", _fixture.Log.ToString());
            Assert.Equal("A7", Authentication.ZohoAccountId);
            Assert.Equal("C7", Authentication.ZohoContactId);
            Assert.True(Authentication.IsBIMProUser);
            Assert.True(Authentication.IsHangerWorksUser);
            // The server answers /api/users/7 with 200 only to a valid bearer token for user 7
            // that arrives with both machine parameters. Client is therefore expected to carry the
            // issued token.
            Assert.Equal(HttpStatusCode.OK, Authentication.Client.Execute(new RestRequest("/api/users/7?processor_id=p&serial_number=s")).StatusCode);

            // a board that reports no serial number still asks the server
            System.Management.ManagementObjectSearcher.BaseboardSerialNumber = null;
            // The finally puts the static serial back even if sign-in throws, because later tests
            // read it.
            try { Authentication.Authenticate("max@testing.example", "pw8", "Tests", "1.0", _fixture.Url); }
            finally { System.Management.ManagementObjectSearcher.BaseboardSerialNumber = Environment.MachineName; }

            // With an empty serial_number the server's machine check fails and answers 401. The
            // pattern only asks that the request was sent with some status.
            Assert.Matches(@"GET \S+/api/auth/user\?processor_id=\w+&serial_number= \d+", _fixture.Log.ToString());
        }

        [Fact]
        public void Authenticate_FactsFallBackWithoutValues()
        {
            Authentication.Authenticate("max@testing.example", "pw8", "Tests", "1.0", _fixture.Url);

            // User 8 has no Zoho values, and both ids are expected to fall back to "1".
            Assert.Equal("1", Authentication.ZohoAccountId);
            Assert.Equal("1", Authentication.ZohoContactId);

            Authentication.Authenticate("lin@example.com", "pw7", "Tests", "1.0", _fixture.Url);
            // A refused sign-in after user 7's success must reset every fact and the client rather
            // than keep user 7's values.
            Authentication.Authenticate("max@testing.example", "wrong", "Tests", "1.0", _fixture.Url);

            Assert.Equal("1", Authentication.ZohoAccountId);
            Assert.Equal("1", Authentication.ZohoContactId);
            Assert.False(Authentication.IsBIMProUser);
            Assert.False(Authentication.IsHangerWorksUser);
            Assert.Null(Authentication.Client);
        }

        [Fact]
        public void Authenticate_SameUserAgainChecksTheKeptToken()
        {
            Authentication.Authenticate("lin@example.com", "pw7", "Tests", "1.0", _fixture.Url);
            // Clearing the log between the two sign-ins leaves only the second one's requests to
            // check.
            _fixture.Log.GetStringBuilder().Clear();
            // Same user in other case: the server matches usernames ignoring case, and the kept
            // token is expected to be checked instead of a new sign-in.
            Authentication.Authenticate("LIN@example.com", "pw7", "Tests", "1.0", _fixture.Url);

            // The anchors require exactly one logged request, the token check on /api/users/7,
            // with no /api/auth/user sign-in.
            Assert.Matches($@"^GET {_fixture.Url}/api/users/7\?processor_id=\w+&serial_number=\S+ 200\s*$", _fixture.Log.ToString());
            Assert.Equal("A7", Authentication.ZohoAccountId);

            _fixture.Log.GetStringBuilder().Clear();
            Authentication.Authenticate("max@testing.example", "pw8", "Tests", "1.0", _fixture.Url);

            // A different user must not reuse the kept token: one fresh sign-in, then user 8's
            // fallback ids.
            Assert.Matches($@"^GET {_fixture.Url}/api/auth/user\?\S+ 200\s*$", _fixture.Log.ToString());
            Assert.Equal("1", Authentication.ZohoAccountId);
        }

        [Fact]
        public void Legacy_Authenticate_KeepsTheToken()
        {
            string loginData = new LoginData { Application = "Tests", VersionNumber = "1.0" }.Serialize();

            Assert.True(Authentication_OLD.Authenticate("max@testing.example", "pw8", loginData));
            // The legacy sign-in goes to its own host and reaches this server only through the
            // default proxy. The server answers POST /cadapi/authenticate without machine
            // parameters.
            Assert.Contains("POST http://legacy-dev.service.example:", _fixture.Log.ToString());
            Assert.True(Authentication_OLD.IsAuthenticated());
            // Three base64url segments joined by dots, the form of the token the server issues.
            Assert.Matches(@"^[\w-]+\.[\w-]+\.[\w-]+$", Authentication_OLD.Token);
        }

        [Fact]
        public void Legacy_Authenticate_WrongPasswordIsRefused()
        {
            string loginData = new LoginData { Application = "Tests", VersionNumber = "1.0" }.Serialize();

            Assert.False(Authentication_OLD.Authenticate("max@testing.example", "wrong", loginData));
            // Expected false after a refusal, whatever token an earlier test left.
            Assert.False(Authentication_OLD.IsAuthenticated());
        }

        [Fact]
        public void Legacy_GetClient_KeepsOneClientPerUrl()
        {
            Authentication_OLD.Username = "max@testing.example";
            Authentication_OLD.GetClient();
            RestClient client = Authentication_OLD.Client;
            Authentication_OLD.GetClient();

            Assert.Same(client, Authentication_OLD.Client);

            Authentication_OLD.Username = "lin@example.com";
            Authentication_OLD.GetClient();

            // Only Username changed between the calls, yet a new client is expected, so the client
            // kept depends on the user.
            Assert.NotSame(client, Authentication_OLD.Client);
        }
    }
}
