/*
 * Decode parses a JSON string, and FromToken converts each token recursively, so nested objects
 * become DynamicJsonObject instances too. Each instance keeps its properties in one dictionary,
 * which the string indexer and the dynamic member hooks both read and write.
 */
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Obvetro.Workflow.AppService
{
    /// <summary>
    /// Decodes JSON into dynamic objects for the notification grid: objects whose members are read
    /// and set by name or by index, arrays as object[], numbers as Int32 where they fit.
    /// </summary>
    public class DynamicJsonObject : DynamicObject
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public static object Decode(string json)
        {
            return FromToken(JToken.Parse(json));
        }

        private static object FromToken(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    DynamicJsonObject obj = new DynamicJsonObject();
                    foreach (JProperty p in ((JObject)token).Properties())
                        obj._values[p.Name] = FromToken(p.Value);
                    return obj;
                case JTokenType.Array:
                    return token.Select(FromToken).ToArray();
                case JTokenType.Integer:
                    long l = token.Value<long>();
                    // For example 42 comes back as int 42, while 3000000000 stays a long.
                    return l >= int.MinValue && l <= int.MaxValue ? (object)(int)l : l;
                default:
                    // Strings, floats, booleans and nulls are JValues, so their raw value is
                    // returned, which is null for JSON null.
                    return ((JValue)token).Value;
            }
        }

        public object this[string name]
        {
            // A missing name reads as null instead of throwing.
            get { object v; return _values.TryGetValue(name, out v) ? v : null; }
            set { _values[name] = value; }
        }

        public override IEnumerable<string> GetDynamicMemberNames()
        {
            return _values.Keys;
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = this[binder.Name];
            // Always succeeds, so reading an absent member on a dynamic reference yields null
            // rather than a binder exception.
            return true;
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            this[binder.Name] = value;
            return true;
        }
    }
}
