/*
 * Models the payload of the login JWT. Authentication.readToken decodes the token text, and the
 * JSON is deserialized into BradeLiaToken, whose data section holds UserData and the nested
 * SystemSettings. Fields absent from the payload stay null.
 */
using Newtonsoft.Json;

namespace VelteRel
{
    public class BradeLiaToken
    {
        [JsonProperty("data")]
        public UserData UserData { get; set; }
        [JsonProperty("iat")]
        public int? IssuedAt { get; set; }
        /// <summary>
        /// Expiry in Unix seconds; Authentication compares it with the current Unix time to decide
        /// whether the cached token may be reused.
        /// </summary>
        [JsonProperty("exp")]
        public int? Expiration { get; set; }
        /// <summary>
        /// Returns null for null or empty input; a token without a payload segment, or with invalid
        /// base64 or JSON, throws instead.
        /// </summary>
        internal static BradeLiaToken Create(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return null;
            }

            return DeSerializeFromJson(Authentication.readToken(input));
        }

        private static BradeLiaToken DeSerializeFromJson(string json)
        {
            return JsonConvert.DeserializeObject<BradeLiaToken>(json);
        }
    }

    public class UserData
    {
        [JsonProperty("id")]
        public int? Id { get; set; }
        [JsonProperty("username")]
        public string UserName { get; set; }
        [JsonProperty("roleID")]
        public int? RoleId { get; set; }
        [JsonProperty("zohoContactId")]
        public string ZohoContactId { get; set; }
        [JsonProperty("systemSettings")]
        public SystemSettings SystemSettings { get; set; }
        [JsonProperty("bim_user")]
        public bool? IsBIMProUser { get; set; }
        [JsonProperty("hw_user")]
        public bool? IsHangerWorksUser { get; set; }
    }

    public class SystemSettings
    {
        [JsonProperty("fractional_display")]
        public bool? FractionalDisplay { get; set; }
        [JsonProperty("date_display")]
        public string DateDisplay { get; set; }
        [JsonProperty("time_display")]
        public string TimeDisplay { get; set; }
        [JsonProperty("default_round")]
        public int? DefaultRounding { get; set; }
        [JsonProperty("zoho_account_id")]
        public string ZohoAccountId { get; set; }
    }
}
