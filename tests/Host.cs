/*
 * Test helper that runs the browser-side Python script as a child process to drive the built host,
 * and reads the certificates the tests use. Root is found once by walking up from the test
 * binaries, certificates come from the configuration directory, and Send turns JSON messages into
 * the host's parsed replies.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json.Linq;

namespace Tests
{
    /// <summary>Sends messages to the built host through stubs/browser.py, as the browser does, and reads the test certificates.</summary>
    static class Host
    {
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);

        static string FindRoot(string dir)
        {
            // BaseDirectory ends with a separator and GetDirectoryName of "a/b/" is "a/b", so the
            // slash is trimmed to go up one level; at the filesystem root without Security.sln,
            // GetDirectoryName returns null and Path.Combine throws.
            return File.Exists(Path.Combine(dir, "Security.sln")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));
        }

        public static string CertPath(string name)
        {
            // Certificates are files named name.cer under certs in XDG_CONFIG_HOME, which must be
            // set.
            return Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), "certs", name + ".cer");
        }

        public static X509Certificate2 Cert(string name)
        {
            return new X509Certificate2(CertPath(name));
        }

        public static string B64(string name)
        {
            return Convert.ToBase64String(File.ReadAllBytes(CertPath(name)));
        }

        /// <summary>Each reply is the JSON text of a message, sent as a JSON string.</summary>
        public static List<JObject> Send(params JObject[] messages)
        {
            var start = new ProcessStartInfo("python3", "\"" + Path.Combine(Root, "stubs", "browser.py") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (Process browser = Process.Start(start))
            {
                foreach (JObject message in messages)
                    browser.StandardInput.WriteLine(message.ToString(Newtonsoft.Json.Formatting.None));
                // Closing input lets the script see the end and exit; without it ReadToEnd would
                // wait forever.
                browser.StandardInput.Close();
                string output = browser.StandardOutput.ReadToEnd();
                browser.WaitForExit();
                // Each output line is a JSON string whose value is the reply's JSON text, so it is
                // parsed twice: first to the string, then to an object.
                return output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(line => JObject.Parse(JToken.Parse(line).Value<string>())).ToList();
            }
        }
    }
}
