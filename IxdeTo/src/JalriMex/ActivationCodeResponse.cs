/*
 * Holds the server's answer to an activation request, built from an already parsed JSONObject or
 * from a JSON file on disk. FromFile reads and parses the text, then passes the object to
 * FromJSON.
 */
using SimpleJSON;
using System;
using System.IO;

namespace JalriMex
{
    class ActivationCodeResponse
    {
        public bool Status { get; set; }

        public string Message { get; set; }

        public string Code { get; set; }

        public string PublicKey { get; set; }

        public static ActivationCodeResponse FromJSON(JSONObject node)
        {
            // Each property takes the node stored under its key through SimpleJSON's implicit
            // conversion to bool or string.
            ActivationCodeResponse response = new ActivationCodeResponse()
            {
                Status = node["status"],
                Message = node["message"],
                Code = node["code"],
                PublicKey = node["public_key"],
            };

            return response;
        }

        public static ActivationCodeResponse FromFile(string filename)
        {
            string fileContents = "";
            try
            {
                fileContents = File.ReadAllText(filename);
            }
            catch (Exception e)
            {
                LicensingLogger.Error("Error reading activation file: " + e.Message + "\n" + e.StackTrace);
                return null;
            }

            // A read failure has already been logged and returned null; text that parses to
            // anything but an object is logged here and also returns null.
            JSONNode node = JSONObject.Parse(fileContents);
            if (!node.IsObject)
            {
                LicensingLogger.Error("Generic error while parsing activation file");
                return null;
            }

            var response = FromJSON(node.AsObject);
            return response;
        }
    }
}
