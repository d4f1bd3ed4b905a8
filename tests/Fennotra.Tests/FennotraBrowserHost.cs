/*
 * Test helpers that run the real program and observe it from outside. StubServer starts the Python
 * server and takes its URL from the server's output. FennotraBrowser starts the program with its
 * own HOME, TMPDIR and PATH, points the host API and identity provider at that server, and calls
 * the local API over HTTP. Screen drives and inspects the X display through xdotool and xwininfo.
 * Process starting, waiting and folder helpers come from the static TestEnvironment import.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using SetupUtilities;
using static Fennotra.Tests.TestEnvironment;

namespace Fennotra.Tests
{
    /// <summary>The stand-in server (stubs/server) for the host API, the identity provider and the client's web server.</summary>
    public sealed class StubServer : IDisposable
    {
        private readonly Process _process;
        public readonly string Url;
        /// <summary>
        /// Each server writes its request log in a fresh folder, so Requests sees only that
        /// server's traffic.
        /// </summary>
        public readonly string Log = Path.Combine(NewFolder(), "requests.log");

        public StubServer()
        {
            var output = new StringBuilder();
            // The port is left to the server, so the address is read back from what it prints.
            _process = Start("python3", $"\"{Path.Combine(Stubs, "server", "fennotra_server.py")}\" --port 0 --log \"{Log}\"", new Dictionary<string, string>(), output);
            WaitFor(() => output.ToString().Contains("http://"), 10);
            Url = Regex.Match(output.ToString(), @"http://[\d.:]+").Value;
        }

        /// <summary>
        /// An empty array is returned before the first request has been logged.
        /// </summary>
        public string[] Requests => File.Exists(Log) ? File.ReadAllLines(Log) : new string[0];

        /// <summary>
        /// Posts a form to /login and returns the parsed JSON; tests read id_token and
        /// refresh_token from it, and a negative expiresInSeconds such as -60 gives a token that
        /// has already expired.
        /// </summary>
        public Dictionary<string, object> Login(string clientId, int expiresInSeconds)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                var answer = client.UploadString(Url + "/login", $"client_id={clientId}&expires_in={expiresInSeconds}");
                return new JsonSerializer(new FileReader()).Deserialize<Dictionary<string, object>>(answer);
            }
        }

        /// <summary>
        /// Only the server process is killed; its log file remains.
        /// </summary>
        public void Dispose() => _process.Kill();
    }

    /// <summary>FennotraBrowser.exe started the README's way (stubs/fennotra-browser) with its own HOME, on the stand-in server.</summary>
    public sealed class FennotraBrowser : IDisposable
    {
        private readonly string _tmp = NewFolder();
        private readonly StringBuilder _output = new StringBuilder();
        private readonly Process _process;
        public readonly string Home;
        public readonly string OpenedLog;
        /// <summary>
        /// The utilities folder next to the built program, where the tests look for outbox, spool
        /// and pdfcreator.log.
        /// </summary>
        public static readonly string Utilities = Path.Combine(Path.GetDirectoryName(Output("src/EvtaRo", "FennotraBrowser.exe")), "utilities");

        public FennotraBrowser(StubServer server, string home, string args = "")
        {
            Home = home;
            // the desktop's file handler (xdg-open), recorded instead of opened
            OpenedLog = Path.Combine(_tmp, "opened.log");
            // This script appends its arguments as one line to OpenedLog; putting _tmp first on
            // PATH makes the program find it before any real xdg-open.
            File.WriteAllText(Path.Combine(_tmp, "xdg-open"), $"#!/bin/sh\necho \"$@\" >> \"{OpenedLog}\"\n");
            // The script has to be executable to be found and run through PATH.
            Run("chmod", $"+x \"{Path.Combine(_tmp, "xdg-open")}\"", new Dictionary<string, string>());
            // The AppSettings__ variables override the AppSettings:HostApiBaseUri and
            // AppSettings:IdentityProviderBaseUri configuration keys, following the .NET
            // double-underscore convention.
            _process = Start(Path.Combine(Stubs, "fennotra-browser"), args, new Dictionary<string, string>
            {
                ["HOME"] = home,
                ["TMPDIR"] = _tmp,
                ["PATH"] = _tmp + ":" + Environment.GetEnvironmentVariable("PATH"),
                ["AppSettings__HostApiBaseUri"] = server.Url,
                ["AppSettings__IdentityProviderBaseUri"] = server.Url,
            }, _output);
            // The constructor returns only once the program has printed its listening port,
            // waiting at most 60.
            WaitFor(() => Port != 0, 60);
        }

        public static string NewHome(string clientId)
        {
            var home = NewFolder();
            // The account code is written into Mono's per-user registry under this HOME, so the
            // program starts with a saved Client ID; a null clientId leaves it out, and the
            // program then asks for one.
            if (clientId != null)
                WriteRegistryValues(Path.Combine(home, ".mono", "registry", "CurrentUser"), "Environment", new Dictionary<string, string> { ["FennotraAccountCode"] = clientId });
            return home;
        }

        /// <summary>
        /// The output is read under a lock on the StringBuilder that was handed to Start.
        /// </summary>
        public string Output { get { lock (_output) return _output.ToString(); } }

        public int Port => int.TryParse(Regex.Match(Output, @"listens on http://127\.0\.0\.1:(\d+)").Groups[1].Value, out var port) ? port : 0;

        public bool HasExited => _process.HasExited;

        public int ExitCode => _process.ExitCode;

        /// <summary>
        /// Each line holds the arguments of one xdg-open call, in call order.
        /// </summary>
        public string[] Opened => File.Exists(OpenedLog) ? File.ReadAllLines(OpenedLog) : new string[0];

        // the local API as the web app calls it: POST, JSON in and out; an error answers with its status
        public (HttpStatusCode Status, Dictionary<string, object> Body) Post(string path, string json = "{}")
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                string answer;
                var status = HttpStatusCode.OK;
                try
                {
                    answer = client.UploadString($"http://127.0.0.1:{Port}/jb/{path}", json);
                }
                catch (WebException e) when (e.Response is HttpWebResponse response)
                {
                    status = response.StatusCode;
                    answer = new StreamReader(response.GetResponseStream()).ReadToEnd();
                }
                // An answer that does not start with "{" is wrapped as {"text": answer}, so a
                // plain "None" comes back as text.
                var body = answer.TrimStart().StartsWith("{") ? new JsonSerializer(new FileReader()).Deserialize<Dictionary<string, object>>(answer) : new Dictionary<string, object> { ["text"] = answer };
                return (status, body);
            }
        }

        public object Result(string path, string json = "{}")
        {
            var (status, body) = Post(path, json);
            if (status != HttpStatusCode.OK)
                throw new Exception($"{path}: {status} {string.Join(",", body.Select(p => p.Key + "=" + p.Value))}");
            // A JSON body without "result" makes body["text"] throw KeyNotFoundException.
            return body.TryGetValue("result", out var result) ? result : body["text"];
        }

        // what the API answers a page of this origin that asks (CORS preflight) whether it may call it
        public string AllowedOrigin(string path, string origin)
        {
            var request = WebRequest.CreateHttp($"http://127.0.0.1:{Port}/jb/{path}");
            request.Method = "OPTIONS";
            request.Headers["Origin"] = origin;
            request.Headers["Access-Control-Request-Method"] = "POST";
            request.ContentLength = 0; // else Mono now and then fails to send an OPTIONS request ("Error writing headers")
            using (var response = request.GetResponse())
                return response.Headers["Access-Control-Allow-Origin"];
        }

        public void Dispose()
        {
            // pkill runs even after the program itself has exited.
            if (!_process.HasExited)
                _process.Kill();
            // Chromium, started with its profile under this TMPDIR
            Run("pkill", $"-f \"{_tmp}\"", new Dictionary<string, string>());
        }
    }

    /// <summary>The X display, as a user sees and uses it (xdotool, xwininfo).</summary>
    public static class Screen
    {
        /// <summary>
        /// Output is trimmed, so window ids and geometry strings compare without a trailing
        /// newline.
        /// </summary>
        public static string Xdotool(string args) => Run("xdotool", args, new Dictionary<string, string>()).Output.Trim();

        // top-level windows named so (a regular expression), the visible ones unless told;
        // a window that goes away during the search stops xdotool with an X error, so it searches again
        public static string[] Windows(string name, bool onlyVisible = true)
        {
            // --maxdepth 1 limits the search to top-level windows, and the name is matched as a
            // regular expression.
            var found = Xdotool($"search {(onlyVisible ? "--onlyvisible" : "")} --maxdepth 1 --name \"{name}\"");
            return found.Contains("X Error") ? Windows(name, onlyVisible) : found.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public static string Window(string name, int seconds = 30)
        {
            string[] found = null;
            // found keeps the last search, so the result is null when nothing appears in time.
            WaitFor(() => (found = Windows(name)).Length > 0, seconds);
            return found.FirstOrDefault();
        }

        public static (int X, int Y, int Width, int Height) Geometry(string window)
        {
            // Parses the KEY=VALUE lines from --shell, such as "WIDTH=800", and skips lines that
            // do not split into exactly two parts.
            var values = Xdotool($"getwindowgeometry --shell {window}").Split('\n').Select(l => l.Split('=')).Where(p => p.Length == 2).ToDictionary(p => p[0], p => int.Parse(p[1]));
            return (values["X"], values["Y"], values["WIDTH"], values["HEIGHT"]);
        }

        public static bool IsVisible(string window) => Run("xwininfo", $"-id {window}", new Dictionary<string, string>()).Output.Contains("IsViewable");

        public static void Click(string window, int x, int y)
        {
            // x and y are relative to the window's top-left corner, so a window at (100,50)
            // clicked at (200,47) moves the mouse to (300,97).
            var (left, top, _, _) = Geometry(window);
            Xdotool($"mousemove {left + x} {top + y} click 1");
            // The pause gives the application time to react before the next action.
            System.Threading.Thread.Sleep(300);
        }

        public static void Type(string text)
        {
            // Keystrokes are typed 50 ms apart.
            Xdotool($"type --delay 50 \"{text}\"");
        }
    }
}
