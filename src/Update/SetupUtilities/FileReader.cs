/*
 * Reads a whole text file into one string through File.OpenText, closing the reader once
 * everything has been read.
 */
using System.IO;

namespace SetupUtilities
{
   public class FileReader : IFileReader
   {
      public string ReadFile(string filename)
      {
         StreamReader reader = File.OpenText(filename);
         string fileContents = reader.ReadToEnd();
         reader.Close();
         return fileContents;
      }
   }
}
