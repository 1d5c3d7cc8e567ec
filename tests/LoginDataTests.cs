/*
 * Checks that LoginData.Serialize writes each property under its snake-case API name: application,
 * version_number and application_version.
 */
using Newtonsoft.Json.Linq;
using VelteRel;
using Xunit;

namespace Security.Tests
{
    public class LoginDataTests
    {
        [Fact]
        public void Serialize_WritesTheApiNames()
        {
            JObject json = JObject.Parse(new LoginData { Application = "App", VersionNumber = "2.1", ApplicationVersion = "2021" }.Serialize());

            Assert.Equal("App", (string)json["application"]);
            Assert.Equal("2.1", (string)json["version_number"]);
            Assert.Equal("2021", (string)json["application_version"]);
        }
    }
}
