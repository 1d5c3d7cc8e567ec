/*
 * Logs a user in against a web API and keeps the resulting REST client and JWT in static state for
 * the rest of the program. Authenticate reads the machine's processor id and baseboard serial over
 * WMI and decides whether the cached token can be reused. It then calls authenticate, which either
 * requests a fresh token with basic auth or checks the cached one against the server. The decoded
 * token payload is held as a BradeLiaToken, and the account, contact and user-flag properties read
 * from it.
 */
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Authenticators;
using System;
using System.Collections.Generic;
using System.Management;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace VelteRel
{
    public class Authentication
    {
        /// <summary>
        /// Set by Authenticate and read by callers afterwards; it becomes null when login throws,
        /// and otherwise carries bearer authentication with the latest token.
        /// </summary>
        public static RestClient Client { get; private set; }

        /// <summary>
        /// When set, authenticate shows message boxes with the url, username, response body and
        /// result at each step.
        /// </summary>
        private static bool _debuggingLogin = false;

        /// <summary>
        /// Parsed payload of Token, rebuilt in authenticate after every request; the properties
        /// below reach it through null checks, so they also work before login.
        /// </summary>
        private static BradeLiaToken BradeLiaToken { get; set; }

        public static string ZohoAccountId
        {
            get
            {
                // Falls back to "1" when there is no token, no user data or settings, or the
                // stored value is empty or whitespace.
                string zohoAccountId = "1";

                if (!string.IsNullOrWhiteSpace(BradeLiaToken?.UserData?.SystemSettings?.ZohoAccountId))
                {
                    zohoAccountId = BradeLiaToken.UserData.SystemSettings.ZohoAccountId;
                }

                return zohoAccountId;
            }
        }

        public static string ZohoContactId
        {
            get
            {
                // Follows the same fallback rule as the account id, but reads the value from the
                // user data rather than from the system settings.
                string zohoContactId = "1";

                if (!string.IsNullOrWhiteSpace(BradeLiaToken?.UserData?.ZohoContactId))
                {
                    zohoContactId = BradeLiaToken.UserData.ZohoContactId;
                }

                return zohoContactId;
            }
        }

        /// <summary>
        /// A missing token or a null flag counts as false; only an explicit true in the payload
        /// yields true.
        /// </summary>
        public static bool IsBIMProUser => BradeLiaToken?.UserData?.IsBIMProUser == true;
        public static bool IsHangerWorksUser => BradeLiaToken?.UserData?.IsHangerWorksUser == true;

        /// <summary>
        /// Raw JWT text with quotes removed; it is empty after a non-OK response and null after an
        /// exception.
        /// </summary>
        private static string Token { get; set; }

        private static string getNewURL(string username)
        {
            // Usernames ending in the test domain suffix, checked after trimming and ignoring
            // case, go to the development host instead; a null username throws here.
            string url = "https://api.service.example";

            if (username.Trim().EndsWith("@testing.example", StringComparison.InvariantCultureIgnoreCase))
            {
                url = "https://devapi.testing.example";
            }

            return url;
        }

        /// <summary>
        /// This function logs in and stores the token returned in the variable newToken
        /// </summary>
        public static void Authenticate(string username, string password, string application, string version, string urlOverride = null)
        {
            // Any exception, including a failed WMI query or a malformed cached token, lands in
            // the catch below, which clears the client, the token and the parsed token together.
            try
            {
                LoginData loginData = new LoginData
                {
                    Application = application,
                    VersionNumber = version
                };

                // Both ids go into the query string of whichever request authenticate sends.
                string processorId = getProcessorID();
                string serialNumber = getMotherboardSerialNumber();

                BradeLiaToken tempBradeLiaToken = VelteRel.BradeLiaToken.Create(Token);
                // The cached token is reused only when it belongs to the same username, ignoring
                // case, and has not expired. For example, an Expiration of 1000 against a current
                // Unix time of 1500 counts as expired and forces a fresh login with an empty
                // token. A token without an Expiration is not treated as expired, and having no
                // cached token yields an empty string.
                string tempToken = username.Equals(tempBradeLiaToken?.UserData?.UserName, StringComparison.InvariantCultureIgnoreCase) && !(tempBradeLiaToken.Expiration < DateTimeOffset.UtcNow.ToUnixTimeSeconds()) ? Token : "";

                // authenticate writes Token and BradeLiaToken itself, so both are already current
                // before the lines below run.
                Client = authenticate(username, password, processorId, serialNumber, loginData.Serialize(), tempToken, out string newToken, out bool authenticated, urlOverride);

                if (Client != null)
                {
                    // A non-OK response still returns a client, but newToken is then empty, so the
                    // bearer header carries no token.
                    Client.Authenticator = new JwtAuthenticator(newToken);

                    Client.AddDefaultHeader("Authorization", string.Format("Bearer {0}", newToken));
                }

                Token = newToken;
            }
            catch (Exception) { Client = null; Token = null; BradeLiaToken = null; }
        }

        private static RestClient authenticate(string username, string password, string processorID, string serialNumber, string loginData, string token, out string newToken, out bool authenticated, string urlOverride)
        {
            if (_debuggingLogin)
            {
                MessageBox.Show("authenticateNewApi", "authenticateNewApi");
            }

            RestClient client;

            // An explicit override wins; otherwise the host is chosen from the username suffix.
            string url = string.IsNullOrWhiteSpace(urlOverride) ? getNewURL(username) : urlOverride;

            if (_debuggingLogin)
            {
                MessageBox.Show(loginData, "loginData");
            }

            if (_debuggingLogin)
            {
                MessageBox.Show(username, "username");
            }

            if (_debuggingLogin)
            {
                MessageBox.Show(url, "url");
            }

            // This replaces the process-wide protocol setting, so a combination such as TLS 1.1
            // plus 1.2 is narrowed to TLS 1.2 alone.
            if (ServicePointManager.SecurityProtocol != SecurityProtocolType.Tls12)
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }

            client = new RestClient(url);

            // Basic auth serves the fresh-token request; the reuse branch replaces it with the
            // existing JWT.
            client.Authenticator = new HttpBasicAuthenticator(username, password);

            RestRequest apiRequest = null;
            IRestResponse apiResponse = null;

            // In a fresh login, the response body itself is the new token.
            if (string.IsNullOrWhiteSpace(token))
            {
                apiRequest = new RestRequest($"/api/auth/user?processor_id={processorID}&serial_number={serialNumber}");

                apiResponse = client.Execute(apiRequest);

                newToken = apiResponse.Content;
            }
            else
            {
                // The anonymous type only supplies the shape for DeserializeAnonymousType; of the
                // decoded payload, only data.id is used, to address the user's own record.
                var definition = new { iat = "", exp = "", data = new { id = 0, username = "", role_id = new List<int>() } };
                var tokenDecoded = Newtonsoft.Json.JsonConvert.DeserializeAnonymousType(readToken(token), definition);
                apiRequest = new RestRequest($"/api/users/{tokenDecoded.data.id}?processor_id={processorID}&serial_number={serialNumber}");
                client.Authenticator = new JwtAuthenticator(token);
                client.AddDefaultHeader("Authorization", string.Format("Bearer {0}", token));

                apiResponse = client.Execute(apiRequest);

                // On reuse the token is kept, and the request only checks that the server still
                // accepts it.
                newToken = token;
            }

            if (_debuggingLogin)
            {
                MessageBox.Show(apiResponse.Content, "response");
            }

            // Only a 200 counts as success; any other status empties the token, so the parsing
            // below yields a null BradeLiaToken.
            authenticated = apiResponse.StatusCode == HttpStatusCode.OK;

            if (!authenticated) { newToken = string.Empty; }

            if (_debuggingLogin)
            {
                MessageBox.Show(authenticated.ToString(), "authenticated");
            }

            // Removing quote characters leaves the bare JWT when the body comes back as a quoted
            // JSON string.
            newToken = newToken.Replace("\"", string.Empty);

            Token = newToken;

            BradeLiaToken = VelteRel.BradeLiaToken.Create(newToken);

            return client;
        }

        private static string getProcessorID()
        {
            // Stays empty when the query returns no rows; with several processors the last one's
            // id is kept, and a missing property gives null.
            string processorId = string.Empty;

            //Create an object with the WMI class name 
            //all its available properties can be found at http://msdn.microsoft.com/en-us/library/aa394373(v=vs.85).aspx 
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_Processor"))
            //and produce a list of objects from the query 
            using (ManagementObjectCollection queryObjects = searcher.Get())
                foreach (ManagementObject queryObj in queryObjects)
                    processorId = queryObj["ProcessorId"]?.ToString();

            return processorId;
        }

        private static string getMotherboardSerialNumber()
        {
            // Follows the same rules as the processor id: empty with no rows, the last row wins,
            // and a missing value gives null.
            string serialNumber = string.Empty;

            //Create an object with the WMI class name 
            //all its available properties can be found at http://msdn.microsoft.com/en-us/library/aa394485.aspx 
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_Baseboard"))
            //and produce a list of objects from the query 
            using (ManagementObjectCollection queryObjects = searcher.Get())
                foreach (ManagementObject queryObj in queryObjects)
                    serialNumber = queryObj["SerialNumber"]?.ToString();

            return serialNumber;
        }

        /// <summary>
        /// Returns the JWT's middle segment as JSON text without checking the signature; null or
        /// empty input is returned unchanged, and input without a dot throws.
        /// </summary>
        internal static string readToken(string jwt)
        {
            if (string.IsNullOrEmpty(jwt)) { return jwt; }

            string[] parts = jwt.Split('.');
            // Turns base64url into standard base64, where '-' and '_' map to '+' and '/'; spaces
            // also become '+'.
            string payload = parts[1].Replace(" ", "+").Replace("-", "+").Replace("_", "/");

            // JWT segments drop their padding; a 22-character payload has remainder 2 and gets
            // "==" appended to reach 24, which Convert.FromBase64String needs.
            int mod4 = payload.Length % 4;

            if (mod4 > 0)
            {
                payload += new string('=', 4 - mod4);
            }

            byte[] payloadData = Convert.FromBase64String(payload);

            string payloadDecoded = Encoding.UTF8.GetString(payloadData);

            return payloadDecoded;
        }
    }
}
