/*
 * Implements ISerializer with JavaScriptSerializer. Deserialize and Serialize convert between
 * objects and JSON text. DeserializeFromFile reads the file through the injected IFileReader and
 * then parses its contents the same way.
 */
using System;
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

      public T Deserialize<T>(String jsonstring) where T : class
      {
         // Each call builds its own JavaScriptSerializer, so no serializer state is shared between
         // calls.
         JavaScriptSerializer serializer = new JavaScriptSerializer();
         return serializer.Deserialize<T>(jsonstring);
      }

      public T DeserializeFromFile<T>(String filename) where T : class
      {
         return Deserialize<T>(_fileReader.ReadFile(filename));
      }

      public String Serialize<T>(T input) where T : class
      {
         JavaScriptSerializer serializer = new JavaScriptSerializer();
         return serializer.Serialize(input);
      }
   }
}
