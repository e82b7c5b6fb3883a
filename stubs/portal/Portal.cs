// Stand-in for the portal web server (www.portal-host.example). It listens on PORT and is reached on this machine as
// the HTTP proxy (http_proxy=http://127.0.0.1:PORT), so requests arrive with the portal's own host and path.
// It signs in a computer and grants the modules chosen when it starts: pmweb, powerpublish (both by default).
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

namespace PortalStandIn
{
    public class Portal
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string[] modules;
        private readonly ConcurrentDictionary<string, string> logins = new ConcurrentDictionary<string, string>(); // lsi -> __VIEWSTATE
        private readonly ConcurrentDictionary<string, bool> sessions = new ConcurrentDictionary<string, bool>();

        public Portal(int port, params string[] modules)
        {
            this.modules = modules.Length > 0 ? modules : new[] { "pmweb", "powerpublish" };
            listener.Prefixes.Add("http://+:" + port + "/");
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }

                HttpListenerResponse response = context.Response;
                byte[] page = Encoding.UTF8.GetBytes("<html><body>" + Answer(context.Request, response) + "</body></html>");
                response.ContentType = "text/html";
                response.ContentLength64 = page.Length;
                response.OutputStream.Write(page, 0, page.Length);
                response.Close();
            }
        }

        private string Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = request.Url.AbsolutePath;
            string sid = request.QueryString["sid"] ?? "";

            if (path == "/authserver/login.aspx" && request.HttpMethod == "POST")
            {
                NameValueCollection form;
                using (StreamReader reader = new StreamReader(request.InputStream))
                {
                    form = HttpUtility.ParseQueryString(reader.ReadToEnd());
                }

                string viewstate;
                if (logins.TryRemove(form["lsi"] ?? "", out viewstate) && viewstate == form["__viewstate"]
                    && !string.IsNullOrEmpty(form["cid"]) && !string.IsNullOrEmpty(form["cname"]))
                {
                    string session = NewId();
                    sessions[session] = true;
                    string portal = "http://www.portal-host.example/portal/?sid=" + session;
                    response.StatusCode = 302;
                    response.RedirectLocation = portal;
                    return "<h2>Object moved to <a href='" + portal + "'>here</a>.</h2>";
                }
            }

            if (path == "/authserver/login.aspx")
            {
                string lsi = NewId();
                string viewstate = NewId();
                logins[lsi] = viewstate;
                return "<form method=\"post\">" + Hidden("lsi", lsi) + Hidden("salt", NewId()) + Hidden("aid", request.QueryString["aid"])
                    + Hidden("__VIEWSTATE", viewstate) + Hidden("__VIEWSTATEGENERATOR", "C2EE9ABB") + "</form>";
            }

            bool live = sessions.ContainsKey(sid);
            if (path == "/portal/" && live)
            {
                StringBuilder frames = new StringBuilder("<frameset>");
                foreach (string module in modules)
                {
                    frames.Append("<frame frameborder=\"0\" name=\"_" + module + "\" src=\"/" + module + "/?sid=" + sid + "\">");
                }
                return frames + "</frameset>";
            }

            if (path == "/portal/powerpublish.aspx" && live && Array.IndexOf(modules, "powerpublish") >= 0)
            {
                string publish = HttpUtility.UrlEncode("http://publish.portal-host.example/poe/publish.aspx?sid=" + sid);
                return "<a id=\"hlnkPowerPublish\" href=\"command:shellexecopen(http://publish.portal-host.example/poe/?url=" + publish + ")\">PowerPublish</a>";
            }

            if (path == "/portal/" || path == "/portal/powerpublish.aspx")
            {
                return "<p>Not signed in, or the module is not granted.</p>";
            }

            response.StatusCode = 404;
            return "<p>Not found.</p>";
        }

        private static string Hidden(string name, string value)
        {
            return "<input type=\"hidden\" name=\"" + name + "\" value=\"" + HttpUtility.HtmlAttributeEncode(value) + "\" />";
        }

        private static string NewId()
        {
            return Guid.NewGuid().ToString("N");
        }

        static void Main(string[] args)
        {
            new Portal(int.Parse(args[0]), args.Length > 1 ? args[1].Split(',') : new string[0]).Start();
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
