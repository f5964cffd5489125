using Newtonsoft.Json;

namespace Prirenix.Core
{
    /// <summary>
    /// A user of the operation. Password holds the BCrypt hash that a login stores locally; the
    /// server's configuration carries none.
    /// </summary>
    public class User
    {
        [JsonProperty("uid")]
        public string Uid { get; set; }

        [JsonProperty("username")]
        public string Username { get; set; }

        [JsonProperty("is_manager")]
        public bool IsManager { get; set; }

        [JsonProperty("password")]
        public string Password { get; set; }

        /// <summary>
        /// False when no hash is stored, so a user who never logged in online can't log in offline.
        /// </summary>
        public bool IsPasswordValid(string password)
        {
            return !string.IsNullOrEmpty(Password) && BCrypt.Net.BCrypt.Verify(password, Password);
        }
    }
}
