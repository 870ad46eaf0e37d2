/*
 * Holds the decrypted contents of offlineActivation.dat: verification flags and features, license
 * serial, hardware id, expiry, and the signed activation code with its public key. FromJSON
 * returns null when either nested object is missing, which OfflineCheck reports as tampering.
 * Otherwise each nested struct is built by its own FromJSON method.
 */
using System;
using System.Collections.Generic;

namespace JalriMex
{
    class OfflineActivationData
    {
        internal struct VerificationData
        {
            internal bool Status;
            internal bool Verified;
            /// <summary>
            /// Maps the JSON key "expired"; OfflineCheck rejects the activation when it is true.
            /// </summary>
            internal bool Exipired;
            internal List<string> Features;

            internal static VerificationData FromJSON(SimpleJSON.JSONObject node)
            {
                var verification = new VerificationData()
                {
                    Status = node["status"],
                    Verified = node["verified"],
                    Exipired = node["expired"]
                };

                // Features is always a non-empty reference: it stays an empty list when "features"
                // is absent or not an array.
                verification.Features = new List<string>();
                var featuresNode = node["features"];
                if (featuresNode != null && featuresNode.IsArray)
                {
                    foreach (var featureNode in featuresNode.Values)
                    {
                        verification.Features.Add(featureNode);
                    }
                }

                return verification;
            }
        }

        public VerificationData Verification { get; set; }

        public string LicenseSerial { get; set; }
        public string HardwareId { get; set; }
        public DateTime Expiry { get; set; }

        internal struct ActivationCodeData
        {
            internal string Code;
            internal string PublicKey;

            internal static ActivationCodeData FromJSON(SimpleJSON.JSONObject node)
            {
                return new ActivationCodeData()
                {
                    Code = node["code"],
                    PublicKey = node["public_key"]
                };
            }
        }

        public ActivationCodeData ActivationCode { get; set; }


        public static OfflineActivationData FromJSON(SimpleJSON.JSONObject node)
        {
            // Each nested node must be a JSON object, because AsObject is called on it below.
            var verification = node["verification"];
            if (verification == null || !verification.IsObject)
            {
                return null;
            }

            var activationCode = node["activation_code"];
            if (activationCode == null || !activationCode.IsObject)
            {
                return null;
            }

            return new OfflineActivationData()
            {
                LicenseSerial = node["license"],
                Expiry = DateTime.Parse(node["expiry"]),
                HardwareId = node["hardware_id"],
                Verification = VerificationData.FromJSON(verification.AsObject),
                ActivationCode = ActivationCodeData.FromJSON(activationCode.AsObject)
            };
        }


    }
}
