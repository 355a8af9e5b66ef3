using System.Collections.Generic;
using System.Linq;
using StackExchange.Redis;

namespace Obvetro.Workflow.AppService
{
    /// <summary>
    /// A user's interface preferences, as name/value pairs grouped under a parent key. Nothing else
    /// stores them and the schema has no table for them, so they are kept in the Redis
    /// hash "&lt;dataid&gt;.&lt;userid&gt;.userprefs.&lt;parent_key&gt;".
    /// </summary>
    public class UserPrefService : BaseService
    {
        public UserPrefService(Token t) : base(t) { }

        private string HashKey(string parent_key)
        {
            return _token.DataID.ToLowerInvariant() + "." + _token.UserID + ".userprefs." + parent_key;
        }

        /// <summary>Adds or overwrites the given preferences; other names under the key stay.</summary>
        public void SetUserPrefs(string parent_key, Dictionary<string, string> prefs)
        {
            GetRedisDB().HashSet(HashKey(parent_key), prefs.Select(p => new HashEntry(p.Key, p.Value)).ToArray());
        }

        /// <summary>Each preference under the key as { name, value }.</summary>
        public string[][] GetUserPreferences(string parent_key)
        {
            return GetRedisDB().HashGetAll(HashKey(parent_key)).Select(e => new[] { (string)e.Name, (string)e.Value }).ToArray();
        }
    }
}
