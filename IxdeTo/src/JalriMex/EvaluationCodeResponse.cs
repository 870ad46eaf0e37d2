/*
 * Turns an evaluation-code JSON object from the server into typed properties.
 */
using SimpleJSON;
using System;

namespace JalriMex
{
    class EvaluationCodeResponse
    {
        public string Code { get; set; }
        public int License { get; set; }
        public DateTime Expiry { get; set; }
        public string HardwareID { get; set; }
        internal static EvaluationCodeResponse FromJSON(JSONObject node)
        {
            // DateTime.Parse uses the current culture and throws if expiry cannot be read, so the
            // whole conversion fails.
            EvaluationCodeResponse response = new EvaluationCodeResponse()
            {
                Code = node["code"],
                License = node["license"],
                Expiry = DateTime.Parse(node["expiry"]),
                HardwareID = node["hardwareID"],
            };

            return response;
        }
    }
}
