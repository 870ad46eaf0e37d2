/*
 * Decides whether the plugin may run, using license, evaluation, activation, verify and offline
 * activation files under one root folder. The constructor sets the shared translator, logger, file
 * paths and API proxy settings. CheckLicense is the main entry point: when online it may start an
 * updater, then tries the cached verify file, and if that fails falls back to Check. Check
 * verifies the stored activation code online, or requests a new one from the license or evaluation
 * file and saves it, then refreshes the verify file. A timeout or no connection leads to
 * OfflineCheck. CheckInLicense releases a floating license and deletes the activation and verify
 * files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;

namespace JalriMex
{
    public class LicenseChecker
    {
        /// <summary>
        /// Name of the updater executable that CheckLicense looks for inside the root folder.
        /// </summary>
        private static readonly string UpdaterExecutableFilename = "ZalmedexUpdater.exe";

        /// <summary>
        /// Read only by CheckVerifyFile, where a verify file aged 0 to 25 whole days still passes.
        /// </summary>
        private const int OfflineGrace = 25; // Offline period for license and verify files

        #region Private Fields

        /// <summary>
        /// Root folder for all license files; CheckLicense fails at once when this is null or
        /// empty.
        /// </summary>
        private string m_rootPath;
        private string _licenseFilePath;
        private string _evaluationFilePath;
        private string _activationFilePath;
        private string _verifyPath;
        /// <summary>
        /// Encrypted offline activation document that OfflineCheck reads when no online check is
        /// possible.
        /// </summary>
        private string _offlineActivationPath;
        /// <summary>
        /// Passed to APIService.Init in the constructor, before any API request is made.
        /// </summary>
        private string _proxySettingsPath;
        private const int GracePeriodLength = 25;
        /// <summary>
        /// Feature names this caller accepts; a license passes only if its feature, or one of its
        /// verify-file features, is in this list.
        /// </summary>
        private readonly List<string> m_allowedFeatures;

        #endregion Private Fields

        /// <summary>
        /// LicensingI18n and LicensingLogger are static, so constructing another checker replaces
        /// the translator and logger for every instance. SetupPaths must run before
        /// APIService.Init, because it computes the proxy settings path.
        /// </summary>
        public LicenseChecker(string rootPath, List<string> targetFeatures, ITranslator translator, ILogger logger)
        {
            LicensingI18n.Init(translator);
            LicensingLogger.Init(logger);

            SetupPaths(rootPath);
            APIService.Init(_proxySettingsPath);

            // Copies the caller's list, so later changes to that list do not alter which features
            // are accepted.
            m_allowedFeatures = new List<string>(targetFeatures);
        }

        #region Public Methods

        /// <summary>
        /// Get activation code from the activation file
        /// </summary>
        /// <returns></returns>
        private string GetActivationCode()
        {
            // Returns null when the activation file is missing or cannot be read, and callers
            // treat that as having no code.
            if (!File.Exists(_activationFilePath))
            {
                return null;
            }

            ActivationCodeResponse response = ActivationCodeResponse.FromFile(_activationFilePath);
            if (response == null)
            {
                return null;
            }

            return response.Code;
        }

        /// <summary>
        /// Get info of license file in given path
        /// </summary>
        /// <param name="serial">Serial number out-parameter</param>
        /// <param name="type">Type out-parameter</param>
        /// <param name="expiry">Expiry date out-parameter</param>
        /// <param name="maxInstallations">Max installations out-parameter</param>
        /// <param name="feature">Feature out-parameter</param>
        /// <param name="publicKey">Public Key out-parameter</param>
        /// <returns>Error message or null if no error occurred</returns>
        public string GetLicenseInfo(ref string serial, ref int type, ref DateTime expiry, ref int maxInstallations, ref string feature, ref string publicKey)
        {
            // An evaluation file alone is enough to continue; the license file is preferred when
            // both exist.
            if (!File.Exists(_licenseFilePath) && !File.Exists(_evaluationFilePath))
            {
                return LicensingI18n.Tr("No license file could be found.");
            }

            // All information comes from the API, so when offline the method returns an error and
            // leaves every ref parameter unchanged.
            if (APIService.CheckForInternetConnection())
            {
                bool timeout = false;
                // With no license file, the serial is read from the evaluation file instead.
                bool getLicenseDataFromActivation = !File.Exists(_licenseFilePath);
                serial = LicenseUtility.GetLicenseSerial(getLicenseDataFromActivation ? _evaluationFilePath : _licenseFilePath);
                var jsonForm = APIService.GetLicenceInfoRequest(serial, ref timeout);

                if (timeout || jsonForm == null)
                {
                    return LicensingI18n.Tr("Request time out.");
                }

                var response = LicenseResponse.FromJSON(jsonForm);
                publicKey = response.PublicKey;
                type = response.Type;
                // For type 1, expiry comes from an evaluation code lookup using the stored
                // activation code. Without an activation file, expiry and maxInstallations keep
                // the caller's values.
                if (type == 1)
                {
                    string activationCode = GetActivationCode();
                    if (activationCode != null)
                    {
                        int license = 0;
                        DateTime exp = new DateTime(2000, 1, 1);
                        string hardwareId = "";
                        // The expiry starts at 2000-01-01 and is overwritten only when the lookup
                        // succeeds; on any error, that error is returned before expiry is
                        // assigned.
                        string error = GetEvaluationCodeInfo(activationCode, ref license, ref exp, ref hardwareId);
                        if (error != null)
                        {
                            return error;
                        }

                        expiry = exp;
                        maxInstallations = 0; // for now this is unlimited, but we still need to know whether the code was made for this machine
                    }
                }
                else
                {
                    expiry = response.Expiry;
                    maxInstallations = response.MaxInstallations;
                }

                // A non-empty FeatureName replaces Feature, so callers receive the display name
                // when the server supplies one.
                feature = response.Feature;
                if (!string.IsNullOrEmpty(response.FeatureName))
                {
                    feature = response.FeatureName;
                }
            }
            else
            {
                return LicensingI18n.Tr("No internet connection available");
            }

            return null;
        }

        /// <summary>
        /// Fetches the license, expiry and hardware id for an evaluation code. The ref parameters
        /// are set only on success, and each failure returns a translated message.
        /// </summary>
        private string GetEvaluationCodeInfo(string code, ref int license, ref DateTime expiry, ref string hardwareId)
        {
            if (APIService.CheckForInternetConnection())
            {
                bool timeout = false;
                var jsonForm = APIService.GetEvaluationCodeRequest(code, ref timeout);

                if (timeout || jsonForm == null)
                {
                    return LicensingI18n.Tr("Request time out.");
                }

                var response = EvaluationCodeResponse.FromJSON(jsonForm);
                license = response.License;
                expiry = response.Expiry;
                hardwareId = response.HardwareID;
            }
            else
            {
                return LicensingI18n.Tr("No internet connection available");
            }

            return null;
        }

        /// <summary>
        /// Check verify file
        /// </summary>
        /// <returns>Operation result</returns>
        private bool CheckVerifyFile(out List<string> features)
        {
            features = new List<string>();
            // Requires both the license file and the verify file, so an installation with only an
            // evaluation file always falls through to the full Check.
            if (!File.Exists(_licenseFilePath) || !File.Exists(_verifyPath))
            {
                return false;
            }

            VerifyData verifyFile = VerifyData.FromFile(_verifyPath);
            // VerifyData.FromFile returns null on read, decrypt or parse failure, which makes this
            // check fail rather than throw.
            if (verifyFile == null || string.IsNullOrEmpty(verifyFile.Serial) || string.IsNullOrEmpty(verifyFile.PublicKey))
            {
                return false;
            }

            // Read in license
            string serial = LicenseUtility.GetLicenseSerial(_licenseFilePath);
            if (string.IsNullOrEmpty(serial))
            {
                return false;
            }

            // Read in signature
            string signature = LicenseUtility.GetLicenseSignature(_licenseFilePath);
            if (string.IsNullOrEmpty(signature))
            {
                return false;
            }

            // The license file's signature must verify the serial stored in the verify file under
            // the stored public key, and that serial must equal the license file's serial.
            if (!EncryptionUtils.VerifySignature(verifyFile.Serial, signature, verifyFile.PublicKey)
                || verifyFile.Serial != serial)
            {
                return false;
            }

            // If Verify file isn't written within the last 25 days, it's outdated
            TimeSpan diff = LicenseUtility.GetNetworkTime() - verifyFile.LastCheck;
            if (diff.Days < 0 || diff.Days > OfflineGrace)
            {
                return false;
            }

            if (verifyFile.HardwareId == null)
            {
                return false;
            }

            // The verify file is tied to the machine it was written on, because WriteToFile stores
            // Fingerprint.Value() as its hwid.
            if (Fingerprint.Value() != verifyFile.HardwareId)
            {
                return false;
            }

            // Passes when at least one allowed feature appears in the verify file: allowed {A, B}
            // and stored {B} leave {B}, which is not empty.
            HashSet<string> confirmedFeatures = new HashSet<string>(m_allowedFeatures);
            confirmedFeatures.IntersectWith(verifyFile.Features);

            if (confirmedFeatures.Count == 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Check license file
        /// </summary>
        /// <returns>True if the license is valid</returns>
        public bool CheckLicense(ref string errorMessage)
        {
            // Start Updater
            if (m_rootPath == null || m_rootPath.Equals(""))
            {
                // This message is returned untranslated, unlike the other errors.
                errorMessage = "Root path not set";
                return false;
            }
            List<string> features = new List<string>();
            if (APIService.CheckForInternetConnection())
            {
                // The updater is started only when online, when its executable exists in the root
                // folder, and when no process named as the updater or installer is already
                // running.
                string updaterPath = Path.Combine(m_rootPath, UpdaterExecutableFilename);

                if (File.Exists(updaterPath)
                    && Process.GetProcessesByName("ZalmedexUpdater").Length == 0
                    && Process.GetProcessesByName("ZalmedexInstaller").Length == 0)
                {
                    Process updaterProcess = new Process();
                    updaterProcess.StartInfo.FileName = updaterPath;
                    updaterProcess.StartInfo.UseShellExecute = false;
                    updaterProcess.StartInfo.RedirectStandardOutput = true;
                    updaterProcess.StartInfo.RedirectStandardError = true;
                    // Wraps the root path in quotes so a path containing spaces reaches the
                    // updater as one argument. The process is not waited on.
                    updaterProcess.StartInfo.Arguments = "\"" + m_rootPath + "\"";
                    updaterProcess.Start();
                    LicensingLogger.Info("Updater process started, PID:" + updaterProcess.Id);
                }
                else
                {
                    LicensingLogger.Info("Couldn't find updater or it's already running");
                }
            }
            else
            {
                LicensingLogger.Warning("Couldn't start updater, no internet connection");
            }

            // First check the Verify file
            if (!CheckVerifyFile(out features))
            {
                // If inconclusive, continue with full check
                string err = Check(out features);
                // The verify file is only a shortcut; when it fails, a null result from Check
                // still means the license is valid.
                if (err != null)
                {
                    errorMessage = err;
                    return false;
                }
            }

            // On success, errorMessage is left exactly as the caller passed it.
            return true;
        }

        /// <summary>
        /// Wrapper function for the Check-In request to the API
        /// </summary>
        /// <returns></returns>
        private string Check(out List<string> features)
        {
            // Stays null on paths that return without assigning features.
            features = null;
            if (APIService.CheckForInternetConnection())
            {
                bool timeout = false;
                bool checkLicenseData = !File.Exists(_licenseFilePath); // Don't have a license file, only evaluation file
                string error = null;
                // An existing activation code is checked online first; a timeout there skips every
                // remaining online step and uses the offline activation.
                if (File.Exists(_activationFilePath))
                {
                    error = CheckActivationFile(ref timeout, checkLicenseData);
                    if (timeout)
                    {
                        return OfflineCheck(out features);
                    }
                }
                else
                {
                    // Force the check of the license file, because of missing activation file
                    error = "No activation file!";
                }

                // Any activation error, including a missing activation file, triggers a new
                // activation request. The license file takes priority over the evaluation file.
                if (error != null)
                {
                    if (File.Exists(_licenseFilePath))
                    {
                        error = CheckLicenseFile(out features, ref timeout);
                        if (timeout)
                        {
                            //Try offline request
                            return OfflineCheck(out features);
                        }

                        if (error != null)
                        {
                            return error;
                        }
                    }
                    else if (File.Exists(_evaluationFilePath))
                    {
                        error = CheckLicenseFile(out features, ref timeout, forEvaluation: true);
                        if (timeout)
                        {
                            //Try offline request
                            return OfflineCheck(out features);
                        }

                        if (error != null)
                        {
                            return error;
                        }
                    }
                    else
                    {
                        // Appends the expected license path so the user can see where the file was
                        // looked for.
                        return LicensingI18n.Tr("No license file found. Try to reinstall the plugin.") + "\n" + _licenseFilePath;
                    }
                }

                // Runs only when a license file existed when Check started. It refreshes the
                // verify file, so the next CheckLicense can pass through CheckVerifyFile without
                // the API.
                if (File.Exists(_licenseFilePath) && !checkLicenseData)
                {
                    string serial = "";
                    int type = -1;
                    DateTime expiry = DateTime.Now;
                    int maxInstallations = 0;
                    string feature = "";
                    string publicKey = "";
                    // The return value is not examined; the verify file receives whatever values
                    // GetLicenseInfo filled in, otherwise the defaults above.
                    GetLicenseInfo(ref serial, ref type, ref expiry, ref maxInstallations, ref feature, ref publicKey);
                    // The verify file stores this one feature, which is FeatureName when the
                    // server sends one, and CheckVerifyFile later compares it against the allowed
                    // features.
                    features = new List<string>() { feature };
                    VerifyData.WriteToFile(_verifyPath, serial, publicKey, features);
                }
            }
            else // Couldn't reach API
            {
                return OfflineCheck(out features);
            }
            return null;
        }

        /// <summary>
        /// Check license file. Copy the license to our License file
        /// </summary>
        /// <param name="features">Features out-parameter</param>
        /// <param name="timeout">True if the request timed out</param>
        /// <returns>Error message or null if no error occurred</returns>
        private string CheckLicenseFile(out List<string> features, ref bool timeout, bool forEvaluation = false)
        {
            // Sends serial, signature and the machine fingerprint to request an activation code.
            // The returned code is checked with VerifyActivationData before the raw response is
            // written to activation.dat, so a code that fails verification is never stored.
            features = new List<string>();
            try
            {
                string licensePath = forEvaluation ? _evaluationFilePath : _licenseFilePath;
                string serial = LicenseUtility.GetLicenseSerial(licensePath);
                string signature = LicenseUtility.GetLicenseSignature(licensePath);
                string hardwareId = Fingerprint.Value();
                var jsonForm = APIService.PostRequest(serial, signature, hardwareId, ref timeout, forEvaluation);

                if (timeout || jsonForm == null)
                {
                    return LicensingI18n.Tr("No response from new activation code request");
                }

                var response = ActivationCodeResponse.FromJSON(jsonForm);

                if (response.Status)
                {
                    {
                        // Overwrites the timeout flag with the result of the verification request,
                        // so Check sees a timeout from either call.
                        string err = VerifyActivationData(serial, response.Code, forEvaluation, out timeout);
                        if (err != null)
                        {
                            return err;
                        }
                    }

                    // Now we write to the activation.dat
                    using (StreamWriter sw = new StreamWriter(_activationFilePath))
                    {
                        // Stores the whole JSON response, which CheckActivationFile later loads
                        // through ActivationCodeResponse.FromFile.
                        sw.Write(jsonForm.ToString());
                    }

                    return null;
                }

                // When Status is false, the server's message is passed through the translator and
                // returned as the error.
                return LicensingI18n.Tr(response.Message);
            }
            catch (IOException ex)
            {
                LicensingLogger.Error("An error occurred while reading license file: " + ex.Message + "\n" + ex.StackTrace);
                // IOExceptions map to a missing-file message. Other exceptions are logged and fall
                // through to the generic error returned at the end.
                return LicensingI18n.Tr("The license file could not be found in the default folder \"{0}\".", m_rootPath);
            }
            catch (Exception ex)
            {
                LicensingLogger.Error("An error occurred while checking license: " + ex.Message + "\n" + ex.StackTrace);
            }

            return LicensingI18n.Tr("An error occurred while checking license.");
        }

        /// <summary>
        /// Check for activation file
        /// </summary>
        /// <param name="timeout">True if the request timed out</param>
        /// <returns>Error message or null if no error occurred</returns>
        private string CheckActivationFile(ref bool timeout, bool forEvaluation = false)
        {
            try
            {
                // Uses the serial from the evaluation file when forEvaluation is set.
                // GetLicenseSerial returns an empty string when that file is missing.
                string serial = LicenseUtility.GetLicenseSerial(forEvaluation ? _evaluationFilePath : _licenseFilePath);

                // Read in activation file
                ActivationCodeResponse response = ActivationCodeResponse.FromFile(_activationFilePath);
                if (response == null)
                {
                    return LicensingI18n.Tr("No data found in activation file");
                }

                return VerifyActivationData(serial, response.Code, forEvaluation, out timeout);
            }
            catch (IOException)
            {
                return LicensingI18n.Tr("The activation file could not be found in the default folder \"{0}\".", m_rootPath);
            }
        }

        /// <summary>
        /// Returns null only when the server reports status true, verified, not expired and an
        /// allowed feature. The checks run in order and each overwrites the last, so an unverified,
        /// expired code with an allowed feature reports expiry.
        /// </summary>
        private string VerifyActivationData(string serial, string activationCode, bool forEvaluation, out bool timeout)
        {
            timeout = false;

            var jsonForm = APIService.VerifyCode(serial, activationCode, ref timeout, forEvaluation);

            if (timeout || jsonForm == null)
            {
                return LicensingI18n.Tr("No response from activation code verification");
            }

            var response = VerificationResponse.FromJSON(jsonForm);
            if (response.Status)
            {
                // Check status in response
                string error = null;
                if (!response.Verified)
                {
                    error = LicensingI18n.Tr("The license for this plugin is not verified.");
                }

                if (response.Expired)
                {
                    error = LicensingI18n.Tr("The license for this plugin has expired.");
                }

                if (!m_allowedFeatures.Contains(response.Feature))
                {
                    error = LicensingI18n.Tr("The license is not valid for the Zalmedex Pattern Tool activation.");
                }

                return error;
            }
            // With Status false, the server's message is returned untranslated.
            return response.Message;
        }

        /// <summary>
        /// Initialize paths for license and activation files
        /// </summary>
        /// <param name="root">Root path to put files into</param>
        private void SetupPaths(string root)
        {
            // Every file lives directly under root, so one folder holds the whole licensing state.
            m_rootPath = root;
            _licenseFilePath = Path.Combine(root, "license.dat");
            _evaluationFilePath = Path.Combine(root, "evaluation.dat");
            _activationFilePath = Path.Combine(root, "activation.dat");
            _verifyPath = Path.Combine(root, "verify.dat");
            _offlineActivationPath = Path.Combine(root, "offlineActivation.dat");
            _proxySettingsPath = Path.Combine(root, "proxySettings.cfg");
        }

        /// <summary>
        /// OfflineCheck for the verification.dat file.
        /// </summary>
        /// <returns>Operation result</returns>
        public string OfflineCheck(out List<string> features)
        {
            features = new List<string>();
            string notActivatedError = LicensingI18n.Tr("An online activation is required to activate the plugin. Make sure your machine is connected to the internet and try again.");

            // An evaluation file without a license file cannot be activated offline.
            if (File.Exists(_evaluationFilePath) && !File.Exists(_licenseFilePath))
            {
                return notActivatedError;
            }

            if (File.Exists(_offlineActivationPath))
            {
                string encryptedFile = File.ReadAllText(_offlineActivationPath);
                string decryptedFile = "";

                bool hwidCanBeDifferent = false;
                try
                {
                    // A successful first decryption marks the file as usable on a different
                    // machine. Otherwise a second decryption is tried, and if that also throws,
                    // the file counts as tampered.
                    decryptedFile = EncryptionUtils.DecryptAES(encryptedFile, true); // wa a hwid independent validation -> validation via Signature, usage of license in new computer / changed hardware
                    hwidCanBeDifferent = true;
                }
                catch (Exception)
                {
                    try
                    {
                        decryptedFile = EncryptionUtils.DecryptAES(encryptedFile);
                    }
                    catch (Exception)
                    {
                        return LicensingI18n.Tr("Tampering detected.");
                    }
                }

                // Decrypted text that is not a JSON object, or that lacks the nested objects
                // OfflineActivationData needs, is treated as tampering.
                var jsonObj = SimpleJSON.JSONNode.Parse(decryptedFile);
                if (jsonObj == null || !jsonObj.IsObject)
                {
                    return LicensingI18n.Tr("Tampering detected.");
                }

                var offlineActivation = OfflineActivationData.FromJSON(jsonObj.AsObject);
                if (offlineActivation == null)
                {
                    return LicensingI18n.Tr("Tampering detected.");
                }

                if (offlineActivation.Verification.Status == false || offlineActivation.Verification.Verified == false || offlineActivation.Verification.Exipired == true)
                {
                    return LicensingI18n.Tr("The activation is either expired or invalid.");
                }

                // The activation must belong to the license file on disk; with no license file the
                // serial is empty and this comparison fails.
                string serial = LicenseUtility.GetLicenseSerial(_licenseFilePath);
                if (offlineActivation.LicenseSerial != serial)
                {
                    return LicensingI18n.Tr("The activation is not valid for your license.");
                }

                // For a machine-bound activation, both the stored hardware id and the stored
                // expiry (compared with local time) must pass.
                if (!hwidCanBeDifferent)
                {
                    if (Fingerprint.Value() != offlineActivation.HardwareId)
                    {
                        return LicensingI18n.Tr("The activation is not valid for this computer.");
                    }

                    if (offlineActivation.Expiry < DateTime.Now)
                    {
                        return LicensingI18n.Tr("Your license has expired.");
                    }
                }
                else
                {
                    //Check that the offline activation is valid for this machine anyway

                    //Compute current hwid
                    string hwid = Fingerprint.Value();

                    //Use Signature + @ + hwid to verify the code
                    string licenseSignature = LicenseUtility.GetLicenseSignature(_licenseFilePath) + "@" + hwid;

                    string activationCode = offlineActivation.ActivationCode.Code;
                    string pubKey = offlineActivation.ActivationCode.PublicKey;

                    // The activation code must be a signature over the license signature plus "@"
                    // plus this machine's fingerprint, so a code made for another machine fails.
                    // The stored expiry is not checked on this branch.
                    if (!EncryptionUtils.VerifySignature(licenseSignature, activationCode, pubKey))
                    {
                        return LicensingI18n.Tr("The activation is not valid for this license and this computer.");
                    }
                }

                // Features come straight from the decrypted file; no check against the allowed
                // features happens here.
                features = offlineActivation.Verification.Features;
                //All clear
            }
            else
            {
                return notActivatedError;
            }

            return null;
        }

        /// <summary>
        /// Checkin a floating license so it's not tied to this machine anymore
        /// </summary>
        /// <returns>Error message or null if no error occurred</returns>
        public string CheckInLicense()
        {
            string serial = "";
            int type = -1;
            DateTime expiry = DateTime.Now;
            int maxInstallations = 0;
            string feature = "";
            string publicKey = "";
            // Check-in requires the online license lookup; its error, including no connection, is
            // returned unchanged.
            string error = GetLicenseInfo(ref serial, ref type, ref expiry, ref maxInstallations, ref feature, ref publicKey);

            if (error != null)
            {
                return error;
            }

            // Type 2 is the only type that can be checked in.
            if (type != 2) // Not a floating license
            {
                return LicensingI18n.Tr("Your license is not a floating license: cannot check-in");
            }

            // Get hardware fingerprint so we can deactivate the activation again
            string hardwarefingerprint = Fingerprint.Value();

            bool timeout = false;
            // Starts as a value other than OK, so the check below fails unless the API call sets
            // OK.
            HttpStatusCode code = HttpStatusCode.Continue;
            var jsonForm = APIService.CheckInLicense(serial, hardwarefingerprint, ref code, ref timeout);

            if (timeout || jsonForm == null)
            {
                return LicensingI18n.Tr("Request time out.");
            }

            if (!jsonForm.IsObject || code != HttpStatusCode.OK)
            {
                // Any non-object reply or non-OK status is returned as the raw JSON text.
                return jsonForm.ToString();
            }

            // Everything went well. Remove offline activation file so a new one can be created
            if (File.Exists(_activationFilePath))
            {
                // Removing activation.dat and verify.dat forces the next CheckLicense to run the
                // full online activation; offlineActivation.dat is left in place.
                File.Delete(_activationFilePath);
            }

            if (File.Exists(_verifyPath))
            {
                File.Delete(_verifyPath);
            }

            return null;
        }
        #endregion Public Methods
    }
}
