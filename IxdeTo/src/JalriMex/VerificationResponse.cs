/*
 * Maps the reply of the activation code verification call onto its fields. VerifyActivationData
 * reads Message only when Status is false; otherwise it checks Verified, Expired and Feature.
 */
namespace JalriMex
{
    class VerificationResponse
    {
        public bool Status { get; set; }
        public string Message { get; set; }
        public bool Verified { get; set; }
        public bool Expired { get; set; }
        public string Feature { get; set; }

        public static VerificationResponse FromJSON(SimpleJSON.JSONObject node)
        {
            return new VerificationResponse()
            {
                Status = node["status"],
                Message = node["message"],
                Verified = node["verified"],
                Expired = node["expired"],
                Feature = node["feature"],
            };
        }
    }
}
