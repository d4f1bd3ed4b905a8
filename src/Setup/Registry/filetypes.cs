/*
 * Registers a file extension with the shell. It writes a .reg script to a temp file and imports it
 * with reg.exe into the 64-bit registry view, using the caller's runCmd delegate (program,
 * arguments, working folder). It then tells the shell that associations changed and deletes the
 * script.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Setup
{
    class MakeAssociation
    {
        const int SHCNE_ASSOCCHANGED = 0x8000000;
        const int SHCNF_IDLIST = 0;

        [DllImport("Shell32.dll")]
        private static extern int SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);

        public void Apply(String extension, String name, String description, String program, Action<String, String, String> runCmd)
        {
            var tmp_file_name = Path.GetTempFileName();
            // Backslashes in the program path are doubled because .reg string values use backslash
            // escaping. %1 becomes the opened file's path, which both open and edit pass to the
            // program as --path.
            var content = $@"Windows Registry Editor Version 5.00

[HKEY_CLASSES_ROOT\{extension}]
@=""{name}""

[HKEY_CLASSES_ROOT\{name}]
@= ""{description}""

[HKEY_CLASSES_ROOT\{name}\DefaultIcon]
@= ""%1""

[HKEY_CLASSES_ROOT\{name}\Shell]

[HKEY_CLASSES_ROOT\{name}\Shell\edit]

[HKEY_CLASSES_ROOT\{name}\Shell\edit\command]
@=""\""{program.Replace(@"\", @"\\")}\"" --path=\""%1\""""

[HKEY_CLASSES_ROOT\{name}\Shell\open]

[HKEY_CLASSES_ROOT\{name}\Shell\open\command]
@= ""\""{program.Replace(@"\", @"\\")}\"" --path=\""%1\""""
";

            File.WriteAllText(tmp_file_name, content);
            string cmdArgs = $"import \"{tmp_file_name}\" /reg:64";
            runCmd.Invoke(@"reg.exe", cmdArgs, Environment.SystemDirectory);

            // Without this notification, Explorer can keep showing the old icon and handler until
            // it refreshes its association cache.
            SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);

            File.Delete(tmp_file_name);
        }
    }
}
