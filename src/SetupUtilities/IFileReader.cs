/*
 * Abstracts reading a named file into a string, so file access can be substituted.
 */
namespace SetupUtilities
{
    public interface IFileReader
    {
        string ReadFile(string filename);
    }
}
