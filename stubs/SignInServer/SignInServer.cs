// Stand-in for the sign-in service (current and legacy API), which can't be had here: a plain HTTP server that
// signs in the users of a users file and issues JWTs signed with a key of its own. Not the real service.
// SignInServer.exe PORT [USERS_FILE] (users.json beside the program by default); prints one line per request.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SignInServer
{
    public class User
    {
        [JsonProperty("password")]
        public string Password { get; set; }
        [JsonProperty("data")]
        public JObject Data { get; set; }
    }

    public class SignInServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<User> _users;
        private readonly TextWriter _log;
        private readonly byte[] _key = new byte[32];

        public SignInServer(int port, List<User> users, TextWriter log)
        {
            _users = users;
            _log = log;
            new RNGCryptoServiceProvider().GetBytes(_key);
            _listener.Prefixes.Add($"http://+:{port}/");
        }

        public static void Main(string[] args)
        {
            string usersFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "users.json");
            List<User> users = JsonConvert.DeserializeObject<List<User>>(File.ReadAllText(usersFile));

            new SignInServer(int.Parse(args[0]), users, Console.Out).Start();
            Console.WriteLine($"Sign-in stand-in on port {args[0]}, {users.Count} users");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try { context = _listener.GetContext(); }
                    catch (Exception) { return; }
                    Serve(context);
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Serve(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            bool machine = !string.IsNullOrEmpty(request.QueryString["processor_id"]) && !string.IsNullOrEmpty(request.QueryString["serial_number"]);
            string body = null;
            int status = 401;

            if (request.HttpMethod == "GET" && path == "/api/auth/user" || request.HttpMethod == "POST" && path == "/cadapi/authenticate")
            {
                User user = basicUser(request.Headers["Authorization"]);

                if (user != null && (machine || request.HttpMethod == "POST"))
                {
                    body = JsonConvert.SerializeObject(issue(user));
                }
            }
            else if (request.HttpMethod == "GET" && path.StartsWith("/api/users/"))
            {
                User user = bearerUser(request.Headers["Authorization"]);

                if (user != null && machine && user.Data["id"].ToString() == path.Substring("/api/users/".Length))
                {
                    body = user.Data.ToString(Formatting.None);
                }
            }
            else
            {
                status = 404;
            }

            if (body != null) { status = 200; }

            lock (_log) { _log.WriteLine($"{request.HttpMethod} {request.Url} {status}"); }

            byte[] bytes = Encoding.UTF8.GetBytes(body ?? string.Empty);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private User basicUser(string authorization)
        {
            if (authorization == null || !authorization.StartsWith("Basic ")) { return null; }

            string[] credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(new[] { ':' }, 2);

            return _users.FirstOrDefault(u => credentials.Length == 2
                && string.Equals((string)u.Data["username"], credentials[0], StringComparison.OrdinalIgnoreCase)
                && u.Password == credentials[1]);
        }

        private User bearerUser(string authorization)
        {
            if (authorization == null || !authorization.StartsWith("Bearer ")) { return null; }

            string[] parts = authorization.Substring(7).Split('.');

            if (parts.Length != 3 || sign(parts[0] + "." + parts[1]) != parts[2]) { return null; }

            string payload = parts[1].Replace('-', '+').Replace('_', '/');
            JObject claims = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '='))));

            if ((long)claims["exp"] < DateTimeOffset.UtcNow.ToUnixTimeSeconds()) { return null; }

            return _users.FirstOrDefault(u => u.Data["id"].ToString() == claims["data"]["id"].ToString());
        }

        private string issue(User user)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            string header = base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
            string payload = base64Url(Encoding.UTF8.GetBytes(new JObject { ["data"] = user.Data, ["iat"] = now, ["exp"] = now + 3600 }.ToString(Formatting.None)));

            return header + "." + payload + "." + sign(header + "." + payload);
        }

        private string sign(string content)
        {
            using (var hmac = new HMACSHA256(_key))
            {
                return base64Url(hmac.ComputeHash(Encoding.UTF8.GetBytes(content)));
            }
        }

        private static string base64Url(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
