/*
 * Serializes any object as JSON onto a caller-supplied writer with default serializer settings,
 * then flushes that writer.
 */
using Newtonsoft.Json;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.Services
{
    public class ApiServices
    {
        public void WriteJsonOutput(JsonWriter jsonWriter, object obj)
        {
            var serializer = new JsonSerializer();
            serializer.Serialize(jsonWriter, obj);
            jsonWriter.Flush();
        }
    }
}
