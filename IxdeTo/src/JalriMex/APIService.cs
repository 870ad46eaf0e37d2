/*
 * Sends the plugin's licensing requests with HttpWebRequest and returns the server's reply as a
 * parsed SimpleJSON object. Init reads an optional IP:port file and sets the static proxy fields.
 * Every request method reads those fields, so Init has to run first for a proxy to take effect.
 * Each request method resets its ref timeout flag, attaches the shared Authorization token and the
 * 90-second timeout, and returns a JSONObject on success or null on any failure. The timeout flag
 * is raised only for timeouts and failed connections, which lets callers tell an unreachable
 * server from a refused or malformed answer.
 */
using IxdeTo;
using SimpleJSON;
using System;
using System.Net;
using System.IO;
using System.Text.RegularExpressions;

namespace JalriMex
{
    /// <summary>
    /// Service that can be used to do the following requests:
    /// - contact the licensing server and request an activation code (returns a JSON response)
    /// - retrieve license information from a licensing server if a serial has been generated (returns a JSON response)
    /// </summary>
    public class APIService
    {
        /// <summary>
        /// In milliseconds, so 90000 is 90 seconds. HttpWebRequest applies it separately to
        /// GetRequestStream and to GetResponse on each request built below.
        /// </summary>
        private const int TimeOut = 90000;

        private const string BaseUrl = "http://licensing.example/api/";

        /// <summary>
        /// Sent unchanged as the Authorization header by every request method and by the proxied
        /// reachability probe, but not by the WebClient probe used when no proxy is set.
        /// </summary>
        private const string AuthToken = "Token API_TOKEN_PLACEHOLDER";

        /// <summary>
        /// PostRequest posts its JSON body to one of these two request endpoints, chosen by its
        /// forEvaluation flag.
        /// </summary>
        private const string ActivationRequestUrl  = "http://licensing.example/api/activationcodes/request/";
        private const string ActivationVerifyUrl = "http://licensing.example/api/activationcodes/verify/";
        private const string EvaluationRequestUrl = "http://licensing.example/api/evaluationcodes/request/";
        private const string EvaluationVerifyUrl = "http://licensing.example/api/evaluationcodes/verify/";
        /// <summary>
        /// The lookup URLs end in a query key and an equals sign, so the caller's serial or code is
        /// appended directly as the value.
        /// </summary>
        private const string GetLicenseUrl = "http://licensing.example/api/licenses/?serial=";
        private const string GetEvaluationCodeUrl = "http://licensing.example/api/evaluationcodes/?code=";
        /// <summary>
        /// CheckInLicense posts a body holding only the serial and the hardware ID to this
        /// endpoint.
        /// </summary>
        private const string CheckInLicenseUrl = "http://licensing.example/api/licenses/check-in/";

        /// <summary>
        /// PostRequest sends this after the prefix Rhino_ as the rhversion field; it stays Unknown
        /// unless some caller assigns it before posting.
        /// </summary>
        public static string RhinoVersion = "Unknown";

        /// <summary>
        /// Proxy host and port that every request method reads while UseProxy is true; Init
        /// overwrites both from the settings file.
        /// </summary>
        public static string ProxyIP { get; set; } = "192.168.1.71";

        public static int ProxyPort { get; set; } = 8666;

        /// <summary>
        /// Switches on the proxy branch in every method below; it is false until Init accepts a
        /// settings file.
        /// </summary>
        public static bool UseProxy { get; set; } = false;

