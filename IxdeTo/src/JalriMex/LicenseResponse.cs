/*
 * Holds the license details returned by the license info request. FromJSON converts each field
 * through SimpleJSON's implicit conversions, and GetLicenseInfo reads Type, Expiry,
 * MaxInstallations, Feature, FeatureName and PublicKey from the result.
 */
using System;

namespace JalriMex
{
    class LicenseResponse
    {
        public string Id { get; set; }
        public string Serial { get; set; }
        public int Type { get; set; }
        public DateTime Expiry { get; set; }
        public int MaxInstallations { get; set; }
        public string Feature { get; set; }
        public string FeatureName { get; set; }
        public string PublicKey { get; set; }

        internal static LicenseResponse FromJSON(SimpleJSON.JSONObject node)
        {
            return new LicenseResponse()
            {
                Id = node["id"],
                Serial = node["serial"],
                Type = node["type"],
                Expiry = System.DateTime.Parse(node["expiry"]),
                MaxInstallations = node["max_installations"],
                Feature = node["feature"],
                FeatureName = node["feature_name"],
                PublicKey = node["public_key"]
            };
        }

    }
}
