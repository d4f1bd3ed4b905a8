/*
 * Declares one operation producing an MD5 hash string from an input string.
 */
namespace EvtaRo.Helpers
{
    public interface IHashingHelper
    {
        string Md5Hash(string input);
    }
}
