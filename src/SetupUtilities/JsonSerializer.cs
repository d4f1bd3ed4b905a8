/*
 * JSON reader and writer built on JavaScriptSerializer, with a new serializer for each call.
 * DeserializeFromFile gets the raw text from the injected IFileReader and then parses it with
 * Deserialize. Property names in the JSON map onto public settable properties of T.
 */
using System.Web.Script.Serialization;

namespace SetupUtilities
{
    public class JsonSerializer : ISerializer
    {
        private readonly IFileReader _fileReader;


        public JsonSerializer(IFileReader fileReader)
        {
            _fileReader = fileReader;
        }

        public T Deserialize<T>(string jsonstring) where T : class
        {
            var jsonSerializer = new JavaScriptSerializer();
            return jsonSerializer.Deserialize<T>(jsonstring);
        }

        public T DeserializeFromFile<T>(string filename) where T : class
        {
            return Deserialize<T>(_fileReader.ReadFile(filename));
        }

        public string Serialize<T>(T input) where T : class
        {
            var jsonSerializer = new JavaScriptSerializer();
            return jsonSerializer.Serialize(input);
        }
    }
}