        /// <summary>
        /// Read proxy settings if necessary
        /// </summary>
        /// <returns>False if file was found but it contains a malformed proxy setting</returns>
        public static bool Init(string proxySettingsPath)
        {
            // Reset first so that a missing, malformed or unreadable file leaves requests going
            // direct, even after an earlier successful Init.
            UseProxy = false;
            try
            {
                // A missing file is not an error: execution skips the block and returns true with
                // no proxy.
                if (File.Exists(proxySettingsPath))
                {
                    string fileContent = File.ReadAllText(proxySettingsPath);
                    // Is the content of the file in the form IP:port?
                    Regex regex = new Regex("^\\d{1,3}\\.\\d{1,3}\\.\\d{1,3}\\.\\d{1,3}:\\d+$");
                    // The pattern checks only the shape: four dot-separated groups of one to three
                    // digits, then a port of any length. It does not check value ranges. A single
                    // trailing newline still matches, because $ also matches before a final
                    // newline, but a trailing \r\n does not.
                    if (!regex.IsMatch(fileContent))
                    {
                        Logger.Error("The proxy settings file was found but its content is invalid");
                        return false;
                    }

                    // The regex allows exactly one colon, so the split always yields two parts.
                    string[] splitContent = fileContent.Split(':');
                    // ProxyIP is stored before the port is checked, so a bad port leaves the new
                    // IP in place while UseProxy stays false.
                    ProxyIP = splitContent[0];
                    int parsedPort;
                    if (int.TryParse(splitContent[1], out parsedPort))
                    {
                        ProxyPort = parsedPort;
                    }
                    else
                    {
                        Logger.Error("The proxy settings file was found but the port number is invalid");
                        return false;
                    }

                    // Set only after both the address and the port have been accepted.
                    UseProxy = true;
                    Logger.Info($"The API service will use Proxy {ProxyIP} with port number {ProxyPort}");
                }
            }
            catch (IOException e)
            {
                // Only IOException is caught; any other exception from the file calls goes to the
                // caller.
                Logger.Error("Could not read proxy settings file: " + e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Request license information from the licensing server
        /// Note invariant: this method should not be called if there is no valid license info
        /// </summary>
        public static JSONObject GetLicenceInfoRequest(string serial, ref bool timeout)
        {
            // Reset up front so that a true value left by an earlier call cannot survive a failure
            // that is not a timeout.
            timeout = false;
            // The serial is appended unchanged after serial=, and this line runs before the try,
            // so anything it throws goes to the caller.
            var request = (HttpWebRequest)WebRequest.Create(new Uri(GetLicenseUrl + serial));
            // Same proxy setup as in every request method: local addresses bypass the proxy and no
            // default credentials are sent to it.
            if (UseProxy)
            {
                request.Proxy = new WebProxy(ProxyIP, ProxyPort)
                {
                    BypassProxyOnLocal = true,
                    UseDefaultCredentials = false,
                };
            }
            request.ContentType = "application/json";
            request.Method = "GET";
            request.Headers.Add(HttpRequestHeader.Authorization, AuthToken);
            request.Timeout = TimeOut;

            try
            {
                // GetResponse throws WebException for HTTP error statuses as well as for network
                // failures, so only a successful response reaches the parsing below.
                using (WebResponse response = request.GetResponse())
                {
                    using (Stream responseStream = response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(responseStream))
                        {
                            JSONNode responseObj = JSONNode.Parse(reader.ReadToEnd());
                            // The lookup returns a JSON array. An empty array such as [] means the
                            // serial has no license and is logged. When several elements come
                            // back, only the first is returned.
                            if (responseObj == null || !responseObj.IsArray || responseObj.Count == 0 || !responseObj[0].IsObject)
                            {
                                LicensingLogger.Error("A license with the given serial does not exist.");
                                return null;
                            }

                            var licenseObject = responseObj[0].AsObject;
                            return licenseObject;
                        }
                    }
                }
            }
            catch (WebException e)
            {
                // Only a timeout or a failed connection sets the flag. HTTP error responses and
                // other WebExceptions return null silently, with timeout still false.
                if (e.Status == WebExceptionStatus.Timeout || e.Status == WebExceptionStatus.ConnectFailure)
                {
                    timeout = true;
                }
            }
            catch (Exception e)
            {
                // Any other exception is logged with its stack trace and also yields null.
                LicensingLogger.Error("Generic error when connecting to license server: " + e.Message + "\n" + e.StackTrace);
            }

            return null;
        }

        /// <summary>
        /// Looks up an evaluation code the same way GetLicenceInfoRequest looks up a serial, except
        /// that an empty or non-array answer returns null without logging.
        /// </summary>
        public static JSONObject GetEvaluationCodeRequest(string code, ref bool timeout)
        {
            timeout = false;
            var request = (HttpWebRequest)WebRequest.Create(new Uri(GetEvaluationCodeUrl + code));
            if (UseProxy)
            {
                request.Proxy = new WebProxy(ProxyIP, ProxyPort)
                {
                    BypassProxyOnLocal = true,
                    UseDefaultCredentials = false,
                };
            }
            request.ContentType = "application/json";
            request.Method = "GET";
            request.Headers.Add(HttpRequestHeader.Authorization, AuthToken);
            request.Timeout = TimeOut;

            try
            {
                using (WebResponse response = request.GetResponse())
                {
                    using (Stream responseStream = response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(responseStream))
                        {
                            JSONNode responseObj = JSONNode.Parse(reader.ReadToEnd());
                            if (responseObj == null || !responseObj.IsArray || responseObj.Count == 0 || !responseObj[0].IsObject)
                            {
                                return null;
                            }

                            var evaluationResponse = responseObj[0].AsObject;
                            return evaluationResponse;
                        }
                    }
                }
            }
            catch (WebException e)
            {
                if (e.Status == WebExceptionStatus.Timeout || e.Status == WebExceptionStatus.ConnectFailure)
                {
                    timeout = true;
                }
            }
            catch (Exception e)
            {
                LicensingLogger.Error("Generic error when connecting to license server: " + e.Message + "\n" + e.StackTrace);
            }

            return null;
        }

        /// <summary>
        /// Send a POST request to the licensing server with the serial and signature
        /// </summary>
        public static JSONObject PostRequest(string serial, string signature, string hwid, ref bool timeout, bool forEvaluation = false)
        {
            timeout = false;
            // forEvaluation changes only the endpoint; the body built below is the same for
            // activation and evaluation requests.
            var request = (forEvaluation) ? (HttpWebRequest)WebRequest.Create(new Uri(EvaluationRequestUrl)) : (HttpWebRequest)WebRequest.Create(new Uri(ActivationRequestUrl));
            if (UseProxy)
            {
                request.Proxy = new WebProxy(ProxyIP, ProxyPort)
                {
                    BypassProxyOnLocal = true,
                    UseDefaultCredentials = false,
                };
            }
            request.ContentType = "application/json";
            request.Method = "POST";
            request.Headers.Add(HttpRequestHeader.Authorization, AuthToken);
            request.Timeout = TimeOut;

            // Field names are the server's keys. serial, signedlicense and hardwareid come from
            // the arguments; system is always 1, and osversion and rhversion are filled in from
            // the running environment.
            JSONObject jsonContent = new JSONObject();
            jsonContent["serial"] = serial;
            jsonContent["signedlicense"] = signature;
            jsonContent["hardwareid"] = hwid;
            jsonContent["system"] = 1; // Mac
            jsonContent["osversion"] = Environment.OSVersion.ToString();
            jsonContent["rhversion"] = "Rhino_" + RhinoVersion;

            try
            {
                // The body must be fully written before GetResponse sends the request; disposing
                // the writer also closes the request stream.
                using (var writer = new StreamWriter(request.GetRequestStream()))
                {
                    writer.Write(jsonContent.ToString());
                    writer.Flush();
                    writer.Close();
                }
                using (WebResponse response = request.GetResponse())
                {
                    using (Stream responseStream = response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(responseStream))
                        {
                            JSONNode responseObj = JSONNode.Parse(reader.ReadToEnd());
                            // This endpoint returns a single object, not an array, so any other
                            // JSON shape yields null.
                            if (responseObj == null || !responseObj.IsObject)
                            {
                                return null;
                            }

                            var codeObject = responseObj.AsObject;
                            return codeObject;
                        }
                    }
                }
            }
            catch (WebException e)
            {
                // As in the lookups, only timeouts and failed connections set the flag; every
                // other failure returns null with it false.
                if (e.Status == WebExceptionStatus.Timeout || e.Status == WebExceptionStatus.ConnectFailure)
                {
                    timeout = true;
                }
            }
            catch (Exception e)
            {
                LicensingLogger.Error("Generic error when connecting to license server: " + e.Message + "\n" + e.StackTrace);
            }

            return null;
        }

