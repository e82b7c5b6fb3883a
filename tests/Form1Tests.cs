using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using PortalStandIn;
using WindowsFormsApplication1;
using Xunit;

namespace POELauncher.Tests
{
    // Each test starts Form1 as Program does, signing in to the portal stand-in through the proxy setting;
    // the browser stand-in records what is opened in the file BROWSER_LOG names.
    // Each test has a stand-in on a port of its own.
    public class Form1Tests : IDisposable
    {
        /// <summary>
        /// No Portal is ever started here, because StartPortal increments port before using it, so
        /// a proxy on this port finds nothing listening.
        /// </summary>
        private const int ClosedPort = 18089;
        private static int port = ClosedPort;
        private Portal portal;
        private readonly string browserLog = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log");

        public Form1Tests()
        {
            Environment.SetEnvironmentVariable("BROWSER_LOG", browserLog);
        }

        private Form1 Start(string[] args, params string[] modules)
        {
            StartPortal(modules);
            return Shown(new Form1(args));
        }

        private void StartPortal(params string[] modules)
        {
            // Incrementing first gives every portal a port of its own: the first gets 18090, the
            // next 18091. The counter is static so that it carries over between tests, since xUnit
            // builds a new instance of this class for each test.
            port += 1;
            portal = new Portal(port, modules);
            portal.Start();
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", port);
        }

        private static Form1 Shown(Form1 form)
        {
            form.Show();
            // Pumps the window messages queued during Show once, so work that Form1 posted to the
            // message loop can run before the test inspects the form.
            Application.DoEvents();
            return form;
        }

        // Starts Form1 as Shown does, closing each message box it shows; their captions go to messages
        private static Form1 ShownClosingMessages(string[] args, List<string> messages)
        {
            // A WinForms timer ticks on the UI thread, so it fires only while a message loop runs,
            // such as the loop of a modal box Form1 opens. Every 100 ms it closes every open form
            // other than Form1. Disposing it when Shown returns stops it.
            using (System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                closer.Tick += delegate
                {
                    // Copying to a list first matters because closing a form removes it from
                    // Application.OpenForms while the loop is still walking it.
                    foreach (Form open in Application.OpenForms.Cast<Form>().ToList())
                    {
                        if (!(open is Form1))
                        {
                            messages.Add(open.Text);
                            open.Close();
                        }
                    }
                };
                closer.Start();
                return Shown(new Form1(args));
            }
        }

        private static void AssertNoButtonButAnError()
        {
            List<string> messages = new List<string>();

            using (Form1 form = ShownClosingMessages(new string[0], messages))
            {
                Assert.False(Button(form, "btnProductManager").Visible);
                Assert.False(Button(form, "btnPowerPublish").Visible);
                // Exactly one box must have appeared, and its caption must be Form1's own title.
                Assert.Equal(form.Text, Assert.Single(messages));
            }
        }

        private static Button Button(Form form, string name)
        {
            return (Button)form.Controls[name];
        }

        // The addresses the browser was given, once it has run or a few seconds have passed
        private string[] Opened()
        {
            Stopwatch waited = Stopwatch.StartNew();
            // Polls every 100 ms for at most 5 s. If no log ever appears, the result is empty, so
            // tests expecting nothing opened wait the full 5 s.
            while (!File.Exists(browserLog) && waited.Elapsed.TotalSeconds < 5)
            {
                Thread.Sleep(100);
            }
            return File.Exists(browserLog) ? File.ReadAllLines(browserLog) : new string[0];
        }

        public void Dispose()
        {
            // File.Delete does not throw when the file is missing, which is the case whenever the
            // browser never ran.
            File.Delete(browserLog);
            if (portal != null)
            {
                portal.Stop();
            }
        }

        [Fact]
        public void BothModulesShowBothButtonsAtTheirPlaces()
        {
            using (Form1 form = Start(new string[0]))
            {
                Button pm = Button(form, "btnProductManager");
                Button pp = Button(form, "btnPowerPublish");

                Assert.True(pm.Visible);
                Assert.True(pp.Visible);
                Assert.Equal(pm.Top, pp.Top);
                // The buttons sit side by side on one row, with Product Manager strictly to the
                // left.
                Assert.True(pm.Right < pp.Left);
            }
        }

