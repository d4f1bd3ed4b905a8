/*
 * Shared helpers for the suite: finding the repository and build outputs, making scratch folders,
 * running child programs with captured output, polling for a condition, and reading and writing
 * Mono's file-based registry as another process sees it. Test parallelism is turned off for the
 * assembly, since tests share the real registry and the single Applications.cfg. AppsConfigBackup
 * and RegistryBackup snapshot that shared state at construction and put it back on dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Win32;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Fennotra.Tests
{
    /// <summary>Where the suite's programs and stand-ins are, and how the tests start them.</summary>
    static class TestEnvironment
    {
        /// <summary>
        /// Walks up from the test binaries' folder to the one holding Fennotra.sln.
        /// </summary>
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        public static readonly string Stubs = Path.Combine(Root, "stubs");
        public static readonly string AppsConfig = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Fennotra Software", "Applications.cfg");
        /// <summary>
        /// Read from the assembly's metadata; Single throws if no "Configuration" entry, or more
        /// than one, is present.
        /// </summary>
        private static readonly string Configuration = typeof(TestEnvironment).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "Configuration").Value;

        /// <summary>
        /// The trailing slash is trimmed first because GetDirectoryName of a path ending in '/'
        /// returns that same folder and the walk would not move up; with no solution file anywhere
        /// above, the walk ends in an exception at the file-system root.
        /// </summary>
        private static string FindRoot(string dir) => File.Exists(Path.Combine(dir, "Fennotra.sln")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));

        /// <summary>
        /// For example, Output("src/Uninstall", "Uninstall.exe") gives
        /// Root/src/Uninstall/bin/&lt;Configuration&gt;/net48/Uninstall.exe.
        /// </summary>
        public static string Output(string project, string program) => Path.Combine(Root, project, "bin", Configuration, "net48", program);

        public static string NewFolder()
        {
            // A new GUID per call keeps folders apart; nothing here deletes them.
            var folder = Path.Combine(Path.GetTempPath(), "fennotra-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Given variables are added to, or override, the inherited environment. Standard output
        /// and error are appended line by line to one builder in arrival order; the caller owns and
        /// disposes the process.
        /// </summary>
        public static Process Start(string file, string args, IDictionary<string, string> environment, StringBuilder output)
        {
            var info = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var variable in environment)
                info.EnvironmentVariables[variable.Key] = variable.Value;
            var process = new Process { StartInfo = info };
            // Handlers run on pool threads, so appends are locked; at end of stream Data is null
            // and AppendLine adds an empty line.
            DataReceivedEventHandler keep = (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.OutputDataReceived += keep;
            process.ErrorDataReceived += keep;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        public static (int ExitCode, string Output) Run(string file, string args, IDictionary<string, string> environment)
        {
            var output = new StringBuilder();
            using (var process = Start(file, args, environment, output))
            {
                // After 60 seconds the child is killed; the untimed wait that follows also lets
                // the asynchronous output handlers finish, so the returned text is complete.
                if (!process.WaitForExit(60000))
                    process.Kill();
                process.WaitForExit();
                return (process.ExitCode, output.ToString());
            }
        }

        /// <summary>
        /// Checks every 200 ms and returns true as soon as the condition holds; the condition is
        /// checked before the time is, so it runs at least once even with zero seconds.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds = 30)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                if (stopwatch.Elapsed.TotalSeconds > seconds)
                    return false;
                Thread.Sleep(200);
            }
            return true;
        }

        // Mono's registry, as another process sees it: a folder per key (lower case), its values in values.xml
        public static string RegistryKeyFolder(string store, string key) => Path.Combine(store, key.ToLowerInvariant().Replace('\\', '/'));

        public static void WriteRegistryValues(string store, string key, IDictionary<string, string> values)
        {
            var folder = RegistryKeyFolder(store, key);
            Directory.CreateDirectory(folder);
            // Every value is written with type "string", whatever it holds.
            new XElement("values", values.Select(v => new XElement("value", new XAttribute("name", v.Key), new XAttribute("type", "string"), v.Value)))
                .Save(Path.Combine(folder, "values.xml"));
        }

        public static Dictionary<string, string> ReadRegistryValues(string store, string key)
        {
            var file = Path.Combine(RegistryKeyFolder(store, key), "values.xml");
            // Null when the key has no values.xml; ToDictionary throws if a value name appears
            // twice.
            return !File.Exists(file) ? null : XElement.Load(file).Elements("value").ToDictionary(v => (string)v.Attribute("name"), v => v.Value);
        }

        public static string UserVariable(string home, string name)
        {
            string value = null;
            // Null when the Environment key file or the named value is missing.
            ReadRegistryValues(Path.Combine(home, ".mono", "registry", "CurrentUser"), "Environment")?.TryGetValue(name, out value);
            return value;
        }
    }

    /// <summary>Puts Applications.cfg back as the test found it.</summary>
    sealed class AppsConfigBackup : IDisposable
    {
        /// <summary>
        /// Null records that the file did not exist, so Dispose deletes whatever the test created.
        /// </summary>
        private readonly byte[] _saved = File.Exists(TestEnvironment.AppsConfig) ? File.ReadAllBytes(TestEnvironment.AppsConfig) : null;

        public void Dispose()
        {
            if (_saved != null)
                File.WriteAllBytes(TestEnvironment.AppsConfig, _saved);
            else
                File.Delete(TestEnvironment.AppsConfig);
        }
    }

    /// <summary>Puts registry keys (values and subkeys) back as the test found them.</summary>
    sealed class RegistryBackup : IDisposable
    {
        /// <summary>
        /// One key's snapshot: its values with their kinds, and each subkey as a nested node.
        /// </summary>
        private sealed class Node
        {
            public readonly List<(string Name, object Value, RegistryValueKind Kind)> Values = new List<(string, object, RegistryValueKind)>();
            public readonly List<(string Name, Node Key)> Keys = new List<(string, Node)>();
        }

        private readonly List<(RegistryKey Root, string Path, Node Saved)> _keys;

        public RegistryBackup(params (RegistryKey Root, string Path)[] keys)
        {
            // Snapshots are taken here, before the test changes anything.
            _keys = keys.Select(k => (k.Root, k.Path, Save(k.Root, k.Path))).ToList();
        }

        private static Node Save(RegistryKey parent, string path)
        {
            using (var key = parent.OpenSubKey(path))
            {
                // A missing key is stored as null, so Dispose only deletes it.
                if (key == null)
                    return null;
                var node = new Node();
                node.Values.AddRange(key.GetValueNames().Select(n => (n, key.GetValue(n), key.GetValueKind(n))));
                // Recurses to every depth of subkeys.
                node.Keys.AddRange(key.GetSubKeyNames().Select(n => (n, Save(key, n))));
                return node;
            }
        }

        private static void Restore(RegistryKey parent, string path, Node node)
        {
            using (var key = parent.CreateSubKey(path))
            {
                // Each value's kind is restored with it, so a DWORD comes back as a DWORD rather
                // than a string.
                node.Values.ForEach(v => key.SetValue(v.Name, v.Value, v.Kind));
                node.Keys.ForEach(k => Restore(key, k.Name, k.Key));
            }
        }

        public void Dispose()
        {
            foreach (var (root, path, saved) in _keys)
            {
                // The whole tree goes first so anything the test added disappears; false means no
                // error when it does not exist.
                root.DeleteSubKeyTree(path, false);
                if (saved != null)
                    Restore(root, path, saved);
            }
        }
    }
}
