/*
 * Converts reference-type objects to and from JSON text, either directly or by reading a file
 * first.
 */
namespace SetupUtilities
{
    public interface ISerializer
    {
        T Deserialize<T>(string jsonstring) where T : class;

        T DeserializeFromFile<T>(string filename) where T : class;

        string Serialize<T>(T input) where T : class;
    }
}
