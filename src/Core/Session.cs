using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Prirenix.Core
{
    /// <summary>
    /// A time slot of the event. It limits which products and users may scan in it.
    /// </summary>
    public class Session
    {
        [JsonProperty("uid")] public string Uid { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("allowed_products")] public List<string> AllowedProducts { get; set; }
        [JsonProperty("allowed_users")] public List<string> AllowedUsers { get; set; }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        ///     Determines if the provided product's tickets may be scanned in the session.
        /// </summary>
        /// <param name="uid">The UID of the product to check.</param>
        /// <returns>True if tickets for the product may be scanned here.</returns>
        public bool IsProductAllowed(string uid)
        {
            // A product must be listed to be allowed in the session.
            return AllowedProducts.Contains(uid);
        }

        /// <summary>
        ///     Determines if the user is allowed to access the session.
        /// </summary>
        /// <param name="user">The user requesting to access.</param>
        /// <returns>True if the user may access the session, false if not.</returns>
        public bool IsUserAllowed(User user)
        {
            // Managers are allowed into every session.
            return user.IsManager || AllowedUsers.Contains(user.Uid);
        }
    }
}
