/*
 * Shared limits and checks: port and body cap, exact origin and host matches, virtual printer
 * detection by name, bounded reads from parsed dictionaries, random secrets and a full-length
 * string comparison.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace JalreLor {
    public static class Rules {
        public const int Port = 17465, MaxBody = 18000000;
        public const string Version = "2.2.0";
        /// <summary>
        /// Exact, case-sensitive match; null matches neither.
        /// </summary>
        public static bool OriginAllowed(string origin) { return origin == "https://miletor.tr" || origin == "https://www.miletor.tr"; }
        public static bool HostAllowed(string host) { return host == "127.0.0.1:" + Port; }
        /// <summary>
        /// Substring match after lowercasing, so "Microsoft Print to PDF" counts; null never
        /// matches.
        /// </summary>
        public static bool VirtualPrinter(string s) { s = (s ?? String.Empty).ToLowerInvariant(); return s.Contains("pdf") || s.Contains("xps") || s.Contains("onenote") || s == "fax"; }
        public static double Number(IDictionary<string, object> d, string key, double min, double max) {
            object value; double r;
            // Missing, unparsable, NaN, infinite or out-of-range values throw; invariant culture
            // reads "1.5" the same on any locale.
            if (!d.TryGetValue(key, out value) || !Double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out r) || Double.IsNaN(r) || Double.IsInfinity(r) || r < min || r > max) throw new Exception("Geçersiz ölçü: " + key);
            return r;
        }
        public static string Text(IDictionary<string, object> d, string key) { object v; return d.TryGetValue(key, out v) ? Convert.ToString(v) : String.Empty; }
        /// <summary>
        /// 32 bytes give 44 Base64 characters.
        /// </summary>
        public static string RandomSecret(int size) { byte[] b = new byte[size]; using (RandomNumberGenerator r = RandomNumberGenerator.Create()) r.GetBytes(b); return Convert.ToBase64String(b); }
        /// <summary>
        /// Visits every byte up to the longer length rather than stopping at the first mismatch,
        /// folding the length difference into diff.
        /// </summary>
        public static bool Same(string a, string b) { byte[] x = Encoding.UTF8.GetBytes(a ?? String.Empty), y = Encoding.UTF8.GetBytes(b ?? String.Empty); int diff = x.Length ^ y.Length; for (int i = 0; i < Math.Max(x.Length, y.Length); i++) diff |= (i < x.Length ? x[i] : (byte)0) ^ (i < y.Length ? y[i] : (byte)0); return diff == 0; }
    }
}
