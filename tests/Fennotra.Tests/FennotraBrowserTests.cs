/*
 * End-to-end tests against the running program on an X display. The class fixture starts one
 * server and one program with Client ID DEMO, shared by every test in FennotraBrowserTests, after
 * clearing the utilities' earlier output. Tests that need a different start, such as no Client ID,
 * ACME, a given URL or a wait, launch their own FennotraBrowser on the same server and dispose it.
 * Most tests call the local API through Result or Post and then check files, the server's request
 * log, the opened log, user variables or X windows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using SetupUtilities;
using Xunit;
using static Fennotra.Tests.TestEnvironment;

namespace Fennotra.Tests
{
    /// <summary>The stand-in server and one FennotraBrowser started with a saved Client ID, its app open in Chrome.</summary>
    public sealed class RunningFennotraBrowser : IDisposable
    {
        public readonly StubServer Server = new StubServer();
        public readonly FennotraBrowser Browser;
        public readonly string AppWindow;

        public RunningFennotraBrowser()
        {
            // Outputs left by earlier runs are removed, so the mail test's count of one outbox
            // file and the spool contents start clean.
            foreach (var output in new[] { "outbox", "spool" })
                if (Directory.Exists(Path.Combine(FennotraBrowser.Utilities, output)))
                    Directory.Delete(Path.Combine(FennotraBrowser.Utilities, output), true);
            // The log is removed so that SplashPdfCreatorAndNoneUrl can wait for it to be written
            // again.
            File.Delete(Path.Combine(FennotraBrowser.Utilities, "pdfcreator.log"));
            Browser = new FennotraBrowser(Server, FennotraBrowser.NewHome("DEMO"));
            // The fixture is ready only when a window titled exactly "Fennotra DEMO" has appeared,
            // waiting at most 60.
            AppWindow = Screen.Window("^Fennotra DEMO$", 60);
        }

        public void Dispose()
        {
            // The program is disposed before the server it talks to.
            Browser.Dispose();
            Server.Dispose();
        }
    }

    public class FennotraBrowserTests : IClassFixture<RunningFennotraBrowser>
    {
        private readonly RunningFennotraBrowser _running;
        private FennotraBrowser Browser => _running.Browser;
        private StubServer Server => _running.Server;

        public FennotraBrowserTests(RunningFennotraBrowser running)
        {
            _running = running;
        }

        /// <summary>
        /// Serializes anonymous objects into the JSON bodies sent to the API.
        /// </summary>
        private static string Json(object value) => new JsonSerializer(new FileReader()).Serialize(value);

        /// <summary>
        /// Array results are read back as a sequence of strings.
        /// </summary>
        private static string[] Strings(object result) => ((IEnumerable)result).Cast<string>().ToArray();

        // the Client ID dialog has no title: the unnamed top-level window of its size
        private static string ClientIdDialog() =>
            Screen.Windows("^$").FirstOrDefault(w => Screen.Geometry(w).Width > 300 && Screen.Geometry(w).Width < 1000);

        [Fact]
        public void StartAsksForTheClientIdThenOpensItsAppInChrome()
        {
            var home = FennotraBrowser.NewHome(null);
            using (var browser = new FennotraBrowser(Server, home))
            {
                // Passing false includes hidden windows, and the program is expected to have two
                // splash windows.
                Assert.True(WaitFor(() => Screen.Windows("^Fennotra Browser v20", false).Length == 2), "the splash");
                string dialog = null;
                Assert.True(WaitFor(() => (dialog = ClientIdDialog()) != null), "the dialog asks for the Client ID");

                // The count is taken before submitting, so the wait below sees a new endpoint
                // lookup caused by this entry.
                var asked = Server.Requests.Count(r => r.Contains("GetFennotraServerEndpoint"));
                Screen.Click(dialog, 200, 47);
                Screen.Type("bogus");
                Screen.Click(dialog, 280, 80);
                Assert.True(WaitFor(() => Server.Requests.Count(r => r.Contains("GetFennotraServerEndpoint")) > asked));
                // The pause gives the dialog time to close; it must still be visible, and nothing
                // may be saved for the unknown ID.
                Thread.Sleep(1000);
                Assert.True(Screen.IsVisible(dialog), "an unknown Client ID keeps the dialog open");
                Assert.Null(UserVariable(home, "FennotraAccountCode"));

                Screen.Click(dialog, 200, 47);
                // End followed by five BackSpace presses removes the five letters of "bogus".
                Screen.Xdotool("key End BackSpace BackSpace BackSpace BackSpace BackSpace");
                Screen.Type("acme");
                Screen.Click(dialog, 280, 80);

                // Although typed in lower case, the Client ID appears as ACME in the window title,
                // the requested path and the saved variable.
                var app = Screen.Window("^Fennotra ACME$", 60);
                Assert.NotNull(app);
                // The first app request carries this program's port and no idToken, because the
                // new home holds no token.
                Assert.Contains(Server.Requests, r => r.Contains($"GET /client/ACME/?port={browser.Port} "));
                // The page calls the local API and then reports the answer back to the server in a
                // report request.
                Assert.True(WaitFor(() => Server.Requests.Any(r => r.Contains($"GET /client/ACME/report?port={browser.Port}&find_me=%7B%22result%22%3Atrue%7D "))), "the page's own call to the API is answered");
                Assert.True(WaitFor(() => UserVariable(home, "FennotraAccountCode") == "ACME", 10), "the Client ID is saved");
                var (_, _, width, height) = Screen.Geometry(app);
                // With no width or height given, the window is maximized to the display size.
                Assert.Equal(Screen.Xdotool("getdisplaygeometry"), $"{width} {height}");
                Assert.True(WaitFor(() => Screen.Windows("^Fennotra Browser v20").Length == 0, 10), "the splashes are hidden");
            }
        }

        [Fact]
        public void CancellingTheClientIdEndsTheProgramWithTheError()
        {
            using (var browser = new FennotraBrowser(Server, FennotraBrowser.NewHome(null)))
            {
                string dialog = null;
                Assert.True(WaitFor(() => (dialog = ClientIdDialog()) != null));
                // Cancelling leads to an Error window; dismissing it must end the program with
                // exit code 255.
                Screen.Click(dialog, 359, 80);

                var error = Screen.Window("^Error$");
                Assert.NotNull(error);
                Screen.Click(error, 178, 69);
                Assert.True(WaitFor(() => browser.HasExited, 20));
                Assert.Equal(255, browser.ExitCode);
            }
        }

        [Fact]
        public void FilesAreCreatedListedCopiedMovedReadAndDeleted()
        {
            var dir = NewFolder();
            // One call creates both nested folders, a and b.
            Assert.Equal(true, Browser.Result("jbrowser/create_folder", Json(new { folder = dir + "/a/b" })));
            File.WriteAllText(dir + "/a/b/one.txt", "one");

            // Folders c and d do not exist yet, so copy and move must create the destination
            // folder themselves.
            Assert.Equal(true, Browser.Result("jbrowser/copy_file", Json(new { src = dir + "/a/b/one.txt", dest = dir + "/c/two.txt" })));
            Assert.Equal(true, Browser.Result("jbrowser/move_file", Json(new { src = dir + "/c/two.txt", dest = dir + "/d/three.txt" })));
            Assert.Equal(false, Browser.Result("jbrowser/file_exists", Json(new { file = dir + "/c/two.txt" })));
            Assert.Equal(true, Browser.Result("jbrowser/file_exists", Json(new { file = dir + "/d/three.txt" })));
            // read_folder lists the files of the folder as full paths.
            Assert.Equal(new[] { dir + "/a/b/one.txt" }, Strings(Browser.Result("jbrowser/read_folder", Json(new { folder = dir + "/a/b" }))));
            // read_file64 returns the file's bytes Base64-encoded.
            Assert.Equal(Convert.ToBase64String(new byte[] { (byte)'o', (byte)'n', (byte)'e' }), Browser.Result("jbrowser/read_file64", Json(new { file = dir + "/d/three.txt" })));
            Assert.Equal(true, Browser.Result("jbrowser/delete_file", Json(new { file = dir + "/d/three.txt" })));
            Assert.False(File.Exists(dir + "/d/three.txt"));

            // A missing dest parameter gives status 500 with the error text in the body.
            var (status, body) = Browser.Post("jbrowser/copy_file", Json(new { src = dir + "/a/b/one.txt" }));
            Assert.Equal(HttpStatusCode.InternalServerError, status);
            Assert.Equal("Destination parameter is missing", body["error"]);
            // read_folder with no folder parameter also fails with status 500.
            Assert.Equal(HttpStatusCode.InternalServerError, Browser.Post("jbrowser/read_folder").Status);
        }

        [Fact]
        public void FilesAndUrlsAreOpenedAndDownloaded()
        {
            var dir = NewFolder();
            File.WriteAllText(dir + "/doc.txt", "doc");
            var downloads = Path.Combine(Browser.Home, "Downloads");

            Assert.Equal(true, Browser.Result("jbrowser/open_file", Json(new { file = dir + "/doc.txt" })));
            // A missing file is answered with false rather than an error status.
            Assert.Equal(false, Browser.Result("jbrowser/open_file", Json(new { file = dir + "/missing.txt" })));
            Assert.Equal(true, Browser.Result("jbrowser/open_url", Json(new { url = Server.Url + "/files/page" })));
            // A local path is rejected by open_url with an error message.
            Assert.Equal("Url parameter is not a web address", Browser.Post("jbrowser/open_url", Json(new { url = dir + "/doc.txt" })).Body["error"]);
            // The download folder is Downloads under this program's HOME.
            Assert.Equal(downloads, Browser.Result("jbrowser/download_folder"));

            Assert.Equal(true, Browser.Result("jbrowser/download_file", Json(new { url = Server.Url + "/files/report.pdf", file = dir + "/report.pdf" })));
            Assert.Equal("Fennotra file report.pdf\n", File.ReadAllText(dir + "/report.pdf"));
            // Without a target file, each URL is saved in the download folder under the last
            // segment of its path.
            var files = Strings(Browser.Result("jbrowser/download_files", Json(new { urls = new[] { Server.Url + "/files/a.txt", Server.Url + "/files/b.txt" } })));
            Assert.Equal(new[] { downloads + "/a.txt", downloads + "/b.txt" }, files);
            Assert.Equal("Fennotra file b.txt\n", File.ReadAllText(files[1]));
            // show_downloads answers with the plain text "None" and opens the download folder
            // through xdg-open.
            Assert.Equal("None", Browser.Result("main/show_downloads"));

            // The three opens are recorded in call order: the file, the page, then the download
            // folder.
            Assert.True(WaitFor(() => Browser.Opened.Length == 3, 10));
            Assert.Equal(new[] { dir + "/doc.txt", Server.Url + "/files/page", downloads }, Browser.Opened);
        }

        /// <summary>
        /// okFromRight and okFromBottom place the OK click from the dialog's bottom-right corner,
        /// and itemX 0 means no item is clicked; for a folder, chosen is empty, so the expected
        /// answer is dir itself.
        /// </summary>
        [Theory]
        [InlineData("file", 140, 46, 43, 49, "pick.txt")]
        [InlineData("files", 140, 46, 43, 49, "pick.txt")]
        [InlineData("folder", 0, 0, 147, 29, "")]
        public void SelectFsAnswersWhatTheDialogChose(string operation, int itemX, int itemY, int okFromRight, int okFromBottom, string chosen)
        {
            var dir = NewFolder();
            File.WriteAllText(dir + "/pick.txt", "pick");
            var title = "Choose " + operation;
            // The call runs on another task because select_fs answers only after the dialog is
            // closed.
            var select = Task.Run(() => Browser.Result("jbrowser/select_fs", Json(new { operation, title, folderPath = dir, filter = "All files|*.*" })));

            // The folder dialog has its own fixed title, while the file dialogs show the title
            // that was passed.
            var dialog = Screen.Window(operation == "folder" ? "^Browse For Folder$" : $"^{title}$");
            Assert.NotNull(dialog);
            if (itemX != 0)
                Screen.Click(dialog, itemX, itemY);
            var (_, _, width, height) = Screen.Geometry(dialog); // Mono's file dialog keeps the size it last had
            Screen.Click(dialog, width - okFromRight, height - okFromBottom);

            // The call must return within 20 seconds once OK is clicked.
            Assert.True(select.Wait(20000));
            Assert.Equal(new[] { Path.Combine(dir, chosen).TrimEnd('/') }, Strings(select.Result));
        }

        [Fact]
        public void MailAndPrintGoThroughTheUtilities()
        {
            var dir = NewFolder();
            File.WriteAllText(dir + "/invoice.pdf", "invoice");
            var outbox = Path.Combine(FennotraBrowser.Utilities, "outbox");

            Assert.Equal(true, Browser.Result("jbrowser/send_mail", Json(new { recipients = new[] { "ann@example.com", "bob@example.com" }, subject = "Invoice", body = "Attached.", attachments = new[] { dir + "/invoice.pdf" } })));
            // The mail utility is expected to leave exactly one message file in outbox.
            Assert.True(WaitFor(() => Directory.Exists(outbox) && Directory.GetFiles(outbox).Length == 1, 10));
            var mail = File.ReadAllText(Directory.GetFiles(outbox).Single());
            Assert.Contains("To: ann@example.com, bob@example.com", mail);
            Assert.Contains("Subject: Invoice", mail);
            Assert.Contains("filename=\"invoice.pdf\"", mail);
            // A missing subject is rejected with this error message.
            Assert.Equal("Subject parameter is missing", Browser.Post("jbrowser/send_mail", Json(new { recipients = new[] { "ann@example.com" }, body = "x" })).Body["error"]);

            // The settings string from print_settings is reused unchanged for the second print.
            var settings = (string)Browser.Result("jbrowser/print_settings");
            Assert.Contains("Printer", settings);
            Assert.Equal(true, Browser.Result("jbrowser/print", Json(new { file = dir + "/invoice.pdf", settings = "copies=2" })));
            // Printing copies the file into spool under its own name.
            Assert.Equal("invoice", File.ReadAllText(Path.Combine(FennotraBrowser.Utilities, "spool", "invoice.pdf")));
            File.WriteAllText(dir + "/my invoice.pdf", "my invoice");
            // A file name with a space has to reach the spool intact.
            Assert.Equal(true, Browser.Result("jbrowser/print", Json(new { file = dir + "/my invoice.pdf", settings })));
            Assert.Equal("my invoice", File.ReadAllText(Path.Combine(FennotraBrowser.Utilities, "spool", "my invoice.pdf")));
            // Post is used instead of Result because a failed print answers with result false and
            // an error text starting with "Error"; the status is not checked.
            var (_, failed) = Browser.Post("jbrowser/print", Json(new { file = dir + "/missing.pdf", settings = "copies=1" }));
            Assert.Equal(false, failed["result"]);
            Assert.StartsWith("Error", (string)failed["error"]);
        }

        [Fact]
        public void StoredIdTokenFollowsTheClientIdsMfaIsPassedAtTheNextStartRefreshedWhenExpired()
        {
            // DEMO's token is valid for an hour.
            var demo = Server.Login("DEMO", 3600);
            Assert.Equal(true, Browser.Result("jbrowser/set_id_token", Json(new { idToken = demo["id_token"], refreshToken = demo["refresh_token"] })));
            // DEMO has no MFA, so SessionService stores the token under FennotraBrowserIdToken.
            Assert.True(WaitFor(() => UserVariable(Browser.Home, "FennotraBrowserIdToken") == (string)demo["id_token"], 10), "DEMO has no MFA");

            // ACME uses MFA, as the identity provider answers at start
            var expired = Server.Login("ACME", -60);
            // A separate home with ACME saved, so this start reads the MFA flag for ACME.
            var home = FennotraBrowser.NewHome("ACME");
            using (var acme = new FennotraBrowser(Server, home))
            {
                Assert.NotNull(Screen.Window("^Fennotra ACME$", 60));
                // The has-mfa request shows that StartChromeService asked the identity provider at
                // start.
                Assert.Contains(Server.Requests, r => r.Contains("GET /client-setup/ACME/has-mfa "));
                Assert.Equal(true, acme.Result("jbrowser/set_id_token", Json(new { idToken = expired["id_token"], refreshToken = expired["refresh_token"] })));
                Assert.True(WaitFor(() => UserVariable(home, "FennotraIdToken") == (string)expired["id_token"], 10));
                Assert.Equal(expired["refresh_token"], UserVariable(home, "FennotraRefreshToken"));
                // With MFA, nothing is written to the non-MFA variable.
                Assert.Null(UserVariable(home, "FennotraBrowserIdToken"));
            }
            // The window must be gone once the program is disposed.
            Assert.True(WaitFor(() => Screen.Windows("^Fennotra ACME$").Length == 0, 20));

            // the next start, on a copy of this user's profile
            var copy = NewFolder();
            // Only .mono, which holds the saved user variables including the expired token, is
            // copied into the new home.
            Run("cp", $"-r \"{home}/.mono\" \"{copy}/\"", new Dictionary<string, string>());
            // Width and height are given, so the window must come up at 800 by 600 instead of
            // maximized.
            using (var next = new FennotraBrowser(Server, copy, "--width=800 --height=600"))
            {
                var app = Screen.Window("^Fennotra ACME$", 60);
                Assert.NotNull(app);
                // The expired token is refreshed through POST /token during start.
                Assert.Contains(Server.Requests, r => r.Contains("POST /token "));
                string refreshed = null;
                // The stored id token has to change from the expired one, and the refresh token is
                // replaced too.
                Assert.True(WaitFor(() => (refreshed = UserVariable(copy, "FennotraIdToken")) != (string)expired["id_token"], 10));
                Assert.NotEqual(expired["refresh_token"], UserVariable(copy, "FennotraRefreshToken"));
                // The launch URL carries the refreshed token, not the expired one.
                Assert.Contains(Server.Requests, r => r.Contains($"GET /client/ACME/?port={next.Port}&idToken={refreshed} "));
                var (_, _, width, height) = Screen.Geometry(app);
                Assert.Equal((800, 600), (width, height));
            }
        }

        [Fact]
        public void AppWindowIsFoundAndSized()
        {
            // find_me answers true and focuses the app window when a window with that title
            // exists, and false otherwise.
            Assert.Equal(true, Browser.Result("main/find_me", Json(new { title = "Fennotra DEMO" })));
            Assert.Equal(_running.AppWindow, Screen.Xdotool("getwindowfocus"));
            Assert.Equal(false, Browser.Result("main/find_me", Json(new { title = "No such window" })));
            // The server's URL is the app's origin here, so only that origin gets an
            // Access-Control-Allow-Origin header.
            Assert.Equal(Server.Url, Browser.AllowedOrigin("main/find_me", Server.Url));
            Assert.Null(Browser.AllowedOrigin("main/find_me", "http://elsewhere.example"));

            // The window is centred: on a 1920x1080 display it goes to ((1920-800)/2,
            // (1080-600)/2) = (560, 240).
            Assert.Equal(true, Browser.Result("main/set_wnd_size", Json(new { title = "Fennotra DEMO", width = 800, height = 600 })));
            var screen = Screen.Xdotool("getdisplaygeometry").Split(' ').Select(int.Parse).ToArray();
            Assert.True(WaitFor(() => Screen.Geometry(_running.AppWindow) == ((screen[0] - 800) / 2, (screen[1] - 600) / 2, 800, 600), 5));
            // An unknown title gives false.
            Assert.Equal(false, Browser.Result("main/set_wnd_size", Json(new { title = "No such window", width = 800, height = 600 })));
        }

        [Theory]
        [InlineData("main/close_me", "Fennotra report")]
        [InlineData("main/close_disable_extension", "Disable developer mode extensions")]
        public void ChromeWindowsAreClosed(string endpoint, string title)
        {
            var output = new System.Text.StringBuilder();
            // A separate Chrome is started with its own TMPDIR, showing a data URL page that
            // carries only the given title.
            var chrome = Start(Path.Combine(Stubs, "chrome", "chrome"), $"--app=\"data:text/html,<title>{title}</title>\"", new Dictionary<string, string> { ["TMPDIR"] = NewFolder() }, output);
            try
            {
                Assert.NotNull(Screen.Window($"^{title}$", 60));
                // Only the side effect is checked: the window closes, and Chrome, with no window
                // left, ends.
                Browser.Result(endpoint, Json(new { title }));
                Assert.True(WaitFor(() => chrome.HasExited, 20), "Chrome closes its last window and ends");
            }
            finally
            {
                // A Chrome that did not end is killed, so it cannot disturb later tests.
                if (!chrome.HasExited)
                    chrome.Kill();
            }
        }

        [Fact]
        public void SplashPdfCreatorAndNoneUrl()
        {
            // Hidden windows are included, and exactly one splash must remain.
            var splash = Screen.Windows("^Fennotra Browser v20", false).Single();
            Browser.Result("main/show_progressbar");
            Assert.True(WaitFor(() => Screen.IsVisible(splash), 5));
            Browser.Result("main/hide_progressbar");
            Assert.True(WaitFor(() => !Screen.IsVisible(splash), 5));

            Browser.Result("main/show_pdf_creator");
            // The PDF creator utility writes its log into the utilities folder when it is started.
            Assert.True(WaitFor(() => File.Exists(Path.Combine(FennotraBrowser.Utilities, "pdfcreator.log")), 10));

            Assert.Equal(true, Browser.Result("main/set_none_url", Json(new { url = "about:blank" })));
            // set_none_url saves the URL as the user variable FennotraNoneUrl.
            Assert.True(WaitFor(() => UserVariable(Browser.Home, "FennotraNoneUrl") == "about:blank", 10));
        }

        [Fact]
        public void ProgramEndsAfterTheLastWebSocketCloses()
        {
            // --url skips the host API lookup, and --wait gives a short shutdown delay.
            using (var browser = new FennotraBrowser(Server, FennotraBrowser.NewHome("DEMO"), $"--url={Server.Url}/client/ACME/ --wait=2"))
            {
                Assert.NotNull(Screen.Window("^Fennotra ACME$", 60));
                // The four-second sleep outlasts the two given with --wait, so the program must
                // still be running while the page's socket is open.
                Thread.Sleep(4000);
                Assert.False(browser.HasExited, "an open web socket keeps it running");

                // Closing the app window closes its web socket, and with no socket left the
                // program must exit with code 0.
                browser.Result("main/close_me", Json(new { title = "Fennotra ACME" }));
                Assert.True(WaitFor(() => browser.HasExited, 20));
                Assert.Equal(0, browser.ExitCode);
            }
        }
    }
}
