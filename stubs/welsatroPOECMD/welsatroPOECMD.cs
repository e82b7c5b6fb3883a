// Stand-in for the computer-identity component, a COM class on Windows. The launcher creates it by its ProgID
// and calls these five members; each answers from what this machine reports.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace welsatroOnlineExplorer
{
    [ComVisible(true)]
    [ProgId("welsatroOnlineExplorer.welsatroPOECMD")]
    public class welsatroPOECMD
    {
        // A hash of the salt and this machine's identity
        public string ComputerID(string salt)
        {
            string machine = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName;

            using (SHA256 sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(salt + machine))).Replace("-", "");
            }
        }

        public string ComputerName()
        {
            return Environment.MachineName;
        }

        public string Version()
        {
            return typeof(welsatroPOECMD).Assembly.GetName().Version.ToString();
        }

        public string OSVersion()
        {
            return Environment.OSVersion.VersionString;
        }

        // What the registry records for Internet Explorer, empty where nothing is recorded
        public string IEVersion()
        {
            string key = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Internet Explorer";
            return (Registry.GetValue(key, "svcVersion", null) ?? Registry.GetValue(key, "Version", "") ?? "").ToString();
        }
    }
}
