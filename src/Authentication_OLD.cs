/*
 * Performs a basic-auth login by posting a JSON body to an authenticate endpoint and keeps the
 * client, the token and a success flag in static fields. Authenticate stores Username first
 * because GetOldURL reads it to choose between a development and a production host. GetClient then
 * reuses or replaces the shared client, and IsAuthenticated reports the result of the latest
 * attempt.
 */
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Authenticators;
using System;
using System.Net;
using System.Windows.Forms;

namespace VelteRel
{
    public class Authentication_OLD
    {
        public static RestClient Client { get; private set; }

        private static string _token;
        public static string Token
        {
            get
            {
            return _token;
            }
            set
            {
                _token = value;
            }
        }
        private static bool _authenticated;
        /// <summary>
        /// Has no getter; the value is read only through IsAuthenticated.
        /// </summary>
        private static bool Authenticated
        {
            set { _authenticated = value; }
        }
        public static bool IsAuthenticated() { return _authenticated; }

        private static bool _debuggingLogin = false;

        private static string GetNewURL()
        {
            string url = "https://api.service.example";

            if (Username.Trim().EndsWith("@testing.example", StringComparison.InvariantCultureIgnoreCase))
            {
                url = "https://devapi.testing.example";
            }

            return url;
        }

        private static string GetOldURL()
        {
            if (_debuggingLogin)
            {
                MessageBox.Show("get old url", "get old url");
            }

            string url = string.Empty;

            if (_debuggingLogin)
            {
                MessageBox.Show("beta 2.5", "beta 2.5");
            }

            // The host depends only on the suffix of the trimmed username, compared ignoring case;
            // a null Username throws.
            if (Username.Trim().EndsWith("@testing.example", StringComparison.InvariantCultureIgnoreCase))
            {
                url = "http://legacy-dev.service.example/";
            }
            else
            {
                url = "https://legacy.service.example/";
            }

            if (_debuggingLogin)
            {
                MessageBox.Show(url, "url");
            }

            return url;
        }

        public static void GetClient()
        {
            if (ServicePointManager.SecurityProtocol != SecurityProtocolType.Tls12)
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }

            string url = GetOldURL();

            // The client is kept across calls and replaced only when none exists or its base
            // address differs from the chosen url.
            if (Client == null || !Client.BaseUrl.Equals(url))
            {
                Client = new RestClient(url);
            }
        }

        public static string Username { get; set; }

        public string Serialize()
        {
            return JsonConvert.SerializeObject(this);
        }

        public static bool Authenticate(string username, string password, string loginData)
        {
            Username = username;

            GetClient();

            // Reset before the request so that a failed attempt does not leave an earlier success
            // reported.
            Authenticated = false;

            // The authenticator is set on the shared client and stays there for later requests.
            Client.Authenticator = new HttpBasicAuthenticator(username, password);

            RestRequest request = new RestRequest("/cadapi/authenticate", Method.POST);

            request.AddHeader("Accept", "application/json");
            // loginData is sent verbatim as the request body, so it must already be JSON, such as
            // the text LoginData.Serialize produces.
            request.AddParameter("application/json; charset=utf-8", loginData, ParameterType.RequestBody);

            IRestResponse apiResponse = Client.Execute(request);

            if (_debuggingLogin)
            {
                MessageBox.Show(apiResponse.Content, "response");
            }

            bool auth = false;

            // Only a 200 stores a token; on any other status Token keeps its previous value and
            // the flag stays false.
            if (apiResponse.StatusCode == HttpStatusCode.OK)
            {
                try
                {
                    // Quote characters are removed so that a token returned as a JSON string is
                    // stored bare.
                    Token = apiResponse.Content.Replace("\"", "");

                    auth = Authenticated = true;
                }
                catch (Exception) { }
            }

            if (_debuggingLogin)
            {
                MessageBox.Show(auth.ToString(), "auth");
            }

            return auth;
        }
    }

    /// <summary>
    /// The attributes map each property to a snake-case key in the serialized body; an unset
    /// ApplicationVersion is written as null under Json.NET's default settings.
    /// </summary>
    public class LoginData
    {
        [JsonProperty(PropertyName = "application")]
        public string Application { get; set; }
        [JsonProperty(PropertyName = "version_number")]
        public string VersionNumber { get; set; }
        [JsonProperty(PropertyName = "application_version")]
        public string ApplicationVersion { get; set; }

        public string Serialize()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
