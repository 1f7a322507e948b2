// Stand-in for BranchThirdParty_MiniJSON (the MiniJSON copy shipped in the Branch Unity SDK): Deserialize gives
// Dictionary<string, object>, List<object>, string, long, double, bool or null, as MiniJSON does; Serialize the
// reverse. Parsing is done by Newtonsoft.Json.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BranchThirdParty_MiniJSON
{
    public static class Json
    {
        public static object Deserialize(string json)
        {
            if (json == null) return null;
            try { return Convert(JToken.Parse(json)); }
            catch (JsonReaderException) { return null; }
        }

        static object Convert(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object: return ((JObject)token).Properties().ToDictionary(p => p.Name, p => Convert(p.Value));
                case JTokenType.Array: return token.Select(Convert).ToList();
                case JTokenType.Integer: return token.Value<long>();
                case JTokenType.Float: return token.Value<double>();
                case JTokenType.Boolean: return token.Value<bool>();
                case JTokenType.Null: case JTokenType.Undefined: return null;
                default: return token.ToString();
            }
        }

        public static string Serialize(object obj) => JsonConvert.SerializeObject(obj);
    }
}
