/*
 * Reads a whole text file into a string, decoded as UTF-8 by File.OpenText.
 */
using System.IO;

namespace SetupUtilities
{
    public class FileReader : IFileReader
    {
        public string ReadFile(string filename)
        {
            StreamReader reader = File.OpenText(filename);

            string result = reader.ReadToEnd();

            reader.Close();

            return result;
        }
    }
}
