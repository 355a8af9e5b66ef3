/*
 * Turns a JSON string into a list of engine Filter objects with the data contract JSON serializer.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using Obvetro.Workflow.AppService;

namespace MelreTix.Service.Contracts
{
    public static class FilterService
    {
        /// <summary>
        /// Returns null, not an empty list, when filters is null or empty. Malformed JSON raises
        /// the serializer's exception, because nothing here catches it.
        /// </summary>
        public static List<Filter> Deserialize(string filters)
        {
            List<Filter> f = null;

            if (!string.IsNullOrEmpty(filters))
            {
                // Encoding.Unicode produces UTF-16 little-endian bytes, which the JSON serializer
                // then reads from the memory stream.
                var bytes = Encoding.Unicode.GetBytes(filters);
                var ms = new MemoryStream(bytes);

                var jsonSerializer = new DataContractJsonSerializer(typeof(List<Filter>));

                f = (List<Filter>)jsonSerializer.ReadObject(ms);
            }

            return f;
        }

    }

}
