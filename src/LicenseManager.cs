/*
 * Builds a machine fingerprint and checks a license key against it. GetHardwareId appends the
 * address of the first operational network interface to the machine name, hashes that with SHA-1
 * and keeps the first 16 hex characters. ValidateKey adds a fixed suffix to that ID, hashes it the
 * same way and compares the result with the key. IsLicenseValid joins the two by reading the key
 * through PluginSettings.Load.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;

namespace TorbeRel
{
    /// <summary>
    /// Manages hardware ID (machine name and MAC) and SHA1-based license key validation.
    /// </summary>
    public static class LicenseManager
    {
        public static int MaxDemoObjects = 5;

        public static string GetHardwareId()
        {
            string mac = Environment.MachineName;
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus == OperationalStatus.Up)
                    {
                        // Only the first interface reported as up contributes, so the ID follows
                        // the enumeration order of network interfaces.
                        mac += nic.GetPhysicalAddress().ToString();
                        break;
                    }
                }
                if (string.IsNullOrEmpty(mac)) mac = "UNKNOWN_HWID";
                using (var sha1 = new SHA1Managed())
                {
                    var hash = sha1.ComputeHash(System.Text.Encoding.UTF8.GetBytes(mac));
                    var sb = new System.Text.StringBuilder();
                    foreach (var b in hash)
                        sb.Append(b.ToString("X2"));
                    // SHA-1 yields 20 bytes, which is 40 hex characters, and only the first 16 are
                    // kept.
                    return sb.ToString().Substring(0, 16);
                }
            }
            catch 
            { 
                // Any exception yields this constant ID, so ValidateKey then derives its expected
                // key from the constant.
                return "FALLBACK-HWID"; 
            }
        }

        public static bool ValidateKey(string hwid, string key)
        {
            if (string.IsNullOrEmpty(key)) return false;
            try
            {
                string secret = hwid + "YOUR_LICENSE_SALT";
                using (var sha1 = new SHA1Managed())
                {
                    var hash = sha1.ComputeHash(System.Text.Encoding.UTF8.GetBytes(secret));
                    var sb = new System.Text.StringBuilder();
                    foreach (var b in hash) sb.Append(b.ToString("X2"));
                    string genKey = sb.ToString().Substring(0, 16);
                    
                    // Surrounding whitespace in the entered key is ignored, and so is letter case,
                    // so lowercase hex matches.
                    return string.Equals(key.Trim(), genKey, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { return false; }
        }

        public static bool IsLicenseValid()
        {
            try
            {
                var settings = PluginSettings.Load();
                return ValidateKey(GetHardwareId(), settings.LicenseKey);
            }
            catch { return false; }
        }
    }
}