        [Fact]
        public void OnlyPowerPublishIsCentred()
        {
            using (Form1 form = Start(new[] { "modules" }, "powerpublish"))
            {
                Button pp = Button(form, "btnPowerPublish");

                Assert.False(Button(form, "btnProductManager").Visible);
                Assert.True(pp.Visible);
                // Integer division gives the centre: a 300-wide client and a 100-wide button
                // expect Left 100, and a 301-wide client also gives 100.
                Assert.Equal((form.ClientSize.Width - pp.Width) / 2, pp.Left);
                Assert.Equal((form.ClientSize.Height - pp.Height) / 2, pp.Top);
            }
        }

        [Fact]
        public void UnreachablePortalShowsNoButtonButAnError()
        {
            // Nothing listens on ClosedPort, so the very first request fails.
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", ClosedPort);
            AssertNoButtonButAnError();
        }

        [Fact]
        public void UnreachablePortalPageShowsNoButtonButAnError()
        {
            StartPortal();
            // Sign-in succeeds here, but the following /portal/ request fails, so an error after
            // sign-in must also hide both buttons.
            WebRequest.DefaultWebProxy = new SignInOnlyProxy(port);
            AssertNoButtonButAnError();
        }

        [Fact]
        public void PortalOpensThePortalAndCloses()
        {
            using (Form1 form = Start(new[] { "portal" }))
            {
                Assert.True(form.IsDisposed);
                // The session id is a Guid in "N" format, hence exactly 32 lower-case hex digits.
                Assert.Matches("^http://www\\.portal-host\\.example/portal/\\?sid=[0-9a-f]{32}$", Assert.Single(Opened()));
            }
        }

        [Fact]
        public void ProductManagerOpensPMWebWithTheSession()
        {
            using (Form1 form = Start(new string[0]))
            {
                Button(form, "btnProductManager").PerformClick();

                Assert.Matches("^http://www\\.portal-host\\.example/pmweb/pmweb\\.aspx\\?sid=[0-9a-f]{32}$", Assert.Single(Opened()));
            }
        }

        [Fact]
        public void PowerPublishOpensTheDecodedLink()
        {
            using (Form1 form = Start(new string[0]))
            {
                Button(form, "btnPowerPublish").PerformClick();

                // The portal's link wraps this address URL-encoded inside a
                // command:shellexecopen(...?url=...) target, and the browser must get the inner
                // address decoded.
                Assert.Matches("^http://publish\\.portal-host\\.example/poe/publish\\.aspx\\?sid=[0-9a-f]{32}$", Assert.Single(Opened()));
            }
        }

        [Fact]
        public void UnreachablePortalOpensNothingAndCloses()
        {
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", ClosedPort);

            // The upper-case argument must behave like "portal" here, with the form disposed even
            // though the error box is closed by the timer.
            using (Form1 form = ShownClosingMessages(new[] { "PORTAL" }, new List<string>()))
            {
                Assert.True(form.IsDisposed);
                Assert.Empty(Opened());
            }
        }

        // Sends the sign-in to the portal stand-in and every other request to the closed port
        private class SignInOnlyProxy : IWebProxy
        {
            private readonly int portalPort;

            public SignInOnlyProxy(int portalPort)
            {
                this.portalPort = portalPort;
            }

            public ICredentials Credentials { get; set; }

            public Uri GetProxy(Uri destination)
            {
                // Routing goes by path alone: /authserver/ goes to the live portal and anything
                // else to ClosedPort.
                int proxyPort = destination.AbsolutePath.StartsWith("/authserver/") ? portalPort : ClosedPort;
                return new Uri("http://127.0.0.1:" + proxyPort);
            }

            public bool IsBypassed(Uri host)
            {
                // Returning false means no destination skips GetProxy, so every request is routed
                // by path.
                return false;
            }
        }
    }
}