        /// <returns>
        /// - JSON object in activation code form if everything went fine
        /// - null in any other case
        /// </returns>
        public static JSONObject VerifyCode(string serial, string signedCode, ref bool timeout, bool forEvaluation = false)
        {
            timeout = false;
            string url = "";
            // forEvaluation picks both the endpoint and the query key that carries the signed
            // code; serial and signedCode are inserted into the query unchanged.
            if (forEvaluation)
            {
                url = "http://licensing.example/api/evaluationcodes/verify/?serial=" + serial + "&signedevaluationcode=" + signedCode;
            }
            else
            {
                url = "http://licensing.example/api/activationcodes/verify/?serial=" + serial + "&signedactivationcode=" + signedCode;
            }
            var request = (HttpWebRequest)WebRequest.Create(new Uri(url));
            if (UseProxy)
            {
                request.Proxy = new WebProxy(ProxyIP, ProxyPort)
                {
                    BypassProxyOnLocal = true,
                    UseDefaultCredentials = false,
                };
            }
            request.ContentType = "application/json";
            request.Method = "GET";
            request.Headers.Add(HttpRequestHeader.Authorization, AuthToken);
            request.Timeout = TimeOut;

            try
            {
                using (WebResponse response = request.GetResponse())
                {
                    using (Stream responseStream = response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(responseStream))
                        {
                            JSONNode responseObj = JSONNode.Parse(reader.ReadToEnd());
                            // Like PostRequest, this expects a single JSON object and returns null
                            // for any other shape.
                            if (responseObj == null || !responseObj.IsObject)
                            {
                                return null;
                            }

                            var codeObject = responseObj.AsObject;
                            return codeObject;
                        }
                    }
                }
            }
            catch (WebException e)
            {
                // Unlike the other request methods, a timeout here is also written to the log.
                if (e.Status == WebExceptionStatus.Timeout || e.Status == WebExceptionStatus.ConnectFailure)
                {
                    LicensingLogger.Error("Request for code verification timed out");
                    timeout = true;
                }
            }
            catch (Exception e)
            {
                LicensingLogger.Error("Generic error when connecting to license server: " + e.Message + "\n" + e.StackTrace);
            }

