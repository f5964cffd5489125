/*
 * Holds the configuration a server returns as JSON and answers lookups over it by UID or username.
 * Configuration is the root object, and Newtonsoft.Json fills its lists of events, memberships,
 * users, sessions and entrance groups. Each lookup walks its list in order and returns the first
 * match, or null if nothing matches. When an entrance group's Entrances list is assigned, the
 * group links each entrance back to itself, and Entrance.DisplayName depends on that link. Access
 * checks for a user pass either on the user's manager flag or on a list of allowed user UIDs.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Prirenix.Core
{
    public class Configuration
    {
        [JsonProperty("sequence")]
        public long Sequence { get; set; }

        /// <summary>
        /// Uid and Name have no JsonProperty attribute, so Newtonsoft.Json matches them to JSON
        /// keys by property name.
        /// </summary>
        public string Uid { get; set; }
        public string Name { get; set; }

        [JsonProperty("events")]
        public List<Event> Events { get; set; }

        [JsonProperty("memberships")]
        public List<Membership> Memberships { get; set; }

        [JsonProperty("users")]
        public List<User> Users { get; set; } 

        [JsonProperty("sessions")]
        public List<Session> Sessions { get; set; } 

        [JsonProperty("entrance_groups")]
        public List<EntranceGroup> EntranceGroups { get; set; }

        /// <summary>
        /// Lowercases both sides, so "Admin" finds a user stored as "admin". Returns the first
        /// match in list order, or null.
        /// </summary>
        public User GetUser(string username)
        {
            username = username.ToLower();
            foreach (var user in Users)
            {
                if (user.Username.ToLower() == username)
                    return user;
            }
            return null;
        }

        public Membership GetMembership(string uid)
        {
            foreach (var membership in Memberships)
            {
                if (membership.Uid == uid)
                    return membership;
            }
            return null;
        }

        public User GetUserByUid(string uid)
        {
            foreach (var user in Users)
            {
                if (user.Uid == uid)
                    return user;
            }
            return null;
        }

        /// <summary>
        /// Searches each event's products in event order. On the first match it sets the product's
        /// Event back-reference to the owning event before returning, so callers can reach the
        /// event from the result.
        /// </summary>
        public Product GetProduct(string uid)
        {
            foreach (var e in Events)
            {
                foreach (var product in e.Products.Where(product => product.Uid == uid))
                {
                    product.Event = e;
                    return product;
                }
            }
            return null;
        }

        /// <summary>
        /// Unlike GetProduct, this sets no event back-reference on the returned subproduct.
        /// </summary>
        public Subproduct GetSubproduct(string uid)
        {
            foreach (var e in Events)
            {
                foreach (var subproduct in e.Subproducts)
                {
                    if (subproduct.Uid == uid)
                    {
                        return subproduct;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Searches across all groups. The returned entrance's Group was set when its group's
        /// Entrances list was assigned.
        /// </summary>
        public Entrance GetEntrance(string uid)
        {
            foreach (var group in EntranceGroups)
            {
                foreach (var entrance in group.Entrances)
                {
                    if (entrance.Uid == uid)
                        return entrance;
                }
            }
            return null;
        }

        public Session GetSession(string uid)
        {
            foreach (var session in Sessions)
            {
                if (session.Uid == uid)
                    return session;
            }
            return null;
        }

        /// <summary>
        /// Collects entrances in group order, then entrance order. A manager gets every entrance,
        /// and the result is an empty list rather than null when nothing matches.
        /// </summary>
        public List<Entrance> GetUserEntrances(User user)
        {
            var entrances = new List<Entrance>();
            foreach (var eg in EntranceGroups)
            {
                foreach (var e in eg.Entrances)
                {
                    if (e.IsUserAllowed(user))
                        entrances.Add(e);
                }
            }
            return entrances;
        }

        /// <summary>
        /// Same filter over sessions: a manager gets all of them, and other users get those whose
        /// AllowedUsers lists their UID.
        /// </summary>
        public List<Session> GetUserSessions(User user)
        {
            return Sessions.Where(session => session.IsUserAllowed(user)).ToList();
        }
    }

    public class Entrance
    {
        [JsonProperty("uid")] public string Uid { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("allowed_users")] public List<string> AllowedUsers { get; set; }
        [JsonProperty("allowed_subproducts")] public List<string> AllowedSubproducts { get; set; }

        /// <summary>
        /// DisplayName and ToString read Group.Name, so Group must be set by the owning group
        /// before either is used.
        /// </summary>
        [JsonIgnore] public EntranceGroup Group { get; set; } // injected

        /// <summary>
        /// For example, group "North" and entrance "Gate 1" give "North - Gate 1".
        /// </summary>
        [JsonIgnore] public string DisplayName
        {
            get { return string.Format("{0} - {1}", Group.Name, Name); }
        }

        public override string ToString()
        {
            return DisplayName;
        }

        /// <summary>
        ///     Determines if the provided subproduct's tickets may be scanned at this entrance.
        /// </summary>
        /// <param name="uid">The UID of the subproduct to check.</param>
        /// <returns>True if tickets for the subproduct may be scanned here.</returns>
        public bool IsSubproductAllowed(string uid)
        {
            // A null subproduct UID counts as allowed, so a ticket without a subproduct passes
            // this check. Any other UID must appear in AllowedSubproducts.
            if (uid == null) return true;
            return AllowedSubproducts.Contains(uid);
        }

        /// <summary>
        ///     Determines if the user may scan tickets at this entrance.
        /// </summary>
        /// <param name="user">The user requesting to scan.</param>
        /// <returns>True if the user is allowed to scan at this entrance, false if not.</returns>
        public bool IsUserAllowed(User user)
        {
            // Managers pass whatever AllowedUsers holds. Other users pass only if their UID is
            // listed.
            return user.IsManager || AllowedUsers.Contains(user.Uid);
        }
    }

    public class EntranceGroup
    {
        private List<Entrance> entrances;

        [JsonProperty("uid")] public string Uid { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("allowed_products")] public List<string> AllowedProducts { get; set; }

        [JsonProperty("entrances")]
        public List<Entrance> Entrances
        {
            get { return entrances; }
            // Stores the list first and then points each entrance's Group at this group. Every
            // assignment, including one made during deserialization, re-links the entrances.
            set
            {
                entrances = value;
                foreach (var e in Entrances)
                {
                    e.Group = this;
                }
            }
        }

        /// <summary>
        /// Same lookup as Configuration.GetEntrance, but limited to this group's entrances.
        /// </summary>
        public Entrance GetEntrance(string uid)
        {
            foreach (var entrance in Entrances)
            {
                if (entrance.Uid == uid)
                    return entrance;
            }
            return null;
        }

        /// <summary>
        ///     Determines if the provided product's tickets may be scanned at this entrance group.
        /// </summary>
        /// <param name="uid">The UID of the product to check.</param>
        /// <returns>True if tickets for the product may be scanned here.</returns>
        public bool IsProductAllowed(string uid)
        {
            // An exact, case-sensitive match of the UID against AllowedProducts.
            return AllowedProducts.Contains(uid);
        }
    }
}
