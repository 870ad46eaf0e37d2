/*
 * Builds a machine identifier by running a shell pipeline that prints the IOPlatformUUID line from
 * ioreg, then reduces that line to the bare UUID with a "MAC-" prefix. The result is cached in a
 * static field, so while it is non-empty every later call returns it without starting another
 * process.
 */
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace JalriMex
{
    internal class Fingerprint
    {
        #region Private Members

        private static string GetHash(string s)
        {
            ASCIIEncoding enc = new ASCIIEncoding();
            return GetHexString(SHA1.Create().ComputeHash(enc.GetBytes(s)));
        }

        private static string GetHexString(byte[] bt)
        {
            StringBuilder s = new StringBuilder();
            for (int i = 0; i < bt.Length; i++)
            {
                byte b = bt[i];
                int n, n1, n2;
                n = (int)b;
                n1 = n & 15;
                n2 = (n >> 4) & 15;
                if (n2 > 9)
                    s.Append(((char)(n2 - 10 + (int)'A')).ToString());
                else
                    s.Append(n2.ToString());
                if (n1 > 9)
                    s.Append(((char)(n1 - 10 + (int)'A')).ToString());
                else
                    s.Append(n1.ToString());
                if ((i + 1) != bt.Length && (i + 1) % 2 == 0) s.Append("-");
            }
            return s.ToString();
        }
        #endregion
        /// <summary>
        /// Process-wide cache of the fingerprint; empty means it has not been computed yet.
        /// </summary>
        private static string m_fingerPrint = string.Empty;

        /// <summary>
        /// Initialize the hardware serial number
        /// </summary>
        public static string Value()
        {

            if (string.IsNullOrEmpty(m_fingerPrint))
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "sh";
                // The awk filter keeps only the line containing IOPlatformUUID, so standard output
                // is expected to hold just that one line.
                psi.Arguments = "-c \"ioreg -rd1 -c IOPlatformExpertDevice | awk '/IOPlatformUUID/'\"";
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.RedirectStandardInput = true;
                psi.UserName = Environment.UserName;
                StringBuilder result = new StringBuilder();
                using (Process proc = Process.Start(psi))
                {
                    if (proc is not null)
                    {
                        // Waits for the pipeline to end, then reads all of its standard output;
                        // standard error is redirected but never read.
                        proc.WaitForExit();
                        result.Append(proc.StandardOutput.ReadToEnd());
                    }
                }
                string s = result.ToString();
                // Keeps the part after the first '=' (up to any second one), trims it and strips
                // quotes: a line like "IOPlatformUUID" = "X" becomes X, which is stored as
                // "MAC-X".
                m_fingerPrint = "MAC-" + s.Split('=')[1].Trim().Replace("\"", "");
            }
            return m_fingerPrint;
        }
    }
}