            return null;
        }

        /// <summary>
        /// Performs the check-in operation with the server (uses the serial and Hardware ID)
        /// </summary>
        public static JSONObject CheckInLicense(string serial, string hardwareId, ref HttpStatusCode status, ref bool timeout)
        {
            timeout = false;
            // Same request setup as PostRequest, but the body carries only the serial and the
            // hardware ID.
            var request = (HttpWebRequest)WebRequest.Create(new Uri(CheckInLicenseUrl));
            if (UseProxy)
            {
                request.Proxy = new WebProxy(ProxyIP, ProxyPort)
                {
                    BypassProxyOnLocal = true,
                    UseDefaultCredentials = false,
                };
            }
            request.ContentType = "application/json";
            request.Method = "POST";
            request.Headers.Add(HttpRequestHeader.Authorization, AuthToken);
            request.Timeout = TimeOut;

            JSONObject jsonContent = new JSONObject()
            {
                ["serial"] = serial,
                ["hardwareid"] = hardwareId,
            };

            try
            {
                using (var writer = new StreamWriter(request.GetRequestStream()))
                {
                    writer.Write(jsonContent.ToString());
                    writer.Flush();
                    writer.Close();
                }
                // Cast to HttpWebResponse so that the status code can be copied into the caller's
                // variable.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    // status is written only when a response arrives. On any exception, including
                    // HTTP error statuses thrown as WebException, the caller's value stays as it
                    // was.
                    status = response.StatusCode;
                    using (Stream responseStream = response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(responseStream))
                        {
                            JSONNode responseObj = JSONNode.Parse(reader.ReadToEnd());
                            // Only a null parse result is rejected here; the parsed node goes to
                            // AsObject whatever its kind.
                            if (responseObj == null)
                            {
                                return null;
                            }

                            var codeObject = responseObj.AsObject;
                            return codeObject;
                        }
                    }
                }
            }
            catch (WebException e)
            {
                if (e.Status == WebExceptionStatus.Timeout || e.Status == WebExceptionStatus.ConnectFailure)
                {
                    timeout = true;
                }
            }
            catch (Exception e)
            {
                LicensingLogger.Error("Generic error when connecting to license server: " + e.Message + "\n" + e.StackTrace);
            }

            return null;
        }

        /// <summary>
        /// Check if the plugin is able to reach the licensing server
        /// </summary>
        public static bool CheckForInternetConnection()
        {
            // With a proxy, the probe uses WebRequest with the token and a 30-second timeout, and
            // every failure is logged before false is returned.
            if (UseProxy)
            {
                var req = WebRequest.Create("http://licensing.example");
                req.Proxy = new WebProxy(ProxyIP, ProxyPort)
                {
                    BypassProxyOnLocal = true,
                    UseDefaultCredentials = false,
                };
                req.Method = "GET";
                req.Headers.Add(HttpRequestHeader.Authorization, AuthToken);
                req.Timeout = 30 * 1000;

                try
                {
                    // Any successful response counts as reachable. The using disposes it at once
                    // without reading the body.
                    using (req.GetResponse())
                    {
                        return true;
                    }
                }
                catch (WebException e)
                {
                    LicensingLogger.Error("Connection error when trying to reach license server: " + e.Message + "\n" + e.StackTrace);
                }
                catch (Exception e)
                {
                    LicensingLogger.Error("Generic error when connecting to license server: " + e.Message + "\n" + e.StackTrace);
                }

                return false;
            }
            else
            {
                // Without a proxy, a WebClient read with its default timeout is the probe. Every
                // exception is swallowed, so failure returns false without logging.
                try
                {
                    using (var client = new WebClient())
                    using (client.OpenRead("http://licensing.example"))
                    {
                        return true;
                    }
                }
                catch
                {
                }

                return false;
            }
        }
    }
}
