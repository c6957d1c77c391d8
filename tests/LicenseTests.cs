/*
 * Exercises sign-in and licence checks through the plugin's own commands and dialogs, answered by
 * a local HTTP listener or a separately started server process. Each test class derived from
 * Isolated gets its own settings folder, with the server URLs pointed at a closed port. A test
 * then points BIMSOLID_LICENSE_URL at its responder, may write a session file, and creates a
 * DialogWatcher before calling a command through RunUi. RunUi pumps messages until the command's
 * task ends, while the watcher's timer acts on each new form, records it in Seen and closes it.
 * The watcher must exist before RunUi, because it snapshots the forms already open when it is
 * created.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ExportSolidPlugin;
using ExportSolidPlugin.Palette.Alerts;
using Xunit;

namespace BIMSolid.Tests
{
    // Sign-in and the licence states.
    public sealed class LicenseTests : LicenseTestKit.Isolated
    {
        [Fact]
        public void Bimsolid_RefusedSignIn_ShowsServerMessage_CachesNothing_PaletteStaysClosed()
        {
            // Runs the server program from the repository as its own process on a free port;
            // check.php is appended to its base URL.
            using var server = LicenseTestKit.StandIn.Start("LicenseServer");
            Environment.SetEnvironmentVariable("BIMSOLID_LICENSE_URL", server.BaseUrl + "check.php");
            // Opens the repository's sample drawing for the command. Disposing closes it without
            // saving.
            using var doc = LicenseTestKit.OpenSampleDrawing();

            // Counts ticks that find the sign-in dialog. The post-increment makes only the first
            // tick fill in the form and submit it.
            int stage = 0;
            using var watcher = new LicenseTestKit.DialogWatcher(form =>
            {
                // Forms other than the sign-in dialog are recorded and closed at once.
                // Assert.Single below then shows that none appeared.
                if (!(form is LoginDialog)) return true;
                if (stage++ == 0)
                {
                    LicenseTestKit.Find<TextBox>(form, "txtEmail").Text = "user@example.com";
                    LicenseTestKit.Find<TextBox>(form, "txtPassword").Text = "secret";
                    LicenseTestKit.Click(LicenseTestKit.Find<Control>(form, "btnSignIn"));
                    // Returning false keeps the dialog open, so later ticks can wait for the
                    // server's answer.
                    return false;
                }
                string msg = LicenseTestKit.Find<Label>(form, "lblMessage").Text;
                // The dialog is recorded and closed only once its message is set and past the
                // in-progress text, so Seen holds the server's answer.
                return msg.Length > 0 && msg != "Signing in...";
            });

            // The command runs synchronously inside start(), and its modal dialog pumps messages
            // itself, so the watcher works during the call. The completed task then lets RunUi
            // return at once.
            LicenseTestKit.RunUi(() => { Commands.EXPORTSOLIDUI(); return Task.FromResult(0); });

            var login = Assert.Single(watcher.Seen);
            Assert.StartsWith("LoginDialog|", login);
            Assert.Contains("This email is not registered", login);
            Assert.Equal(LicenseStatus.NotRegistered, LicenseManager.Current?.Status);
            // A refused sign-in leaves neither a session file nor a cached email.
            Assert.False(File.Exists(LicenseManager.SessionFilePath));
            Assert.Equal("", LicenseManager.GetCachedEmail());
            // No undisposed form of the palette's window type may remain open.
            Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f.GetType().Name == "SmoothForm" && !f.IsDisposed);
        }

        [Fact]
        public void SignIn_EmptyField_ShowsMessageInDialog_SendsNothing()
        {
            // The responder answers every POST, so Posts shows whether the dialog sent anything at
            // all.
            using var responder = new LicenseTestKit.JsonResponder("{\"status\":\"not_registered\"}");
            Environment.SetEnvironmentVariable("BIMSOLID_LICENSE_URL", responder.Url);

            // Fills the form with an empty password, clicks Sign in and returns true at once. The
            // dialog is then recorded with whatever message the click set, and closed with Cancel.
            using var watcher = new LicenseTestKit.DialogWatcher(form =>
            {
                LicenseTestKit.Find<TextBox>(form, "txtEmail").Text = "user@example.com";
                LicenseTestKit.Find<TextBox>(form, "txtPassword").Text = "";
                LicenseTestKit.Click(LicenseTestKit.Find<Control>(form, "btnSignIn"));
                return true;
            });

            // The watcher's Cancel makes ShowLoginDialog return false.
            bool loggedIn = LicenseTestKit.RunUi(() => Task.FromResult(Commands.ShowLoginDialog(skipAutoCheck: true)));

            Assert.False(loggedIn);
            Assert.Equal(new[] { "LoginDialog|Please enter your password." }, watcher.Seen);
            // Zero posts: the empty field is caught in the dialog before any request is made.
            Assert.Equal(0, responder.Posts);
        }

        // Each refusal the server can give shows its own dialog or message box, then the user
        // is signed out (session file deleted) and the sign-in dialog opens again, saying why.
        [Theory]
        [InlineData("expired", "LicenseExpiredDialog|")]
        [InlineData("wrong_device", "WrongDeviceDialog|")]
        [InlineData("no_license", "No Active Plan")]
        [InlineData("not_registered", "Not Registered")]
        [InlineData("not_verified", "Not Verified")]
        public void LicenceCheck_Refused_ShowsItsDialog_SignsOut_OffersSignInAgain(string status, string expectedDialog)
        {
            // Each status comes back as status, error_code and a message. For example, expired
            // gives "Server says expired.", which the reopened sign-in dialog must show.
            using var responder = new LicenseTestKit.JsonResponder(
                "{\"status\":\"" + status + "\",\"error_code\":\"" + status + "\",\"message\":\"Server says " + status + ".\"}");
            Environment.SetEnvironmentVariable("BIMSOLID_LICENSE_URL", responder.Url);
            // The saved session supplies the email and token that the check must send.
            LicenseTestKit.WriteSession("user@example.com", "token-1");
            // With no act, each new form is recorded and closed straight away: sign-in dialogs
            // with Cancel, the others with OK.
            using var watcher = new LicenseTestKit.DialogWatcher();

            bool accepted = LicenseTestKit.RunUi(() =>
                Commands.EnsureLicenseValidAsync(owner: null, forceServerCheck: true, showRuntimeDialog: true));

            Assert.False(accepted);
            // Exactly two forms: the refusal's own dialog or message box, then the sign-in dialog.
            Assert.Equal(2, watcher.Seen.Count);
            Assert.Contains(expectedDialog, watcher.Seen[0]);
            Assert.Equal("LoginDialog|Server says " + status + ".", watcher.Seen[1]);
            // The request body is JSON carrying the check action and the session token.
            Assert.Contains("\"action\":\"check\"", responder.LastBody);
            Assert.Contains("\"token\":\"token-1\"", responder.LastBody);
            Assert.False(File.Exists(LicenseManager.SessionFilePath));
            Assert.Equal("", LicenseManager.GetCachedEmail());
        }

        [Fact]
        public void LicenceCheck_ServerUnreachable_ShowsNoInternet_KeepsSession()
        {
            // Uses a port FreePort has just released, so nothing listens there and the connection
            // is refused.
            Environment.SetEnvironmentVariable("BIMSOLID_LICENSE_URL", "http://127.0.0.1:" + LicenseTestKit.FreePort() + "/check.php");
            LicenseTestKit.WriteSession("user@example.com", "token-1");
            using var watcher = new LicenseTestKit.DialogWatcher();

            bool accepted = LicenseTestKit.RunUi(() =>
                Commands.EnsureLicenseValidAsync(owner: null, forceServerCheck: true, showRuntimeDialog: true));

            Assert.False(accepted);
            // Only the no-internet dialog shows and no sign-in follows. The cached email remains,
            // so an unreachable server does not sign the user out.
            Assert.Equal(new[] { "NoInternetDialog|" }, watcher.Seen);
            Assert.Equal(LicenseStatus.NoInternet, LicenseManager.Current?.Status);
            Assert.Equal("user@example.com", LicenseManager.GetCachedEmail());
        }
    }

    /// <summary>
    /// Shared helpers, also used by the palette tests: isolation, session files, free ports,
    /// control lookup, a message-pumping runner, a dialog watcher and two kinds of local server.
    /// </summary>
    public static class LicenseTestKit
    {
        /// <summary>Per test: own application data folder (XDG_CONFIG_HOME under Mono), no server URLs, no session.</summary>
        public abstract class Isolated : IDisposable
        {
            // A closed local port: no test ever reaches the hosts named in the code.
            private const string Closed = "http://127.0.0.1:9/";
            /// <summary>
            /// Unique folder per test instance; XDG_CONFIG_HOME is pointed at it for the test's
            /// duration.
            /// </summary>
            private readonly string _dir = Path.Combine(Path.GetTempPath(), "bimsolid-lic-" + Guid.NewGuid().ToString("N"));
            /// <summary>
            /// Saved for Dispose. When it is null, SetEnvironmentVariable removes the variable
            /// again.
            /// </summary>
            private readonly string _oldXdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

            protected Isolated()
            {
                Directory.CreateDirectory(_dir);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _dir);
                Environment.SetEnvironmentVariable("BIMSOLID_LICENSE_URL", Closed);
                Environment.SetEnvironmentVariable("BIMSOLID_UPDATE_URL", Closed);
                // Runs after the variables change, so the test starts with an empty cache and any
                // session file deleted.
                LicenseManager.ClearCache(deleteSessionFile: true);
            }

            public void Dispose()
            {
                // Runs before XDG_CONFIG_HOME is restored, while the settings folder is still the
                // test's own.
                LicenseManager.ClearCache(deleteSessionFile: true);
                // The URLs are left at the closed port rather than restored, so nothing later
                // reaches this test's stopped responder.
                Environment.SetEnvironmentVariable("BIMSOLID_LICENSE_URL", Closed);
                Environment.SetEnvironmentVariable("BIMSOLID_UPDATE_URL", Closed);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldXdg);
                // Errors are ignored so that a locked file does not fail the test during cleanup.
                try { Directory.Delete(_dir, true); } catch { }
            }
        }

        /// <summary>
        /// Writes the session as {"Email":...,"Token":...}. The values go in unescaped, so they
        /// must not contain quotes.
        /// </summary>
        public static void WriteSession(string email, string token)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LicenseManager.SessionFilePath));
            File.WriteAllText(LicenseManager.SessionFilePath, "{\"Email\":\"" + email + "\",\"Token\":\"" + token + "\"}");
            // deleteSessionFile: false drops the cached licence state but keeps the file just
            // written.
            LicenseManager.ClearCache(deleteSessionFile: false);
        }

        public static IDisposable OpenSampleDrawing()
        {
            var path = Path.Combine(RepoRoot, "stubs", "Civil3D", "Sample", "Sample.dwg");
            var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.Open(path, false);
            // Closer turns the close into something a using block can dispose. Errors on close are
            // ignored.
            return new Closer(() => { try { doc.CloseAndDiscard(); } catch { } });
        }

        /// <summary>
        /// Two folders above the test assembly's folder; for example, an assembly in
        /// /repo/tests/bin gives /repo.
        /// </summary>
        public static string RepoRoot =>
            Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(LicenseTestKit).Assembly.Location), "..", ".."));

        public static int FreePort()
        {
            // Port 0 asks the system for any free loopback port. The listener is stopped at once
            // so the caller can bind that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Searches all descendants by Name. Single throws when the name is missing or appears
        /// twice.
        /// </summary>
        public static T Find<T>(Control root, string name) where T : Control =>
            (T)root.Controls.Find(name, true).Single();

        /// <summary>
        /// Raises Click through the protected Control.OnClick, so any control type works, not only
        /// those that have PerformClick.
        /// </summary>
        public static void Click(Control c) =>
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { EventArgs.Empty });

        /// <summary>Runs <paramref name="start"/> on this thread with a WinForms context and pumps messages until it ends.</summary>
        public static T RunUi<T>(Func<Task<T>> start, int timeoutSeconds = 60)
        {
            // Done first, so the new context posts through a control created on this thread.
            BindWinFormsContextToThisThread();
            var old = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            try
            {
                // start() runs synchronously up to its first incomplete await. The continuations
                // come back through the context set above and run inside DoEvents below.
                var task = start();
                var sw = Stopwatch.StartNew();
                while (!task.IsCompleted)
                {
                    // On timeout every open form is cancelled and closed, so no modal dialog
                    // outlives the test, and then the test fails.
                    if (sw.Elapsed.TotalSeconds > timeoutSeconds)
                    {
                        foreach (var f in Application.OpenForms.Cast<Form>().ToList()) { try { f.DialogResult = DialogResult.Cancel; f.Close(); } catch { } }
                        throw new TimeoutException("The UI call did not end.");
                    }
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
                // GetResult rethrows the task's own exception rather than an AggregateException.
                return task.GetAwaiter().GetResult();
            }
            finally
            {
                // Restored even after a timeout, so later code on this thread keeps its previous
                // context.
                SynchronizationContext.SetSynchronizationContext(old);
            }
        }

        // Mono's WindowsFormsSynchronizationContext posts through one static control, made on the first
        // thread that created a control; xunit runs tests on varying threads, so awaits would resume on a
        // thread nobody pumps. Rebind it to this thread (per thread, as .NET Framework does).
        private static void BindWinFormsContextToThisThread()
        {
            var field = typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.Static | BindingFlags.NonPublic);
            // If the runtime has no such static field, there is nothing to rebind.
            if (field == null) return;
            // The context is already bound to a control that needs no Invoke from here, meaning it
            // was created on this thread.
            if (field.GetValue(null) is Control c && !c.InvokeRequired) return;
            var control = new Control();
            // CreateControl makes the handle now, on this thread, which ties the control to it.
            control.CreateControl();
            field.SetValue(null, control);
        }

        /// <summary>
        /// Finds each form that opens (timer on the UI thread), lets <c>act</c> work on it until it
        /// answers true (or 20 s have passed: "TIMEOUT|..."), records "Type|Text" (LoginDialog:
        /// "LoginDialog|message") and closes it.
        /// </summary>
        public sealed class DialogWatcher : IDisposable
        {
            /// <summary>
            /// Windows Forms timer ticks run on the creating thread inside whatever message loop
            /// runs there, modal dialog loops included.
            /// </summary>
            private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 150 };
            private readonly HashSet<Form> _done = new HashSet<Form>();
            /// <summary>
            /// Forms already open when the watcher started. They are never touched, so only forms
            /// opened later are handled.
            /// </summary>
            private readonly HashSet<Form> _existing;
            /// <summary>
            /// Records, per form, when it was first seen, for the 20-second limit.
            /// </summary>
            private readonly Dictionary<Form, Stopwatch> _since = new Dictionary<Form, Stopwatch>();
            public readonly List<string> Seen = new List<string>();

            public DialogWatcher(Func<Form, bool> act = null)
            {
                _existing = new HashSet<Form>(Application.OpenForms.Cast<Form>());
                _timer.Tick += (s, e) =>
                {
                    // The last match in OpenForms is taken, so a message box over a dialog is
                    // handled before the dialog beneath it.
                    var form = Application.OpenForms.Cast<Form>()
                        .LastOrDefault(f => f.Visible && !_done.Contains(f) && !_existing.Contains(f));
                    if (form == null) return;
                    if (!_since.ContainsKey(form)) _since[form] = Stopwatch.StartNew();
                    bool timedOut = _since[form].Elapsed.TotalSeconds > 20;
                    // If act returns false, the form waits for the next tick. A timeout skips act
                    // and records the form anyway.
                    if (!timedOut && act != null && !act(form)) return;

                    _done.Add(form);
                    Seen.Add((timedOut ? "TIMEOUT|" : string.Empty) + Describe(form));
                    // The sign-in dialog ends with Cancel, so the caller sees sign-in given up;
                    // every other form ends with OK.
                    form.DialogResult = form is LoginDialog ? DialogResult.Cancel : DialogResult.OK;
                    // Setting DialogResult ends a modal form, and Close covers a form still shown
                    // modelessly.
                    if (form.Visible) form.Close();
                };
                _timer.Start();
            }

            private static string Describe(Form form)
            {
                // There are three cases. The sign-in dialog is described by its message label, the
                // plugin's own forms by type name and title, and anything else, such as a system
                // message box, as MessageBox with its title.
                if (form is LoginDialog) return "LoginDialog|" + Find<Label>(form, "lblMessage").Text;
                var ns = form.GetType().Namespace ?? string.Empty;
                return ns.StartsWith("ExportSolidPlugin", StringComparison.Ordinal)
                    ? form.GetType().Name + "|" + (form.Text ?? string.Empty)
                    : "MessageBox|" + form.Text;
            }

            public void Dispose()
            {
                _timer.Stop();
                _timer.Dispose();
            }
        }

        /// <summary>The test's own licence responder: one fixed JSON answer to every POST, 200 to GET.</summary>
        public sealed class JsonResponder : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            private readonly string _answer;
            public string Url { get; }
            /// <summary>
            /// Incremented with Interlocked because the loop runs on a pool thread while the test
            /// reads the count.
            /// </summary>
            public int Posts;
            /// <summary>
            /// Holds only the latest POST body; earlier ones are overwritten.
            /// </summary>
            public string LastBody = string.Empty;

            public JsonResponder(string answer)
            {
                _answer = answer;
                Url = "http://127.0.0.1:" + FreePort() + "/check.php";
                _listener.Prefixes.Add(Url.Substring(0, Url.LastIndexOf('/') + 1));
                _listener.Start();
                // The accept loop runs on the thread pool until Dispose stops the listener.
                Task.Run(Loop);
            }

            private void Loop()
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    // GetContext throws once the listener has stopped, and that ends the loop.
                    try { ctx = _listener.GetContext(); } catch { return; }
                    try
                    {
                        // GET and other methods get a fixed ok answer. Only POSTs are recorded and
                        // answered with the configured JSON.
                        string json = "{\"status\":\"ok\"}";
                        if (ctx.Request.HttpMethod == "POST")
                        {
                            using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                                LastBody = r.ReadToEnd();
                            Interlocked.Increment(ref Posts);
                            json = _answer;
                        }
                        var bytes = Encoding.UTF8.GetBytes(json);
                        ctx.Response.ContentType = "application/json";
                        ctx.Response.ContentLength64 = bytes.Length;
                        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        ctx.Response.Close();
                    }
                    catch { }
                }
            }

            public void Dispose()
            {
                // Errors are ignored so that disposal never fails a test.
                try { _listener.Stop(); _listener.Close(); } catch { }
            }
        }

        /// <summary>A server stand-in of stubs/ started as its own process, as the README starts it.</summary>
        public sealed class StandIn : IDisposable
        {
            private readonly Process _process;
            public string BaseUrl { get; }

            private StandIn(Process process, int port)
            {
                _process = process;
                BaseUrl = "http://127.0.0.1:" + port + "/";
            }

            public static StandIn Start(string name, params string[] args)
            {
                // The free port is passed to the server as its first argument and becomes BaseUrl.
                int port = FreePort();
                string exe = Path.Combine(RepoRoot, "stubs", name, "bin", name + ".exe");
                // Fails the test, naming the path, when the server program has not been built.
                Assert.True(File.Exists(exe), exe + " is not built");
                // Started through mono, with each extra argument wrapped in quotes after the port.
                var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + port + " " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                var p = Process.Start(psi);
                // Output is read asynchronously and discarded, so the child never blocks on a full
                // pipe.
                p.OutputDataReceived += (s, e) => { };
                p.ErrorDataReceived += (s, e) => { };
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();

                // Waits up to 20 seconds for the port to accept a TCP connection, trying every 100
                // ms. A process that exits early ends the wait.
                var sw = Stopwatch.StartNew();
                while (sw.Elapsed.TotalSeconds < 20)
                {
                    try
                    {
                        using (var c = new TcpClient()) { c.Connect(IPAddress.Loopback, port); }
                        return new StandIn(p, port);
                    }
                    catch (SocketException) { Thread.Sleep(100); }
                    if (p.HasExited) break;
                }
                // A process that never listened is killed before the failure is thrown.
                try { p.Kill(); } catch { }
                throw new InvalidOperationException(name + " stand-in did not start on port " + port);
            }

            public void Dispose()
            {
                // Waits at most 5 seconds after killing. All errors are ignored so that disposal
                // does not fail a test.
                try { if (!_process.HasExited) _process.Kill(); _process.WaitForExit(5000); } catch { }
                _process.Dispose();
            }
        }

        /// <summary>
        /// Wraps an action as IDisposable so it can end a using block.
        /// </summary>
        private sealed class Closer : IDisposable
        {
            private readonly Action _a;
            public Closer(Action a) { _a = a; }
            public void Dispose() => _a();
        }
    }
}
