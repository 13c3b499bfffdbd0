using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorvaVia.Core.Api
{
    /// <summary>
    /// Shared web-API JSON rules: enums travel as names, never numbers.
    /// </summary>
    public static class ApiJson
    {
        /// <summary>
        /// Web defaults give camelCase names and case-insensitive property matching on reads.
        /// </summary>
        private static JsonSerializerOptions Create()
        {
            var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
            options.Converters.Add(new JsonStringEnumConverter());
            options.Converters.Add(new DorvaVia.Core.Compat.DateOnlyJsonConverter());
            return options;
        }

        /// <summary>
        /// Built once and shared. Options become read-only after first use, so converters can only
        /// be added inside Create.
        /// </summary>
        public static readonly JsonSerializerOptions Options = Create();
    }
}
