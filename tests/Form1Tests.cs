using System;
using System.Diagnostics;
using System.IO;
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
            port += 1;
            portal = new Portal(port, modules);
            portal.Start();
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", port);
            return Shown(new Form1(args));
        }

        private static Form1 Shown(Form1 form)
        {
            form.Show();
            Application.DoEvents();
            return form;
        }

        private static Button Button(Form form, string name)
        {
            return (Button)form.Controls[name];
        }

        // The addresses the browser was given, once it has run or a few seconds have passed
        private string[] Opened()
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (!File.Exists(browserLog) && waited.Elapsed.TotalSeconds < 5)
            {
                Thread.Sleep(100);
            }
            return File.Exists(browserLog) ? File.ReadAllLines(browserLog) : new string[0];
        }

        public void Dispose()
        {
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
                Assert.Equal((form.ClientSize.Width - pp.Width) / 2, pp.Left);
                Assert.Equal((form.ClientSize.Height - pp.Height) / 2, pp.Top);
            }
        }

        [Fact]
        public void UnreachablePortalShowsNoButton()
        {
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", ClosedPort);

            using (Form1 form = Shown(new Form1(new string[0])))
            {
                Assert.False(Button(form, "btnProductManager").Visible);
                Assert.False(Button(form, "btnPowerPublish").Visible);
            }
        }

        [Fact]
        public void PortalOpensThePortalAndCloses()
        {
            using (Form1 form = Start(new[] { "portal" }))
            {
                Assert.True(form.IsDisposed);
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

                Assert.Matches("^http://publish\\.portal-host\\.example/poe/publish\\.aspx\\?sid=[0-9a-f]{32}$", Assert.Single(Opened()));
            }
        }

        [Fact]
        public void UnreachablePortalOpensNothingAndCloses()
        {
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", ClosedPort);

            using (Form1 form = Shown(new Form1(new[] { "PORTAL" })))
            {
                Assert.True(form.IsDisposed);
                Assert.Empty(Opened());
            }
        }
    }
}
