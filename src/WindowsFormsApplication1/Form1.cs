/*
 * Signs this machine in to a web portal and opens the resulting pages in the system browser. The
 * constructor runs the login first. GetInitialPage fetches the login form and records the address
 * it ended at, and FormValue pulls hidden fields from that form. A COM object supplies machine
 * details, then PostInitialPage posts everything back and RedirectURL reads the redirect target
 * from the reply. The query string of that target is kept in session and appended to the module
 * links; with a "portal" argument the target opens directly, otherwise ShowModules reveals one
 * button per module frame found on the target page.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Forms;
using System.Diagnostics;
using System.Text;

namespace WindowsFormsApplication1
{
    public class Form1 : Form
    {
        /// <summary>
        /// Both buttons start hidden; ShowModules makes one visible only when its frame marker is
        /// present in the portal page.
        /// </summary>
        private Button btnProductManager;
        private Button btnPowerPublish;
        /// <summary>
        /// False in portal mode, where Form1_Shown closes the window as soon as it appears; true
        /// when the module buttons are to be used.
        /// </summary>
        private bool showModules = false;
        /// <summary>
        /// Everything after the last '?' of the portal address; empty when login failed, which
        /// makes both button handlers do nothing.
        /// </summary>
        private string session = "";
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// The whole login runs synchronously here, before Application.Run shows the window, so a
        /// slow portal delays the form.
        /// </summary>
        public Form1(string[] args)
        {
            InitializeComponent();

            string URL = RegisterPOE();

            // Get session id from URL to pass to Product Manager and Powerpublish
            session = URL.Substring(URL.LastIndexOf('?') + 1);

            // The argument is compared case-insensitively, so "Portal" also launches the browser;
            // no arguments means module mode.
            if (args != null && args.Length > 0 && args[0].ToLower() == "portal")
            {
                LaunchPOE(URL);
            }
            else
            {
                showModules = true;
                ShowModules(URL);
            }
        }

        /// <summary>
        /// Downloads the page at the portal address and decides from its frame markers which
        /// buttons to show. An empty address does nothing; a WebException is reported and leaves
        /// the page empty, so no button appears.
        /// </summary>
        private void ShowModules(string PortalURL)
        {
            string PortalPage = "";
            int Modules = 0;
            bool ShowPMWeb = false;
            bool ShowPowerPublish = false;

            if (PortalURL != null && PortalURL.Length > 0)
            {
                HttpWebRequest WebReq = (HttpWebRequest)WebRequest.Create(PortalURL);
                WebReq.AutomaticDecompression = DecompressionMethods.GZip; // response is compressed

                try
                {
                    using (HttpWebResponse WebResp = (HttpWebResponse)WebReq.GetResponse())
                    {
                        using (Stream objStream = WebResp.GetResponseStream())
                        {
                            using (StreamReader objReader = new StreamReader(objStream))
                            {
                                PortalPage = objReader.ReadToEnd();
                            }
                        }
                    }
                }
                catch (WebException ex)
                {
                    MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                // The markers are matched as exact text, including attribute order and quoting.
                if (PortalPage.Contains("<frame frameborder=\"0\" name=\"_pmweb\""))
                {
                    btnProductManager.Visible = true;
                    Modules += 1;
                    ShowPMWeb = true;
                }

                if (PortalPage.Contains("<frame frameborder=\"0\" name=\"_powerpublish\""))
                {
                    btnPowerPublish.Visible = true;
                    Modules += 1;
                    ShowPowerPublish = true;

                }

                // Centres a lone button in the client area: with the 284x89 client size and a
                // 94x46 button, Left = (284-94)/2 = 95 and Top = (89-46)/2 = 21. When both modules
                // are found they keep their designer positions.
                if (Modules == 1 && ShowPMWeb)
                {
                    btnProductManager.Left = (ClientSize.Width - btnProductManager.Width) / 2;
                    btnProductManager.Top = (ClientSize.Height - btnProductManager.Height) / 2;
                }

                if (Modules == 1 && ShowPowerPublish)
                {
                    btnPowerPublish.Left = (ClientSize.Width - btnPowerPublish.Width) / 2;
                    btnPowerPublish.Top = (ClientSize.Height - btnPowerPublish.Height) / 2;
                }
            }
        }

        /// <summary>
        /// Performs the two-step login and returns the redirect target, or an empty string if any
        /// step throws, in which case the exception message is shown instead.
        /// </summary>
        private string RegisterPOE()
        {
            string URL;
            string lsi = null;
            string aid = null;
            string cid = null;
            string cname = null;
            string version = null;
            string osversion = null;
            string ieversion = null;

            string FinalURL;

            FinalURL = "";
            try
            {
                // URL receives the address the GET actually ended at after redirects, and the form
                // is posted back there.
                string RespPage = GetInitialPage(out URL);  // URL is out variable

                lsi = FormValue(RespPage, "lsi");
                string salt = FormValue(RespPage, "salt");
                aid = FormValue(RespPage, "aid");
                string __viewstate = FormValue(RespPage, "__VIEWSTATE");
                string __viewstategenerator = FormValue(RespPage, "__VIEWSTATEGENERATOR");

                // The COM object is created by ProgID and called late-bound through dynamic, so a
                // missing registration or member fails only at run time and lands in the catch
                // below.
                dynamic WELSATROCmd = Microsoft.VisualBasic.Interaction.CreateObject("welsatroOnlineExplorer.welsatroPOECMD");
                // The salt read from the page goes only into ComputerID; PostInitialPage sends the
                // salt field itself empty.
                cid = WELSATROCmd.ComputerID(salt);
                cname = WELSATROCmd.ComputerName();
                version = WELSATROCmd.Version();
                osversion = WELSATROCmd.OSVersion();
                ieversion = WELSATROCmd.IEVersion();

                FinalURL = PostInitialPage(URL, lsi, aid, cid, cname, version, osversion, ieversion, __viewstate, __viewstategenerator);

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            return FinalURL;
        }

        /// <summary>
        /// Opens the address only when it is a non-empty absolute http or https address; otherwise
        /// nothing opens and the form still closes from Form1_Shown.
        /// </summary>
        private void LaunchPOE(string FinalURL)
        {
            if (FinalURL != null && FinalURL.Length > 0 && IsWebUrl(FinalURL))
            {
                Process POEApp = new Process();
                POEApp.StartInfo.UseShellExecute = true;
                SetBrowserAddress(POEApp.StartInfo, FinalURL);
                POEApp.Start();
            }
        }

        /// <summary>
        /// Fetches the fixed login address and returns its body; failures throw to RegisterPOE.
        /// </summary>
        private string GetInitialPage(out string NewURL)
        {
            string strPage = string.Empty;
            string url = @"http://www.portal-host.example/authserver/login.aspx?aid=14&kurl=www.portal-host.example/portal/&pdnuseragent=poe&sid=";
            HttpWebRequest objWebReq = (HttpWebRequest)WebRequest.Create(url);
            objWebReq.AutomaticDecompression = DecompressionMethods.GZip; // response is compressed

            using (HttpWebResponse objResp = (HttpWebResponse)objWebReq.GetResponse())
            {
                // ResponseUri is the final address after any automatic redirects, not necessarily
                // the one requested.
                NewURL = objResp.ResponseUri.AbsoluteUri;
                using (Stream objStream = objResp.GetResponseStream())
                {
                    using (StreamReader objReader = new StreamReader(objStream))
                    {
                        strPage = objReader.ReadToEnd();
                    }
                }
            }

            return strPage;
        }

        /// <summary>
        /// Posts the login form and returns the address the server redirects to.
        /// </summary>
        private string PostInitialPage(string URL, string lsi, string aid, string cid, string cname, 
            string version, string osversion, string ieversion,
            string __viewstate, string __viewstategenerator)
        {
            HttpWebRequest objWebReq = (HttpWebRequest)WebRequest.Create(URL);
            // Redirects are not followed so that the body of the redirect reply, which names the
            // target, is what gets read.
            objWebReq.AllowAutoRedirect = false;

            // Every value is percent-escaped, which keeps the body pure ASCII for the encoding
            // below; a null value would make EscapeDataString throw.
            string strRequest = "lsi=" + Uri.EscapeDataString(lsi);
            strRequest = strRequest + "&salt=" + Uri.EscapeDataString("");
            strRequest = strRequest + "&aid=" + Uri.EscapeDataString(aid);
            strRequest = strRequest + "&cid=" + Uri.EscapeDataString(cid);
            strRequest = strRequest + "&cname=" + Uri.EscapeDataString(cname);
            strRequest = strRequest + "&version=" + Uri.EscapeDataString(version);
            strRequest = strRequest + "&osversion=" + Uri.EscapeDataString(osversion);
            strRequest = strRequest + "&ieversion=" + Uri.EscapeDataString(ieversion);
            strRequest = strRequest + "&__viewstate=" + Uri.EscapeDataString(__viewstate);
            strRequest = strRequest + "&__viewstategenerator=" + Uri.EscapeDataString(__viewstategenerator);

            byte[] arrRequest = Encoding.ASCII.GetBytes(strRequest);
            objWebReq.Method = "POST";
            objWebReq.ContentType = "application/x-www-form-urlencoded";
            // ContentLength is set before GetRequestStream and equals the number of bytes written.
            objWebReq.ContentLength = arrRequest.Length;

            using (Stream objStream = objWebReq.GetRequestStream())
            {
                objStream.Write(arrRequest, 0, arrRequest.Length);
            }

            // No automatic decompression because content is ASCII anyway

            string strPage;
            using (HttpWebResponse objResp = (HttpWebResponse)objWebReq.GetResponse())
            {
                using (StreamReader objReader = new StreamReader(objResp.GetResponseStream()))
                {
                    strPage = objReader.ReadToEnd();
                }
            }

            return RedirectURL(strPage);
        }

        /// <summary>
        /// Extracts the href of the server's "Object moved" page, the text between the marker and
        /// the next single quote; an empty string results when the marker or closing quote is not
        /// found.
        /// </summary>
        private string RedirectURL(string Content)
        {
            string key = "<h2>Object moved to <a href='";
            int ipos = Content.IndexOf(key);
            int ipos_end;
            string output = "";

            // Take text inside the quotes
            if (ipos > 0)
            {
                ipos_end = Content.IndexOf("'", ipos + key.Length);
                if (ipos_end > 0)
                {
                    output = Content.Substring(ipos + key.Length, ipos_end - ipos - key.Length);
                }
            }
            return output;
        }

        /// <summary>
        /// Reads the value attribute of a form input by matching name and value as adjacent text.
        /// For Content containing name="aid" value="abc" and FieldName "aid", the key ends just
        /// before abc, the next double quote ends it, and "abc" is returned. Other attribute orders
        /// or single quotes give an empty string.
        /// </summary>
        private string FormValue(string Content, string FieldName)
        {
            string key = "name=\"" + FieldName + "\" value=\"";
            int ipos = Content.IndexOf(key);
            int ipos_end;
            string output = "";

            // Take text inside the quotes
            if (ipos > 0)
            {
                ipos_end = Content.IndexOf("\"", ipos + key.Length);
                if (ipos_end > 0)
                {
                    output = Content.Substring(ipos + key.Length, ipos_end - ipos - key.Length);
                }
            }

            return output;
        }

        /// <summary>
        /// In portal mode the browser was already launched from the constructor, so the window
        /// closes as soon as it first appears, which ends Application.Run.
        /// </summary>
        private void Form1_Shown(object sender, EventArgs e)
        {
            if (!showModules)
                Close();
        }

        /// <summary>
        /// Opens the product manager page with the session query string appended; nothing happens
        /// without a session.
        /// </summary>
        private void btnProductManager_Click(object sender, EventArgs e)
        {
            if (session != null && session.Length > 0)
            {
                string pmweb_link = "http://www.portal-host.example/pmweb/pmweb.aspx?" + session;
                Process PMWebApp = new Process();
                PMWebApp.StartInfo.UseShellExecute = true;
                SetBrowserAddress(PMWebApp.StartInfo, pmweb_link);
                PMWebApp.Start();
            }
        }

        private void btnPowerPublish_Click(object sender, EventArgs e)
        {
            if (session != null && session.Length > 0)
            {
                // The PowerPublish page is fetched first because the address to open is embedded
                // in it; exceptions from this fetch are not caught here.
                string powerpublish_link = GetPowerPublishLink("http://www.portal-host.example/portal/powerpublish.aspx?" + session);

                // Prevents launching when GetPowerPublishLink returned page text or null instead
                // of an extracted link.
                if (IsWebUrl(powerpublish_link))
                {
                    Process PPAppHtml = new Process();
                    PPAppHtml.StartInfo.UseShellExecute = true;
                    SetBrowserAddress(PPAppHtml.StartInfo, powerpublish_link);
                    PPAppHtml.Start();
                }
            }
        }

        // Mono does not shell-execute an address on Unix: hand it to xdg-open there
        private static void SetBrowserAddress(ProcessStartInfo StartInfo, string url)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                StartInfo.FileName = "xdg-open";
                StartInfo.Arguments = url;
            }
            else
            {
                // Every caller sets UseShellExecute, so an address passed as FileName opens with
                // the default handler.
                StartInfo.FileName = url;
            }
        }

        /// <summary>
        /// True only for absolute http or https addresses; relative paths, file addresses and other
        /// schemes are rejected.
        /// </summary>
        private static bool IsWebUrl(string url)
        {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// Downloads the page at URL and returns the url-decoded link found after the marker. If
        /// the marker or closing parenthesis is missing, the whole page text comes back unchanged;
        /// an empty URL gives null.
        /// </summary>
        private string GetPowerPublishLink(string URL)
        {
            string PowerPublishPage = null;

            if (URL != null && URL.Length > 0)
            {
                HttpWebRequest WebReq = (HttpWebRequest)WebRequest.Create(URL);
                WebReq.AutomaticDecompression = DecompressionMethods.GZip; // response is compressed

                using (HttpWebResponse WebResp = (HttpWebResponse)WebReq.GetResponse())
                {
                    using (Stream objStream = WebResp.GetResponseStream())
                    {
                        using (StreamReader objReader = new StreamReader(objStream))
                        {
                            PowerPublishPage = objReader.ReadToEnd();
                        }
                    }
                }

                // Take the url-encoded link that follows the key, up to the closing parenthesis
                string key = "<a id=\"hlnkPowerPublish\" href=\"command:shellexecopen(http://publish.portal-host.example/poe/?url=";
                int ipos = PowerPublishPage.IndexOf(key);
                int ipos_end;

                if (ipos > 0)
                {
                    ipos_end = PowerPublishPage.IndexOf(")", ipos + key.Length);
                    if (ipos_end > 0)
                    {
                        PowerPublishPage = System.Web.HttpUtility.UrlDecode(PowerPublishPage.Substring(ipos + key.Length, ipos_end - ipos - key.Length));
                    }
                }
            }
            return PowerPublishPage;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the fixed 284x89 dialog with both buttons hidden side by side at x 29 and 158,
        /// and wires the click and Shown handlers.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.btnProductManager = new System.Windows.Forms.Button();
            this.btnPowerPublish = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // btnProductManager
            // 
            this.btnProductManager.Location = new System.Drawing.Point(29, 22);
            this.btnProductManager.Name = "btnProductManager";
            this.btnProductManager.Size = new System.Drawing.Size(94, 46);
            this.btnProductManager.TabIndex = 3;
            this.btnProductManager.Text = "ProductManager";
            this.btnProductManager.UseVisualStyleBackColor = true;
            this.btnProductManager.Visible = false;
            this.btnProductManager.Click += new System.EventHandler(this.btnProductManager_Click);
            // 
            // btnPowerPublish
            // 
            this.btnPowerPublish.Location = new System.Drawing.Point(158, 22);
            this.btnPowerPublish.Name = "btnPowerPublish";
            this.btnPowerPublish.Size = new System.Drawing.Size(94, 46);
            this.btnPowerPublish.TabIndex = 4;
            this.btnPowerPublish.Text = "PowerPublish";
            this.btnPowerPublish.UseVisualStyleBackColor = true;
            this.btnPowerPublish.Visible = false;
            this.btnPowerPublish.Click += new System.EventHandler(this.btnPowerPublish_Click);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 89);
            this.Controls.Add(this.btnPowerPublish);
            this.Controls.Add(this.btnProductManager);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "Form1";
            this.Text = "Bralero Online StartApp";
            this.Shown += new System.EventHandler(this.Form1_Shown);
            this.ResumeLayout(false);

        }
    }
}
