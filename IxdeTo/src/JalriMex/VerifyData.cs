/*
 * Reads and writes the encrypted verify.dat cache that lets CheckVerifyFile accept a license
 * without contacting the API. WriteToFile stores the serial, public key, a timestamp from network
 * time, this machine's fingerprint and the features as encrypted JSON. FromFile decrypts and
 * parses that JSON and maps it back through FromJSON. Both sides must use the same keys: serial,
 * publicKey, lastCheck, hwid and features.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace JalriMex
{
    internal class VerifyData
    {
        private const string DateFormat = "yyyy-MM-dd-HH-mm";

        public string Serial { get; set; }
        public string PublicKey { get; set; }
        public DateTime LastCheck { get; set; }
        public string HardwareId { get; set; }
        public List<string> Features { get; set; }



        internal static VerifyData FromJSON(SimpleJSON.JSONObject node)
        {
            VerifyData obj = new VerifyData()
            {
                Serial = node["serial"],
                PublicKey = node["publicKey"],
                HardwareId = node["hwid"]
            };
            DateTime x;
            // If lastCheck is missing or unreadable, LastCheck stays DateTime.MinValue, and
            // CheckVerifyFile then sees an age far beyond the grace period and rejects the file.
            if (DateTime.TryParse(node["lastCheck"], out x))
            {
                obj.LastCheck = x;
            }

            // Features is always a non-empty reference, so the set intersection in CheckVerifyFile
            // can rely on it.
            obj.Features = new List<string>();
            if (node["features"] != null && node["features"].IsArray)
            {
                var featuresArray = node["features"];
                foreach (SimpleJSON.JSONNode feature in featuresArray.Values)
                {
                    obj.Features.Add(feature);
                }
            }
            return obj;
        }

        internal static VerifyData FromFile(string filename)
        {
            SimpleJSON.JSONNode json = null;
            // Any read, decryption or parse exception is logged and turned into null, which
            // CheckVerifyFile treats as "fall back to the full check".
            try
            {
                var data = File.ReadAllText(filename);
                json = SimpleJSON.JSONNode.Parse(EncryptionUtils.Decrypt(data));
            }
            catch (Exception e)
            {
                LicensingLogger.Error("Error reading verify file: " + e.Message + "\n" + e.StackTrace);
                return null;
            }

            // A valid JSON value that is not an object is also rejected with null.
            if (!json.IsObject)
            {
                LicensingLogger.Error("Generic error while parsing verify file");
                return null;
            }

            return FromJSON(json.AsObject);

        }

        internal static bool WriteToFile(string filename, string serial, string publicKey, List<string> features)
        {
            SimpleJSON.JSONObject node = new SimpleJSON.JSONObject();
            node.Add("serial", serial);
            node.Add("publicKey", publicKey);

            DateTime currentDateTime = LicenseUtility.GetNetworkTime();
            // Stored as UTC in the sortable universal format ending in Z, which DateTime.TryParse
            // in FromJSON reads back to the same instant.
            node.Add("lastCheck", currentDateTime.ToUniversalTime().ToString("u"));

            string hwid = Fingerprint.Value();
            node.Add("hwid", hwid);

            var featuresArray = new SimpleJSON.JSONArray();
            foreach (var feature in features)
            {
                featuresArray.Add(feature);
            }

            node.Add("features", featuresArray);

            // Only the file write is guarded; a failed write returns false after logging, while an
            // exception from encryption propagates to the caller.
            string encrypted = EncryptionUtils.Encrypt(node.ToString());

            try
            {
                File.WriteAllText(filename, encrypted);
            }
            catch (Exception e)
            {
                LicensingLogger.Error("Error writing verify data: " + e.Message + "\n" + e.StackTrace);
                return false;
            }

            return true;
        }
    }
}
