/*
 * Drives a real StatusForm through its buttons. Each test queues work onto one shared STA thread,
 * which sets the Stubs working folder and chosen client info, shows the form, and waits for the
 * first status check to finish. It then clicks buttons and reads private labels by reflection.
 * Background results such as the report POST are awaited by pumping messages until a label
 * changes. Failures on the UI thread are rethrown on the test thread.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace AIRemoteRepair.Tests
{
    public class FormTests
    {
        // Mono's WinForms posts background results to the first thread that made a control, so
        // every form of the tests lives on this one UI thread.
        static readonly BlockingCollection<Action> UiWork = new BlockingCollection<Action>();

        static FormTests()
        {
            // Runs queued actions one at a time for the life of the process; as a background
            // thread it doesn't keep the test run alive.
            var thread = new Thread(() => { foreach (var work in UiWork.GetConsumingEnumerable()) work(); }) { IsBackground = true };
            // The apartment state has to be set before Start, and the Clipboard calls in the tests
            // need STA.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        // Shows a StatusForm on the UI thread, from stubs/ with the given client info, and hands
        // it to body once the first check shows.
        static void WithForm(string reportUrl, Action<StatusForm> body)
        {
            Exception error = null;
            ClientInfoTests.WithClientInfo("{\"ProductName\":\"測試維修\",\"JobId\":\"J-9\",\"ReportUrl\":\"" + reportUrl + "\"}", () => {
                var done = new ManualResetEventSlim();
                UiWork.Add(() => {
                    string old = Environment.CurrentDirectory;
                    // Status checks look in the working folder, so it points at Stubs while the
                    // form lives; finally restores it.
                    Environment.CurrentDirectory = StatusTests.Stubs;
                    try {
                        using (var form = new StatusForm()) {
                            form.Show();
                            // Waits until the headline leaves the placeholder shown during the
                            // first check, so body sees a finished snapshot.
                            Pump(() => Field<Label>(form, "_headline").Text != "檢查中…");
                            body(form);
                        }
                    } catch (Exception e) { error = e; }
                    finally { Environment.CurrentDirectory = old; done.Set(); }
                });
                // Blocks the test thread until the UI action ends, so WithClientInfo doesn't
                // restore the file early.
                done.Wait();
            });
            // Capture keeps the original stack trace when rethrowing.
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>
        /// Polls done while DoEvents processes window messages, so results posted back to this
        /// thread get handled; fails after 30 seconds.
        /// </summary>
        static void Pump(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            while (!done()) {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "timed out");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        static T Field<T>(StatusForm form, string name)
        {
            // Reads a private instance field by name; a mistyped name makes GetField return null
            // and this throws a NullReferenceException.
            return (T)typeof(StatusForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        static Button Button(StatusForm form, string text) { return form.Controls.OfType<Button>().First(b => b.Text == text); }

        static string Feedback(StatusForm form) { return Field<Label>(form, "_feedback").Text; }

        /// <summary>
        /// Binding to port 0 lets the OS choose a loopback port, which is then released so a test
        /// can listen on it or leave it closed.
        /// </summary>
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            return port;
        }

        [Fact]
        public void WindowShowsStatusCopiesAndRefreshes()
        {
            WithForm("", form => {
                Assert.Equal("測試維修", form.Text);
                Assert.Equal("可以連線", Field<Label>(form, "_headline").Text);
                Assert.Equal("100.101.102.103", Field<Label>(form, "_ipVal").Text);
                // With an empty ReportUrl the report button stays hidden.
                Assert.False(Button(form, "回報給技師").Visible);

                Button(form, "複製回報資訊").PerformClick();
                Assert.Equal(Status.ReportText(Field<Snapshot>(form, "_snap"), Field<ClientInfo>(form, "_info")), Clipboard.GetText());
                Assert.StartsWith("已複製", Feedback(form));

                Button(form, "重新整理").PerformClick();
                Assert.Equal("", Feedback(form));
            });
        }

        [Fact]
        public void SendPostsReportAndShowsOutcome()
        {
            int port = FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            string body = null;
            // Serves exactly one request; the body is read on a pool thread and only checked after
            // the listener stops.
            listener.GetContextAsync().ContinueWith(t => {
                body = new StreamReader(t.Result.Request.InputStream).ReadToEnd();
                t.Result.Response.Close();
            });
            try {
                WithForm("http://127.0.0.1:" + port + "/report", form => {
                    Button(form, "回報給技師").PerformClick();
                    Pump(() => Feedback(form) != "回報中…");
                    Assert.Equal("已回報給技師 ✓", Feedback(form));
                });
            } finally { listener.Stop(); }
            Assert.Contains("\"JobId\":\"J-9\"", body);
            Assert.Contains("\"Status\":\"ok\"", body);

            // Nothing listens on this fresh port, so the POST fails.
            WithForm("http://127.0.0.1:" + FreePort() + "/report", form => {
                Button(form, "回報給技師").PerformClick();
                Pump(() => Feedback(form) != "回報中…");
                Assert.StartsWith("回報失敗", Feedback(form));
            });
        }
    }
}
