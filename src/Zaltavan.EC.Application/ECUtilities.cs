using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace Zaltavan.EC
{
    public static class SessionExtensions
    {
        // Set an object to the session
        public static void Set<T>(this ISession session, string key, T value)
        {
            session.SetString(key, JsonConvert.SerializeObject(value));
        }

        // Get an object from the session
        public static T? Get<T>(this ISession session, string key)
        {
            var value = session.GetString(key);
            // A missing key yields default(T), which is null for reference types, instead of
            // throwing.
            return value == null ? default(T) : JsonConvert.DeserializeObject<T>(value);
        }
    }
}
