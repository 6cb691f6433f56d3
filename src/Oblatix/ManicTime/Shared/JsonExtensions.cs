/*
 * Serializes any object to JSON with Newtonsoft, using the given formatting.
 */
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared;

public static class JsonExtensions
{
    public static string ToJson(this object value, Formatting formatting) => JsonConvert.SerializeObject(value, formatting);
}
