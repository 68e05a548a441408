/*
 * Wraps the licensing library's license object behind ILicenseService. It loads and validates the
 * local license file and turns the result into a LicenseStatuses value. It then pushes that status
 * to the ProductConfig feature flags and to each ApplicationRegistry entry. Activation, refresh
 * and return are exposed as request objects that run online or through a manual request/response
 * exchange, and each successful one ends in LoadAndValidate, so all derived state is recomputed in
 * one place. License work is serialized on mLock, and Initialize must run first because it creates
 * the license object the rest use.
 */
using com.softwarekey.Client.Licensing;
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Models.Applications;
using RENRIVAN.HstudioNG.Models.Licensing;
using RENRIVAN.HstudioNG.Services;
using System;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace RENRIVAN.HstudioNG.Main
{
    internal sealed class LicenseManager : NotifyPropertyBase, ILicenseService
    {
        // Licensing library error numbers.
        private const int ErrorNone = 0;
        /// <summary>
        /// All three error handlers check this; it is the one library error reported as
        /// ServerNotAvailable rather than RequestFailed.
        /// </summary>
        private const int ErrorServerNotAvailable = 9101;
        /// <summary>
        /// Only with this error do the activation and deactivation handlers look at
        /// ExtendedErrorNumber.
        /// </summary>
        private const int ErrorWebServiceFailure = 9102;
        /// <summary>
        /// LoadAndValidate maps this load failure to NotActivated; any other load failure means
        /// Invalid.
        /// </summary>
        private const int ErrorLicenseFileNotFound = 9200;
        /// <summary>
        /// LoadAndValidate maps this validation failure to Expired; any other validation failure
        /// means Invalid.
        /// </summary>
        private const int ErrorLicenseExpired = 9203;

        // Web service result codes.
        private const int WebServiceInvalidCredentials = 5008;
        /// <summary>
        /// Only ProcessActivationError compares ExtendedErrorNumber against this, together with
        /// WebServiceInvalidCredentials.
        /// </summary>
        private const int WebServiceNoRemainingActivations = 5013;

        // Changes to these states are reflected via events.
        public LicenseStatuses LicenseStatus
        {
            get => mLicenseStatus;
            private set
            {
                if (SetProperty(ref mLicenseStatus, value)) {
                    Console.WriteLine($"LicenseManager: {LicenseStatus.ToString().ToUpper()}");
                }
            }
        }
        private LicenseStatuses mLicenseStatus;
        
        public string LicenseID => (mLicense?.LicenseID).ToString();

        public string LicenseOption => mLicense?.ProductOption.OptionName;
        
        public bool IsTimeLimited
        {
            get => mIsTimeLimited;
            private set => SetProperty(ref mIsTimeLimited, value);
        }
        private bool mIsTimeLimited;

        // Read-only states
        public string LicensedTo {
            get => mLicensedTo;
            private set => SetProperty(ref mLicensedTo, value);
        }
        private string mLicensedTo;

        /// <summary>
        /// While mLicense is null this returns default(DateTime) converted to local time instead of
        /// throwing.
        /// </summary>
        public DateTime ExpiresAt => (mLicense?.EffectiveEndDate).GetValueOrDefault().ToLocalTime();

        public DateTime LastRefresh => (mLicense?.SignatureDate).GetValueOrDefault().ToLocalTime();

        public bool LicenseServerAvailable {
            get => mLicenseServerAvailable;
            private set => SetProperty(ref mLicenseServerAvailable, value);
        }
        private bool mLicenseServerAvailable;

        /// <summary>
        /// Apps enabled by the license's custom XML. Each LoadAndValidate rebuilds it, and
        /// ReflectLicenseStatus and DevChangeAppLicense read it.
        /// </summary>
        private List<IApp> mLicensedApps = new List<IApp>();

        private readonly string mStorageDir;
        private readonly ApplicationRegistry mAppRegistry;
        private readonly ProductConfig mProductConfig;
        /// <summary>
        /// Reference time for the clock check in LoadAndValidate. It is seeded by Initialize, reset
        /// to now by each successful request, and advanced whenever a load ends Activated.
        /// </summary>
        private DateTime mLicenseCheckTime;

        // The object that stores all the license information.
        private readonly object mLock = new object();
        /// <summary>
        /// Initialize creates this once, and every request helper uses it, so none of them may run
        /// before Initialize.
        /// </summary>
        private AppSuiteLicense mLicense;

        // For checking license server availability
        private bool mTestConnection;
        /// <summary>
        /// mTestConnection records that a test was asked for, and mIsTestingConnection marks a
        /// running test loop; TestConnectionAsync uses the pair to merge overlapping requests.
        /// </summary>
        private bool mIsTestingConnection;

        /// <summary>
        /// Points the library's static LicenseFilePath at storageDir, which LoadAndValidate later
        /// loads from. The base receives the constructing thread's SynchronizationContext.
        /// </summary>
        public LicenseManager(string storageDir, ApplicationRegistry appRegistry, ProductConfig productConfig) 
            : base(SynchronizationContext.Current)
        {
            mStorageDir = storageDir;
            mAppRegistry = appRegistry;
            mProductConfig = productConfig;

            LicenseConfiguration.LicenseFilePath = mStorageDir;
        }

        /// <summary>
        /// Creates the license object, seeds the clock check with lastStartupTime, validates once
        /// and starts server monitoring. A second call throws InvalidOperationException.
        /// </summary>
        public void Initialize(DateTime lastStartupTime)
        {
            lock (mLock) {
                if (mLicense != null) {
                    throw new InvalidOperationException("Already initialized");
                }

                // Create the main object.
                mLicense = new AppSuiteLicense();

                // Update the startup time.
                mLicenseCheckTime = lastStartupTime;

                // Load the local data and do all required checks.
                LoadAndValidate();

                // Always check server status once.
                _ = TestConnectionAsync();

                // Trigger server status check when network changes.
                NetworkChange.NetworkAvailabilityChanged += async (s, e) => {
                    // Each network availability change asks for another test; TestConnectionAsync
                    // merges changes that arrive while a test is running.
                    await TestConnectionAsync();
                };
            }
        }

        /// <summary>
        /// Only builds a request holding the credentials. Nothing is checked or sent until
        /// ProcessOnline, GetManualRequest or ProcessManualResponse is called on it.
        /// </summary>
        public ILicenseRequest Activate(string licenseID, string password)
        {
            return new ActivationRequest(this, licenseID, password);
        }

        /// <summary>
        /// Like Activate, refresh and return only hand back request objects that act when one of
        /// their methods is called.
        /// </summary>
        public ILicenseRequest RefreshLicense()
        {
            return new RefreshRequest(this);
        }

        public ILicenseRequest ReturnLicense()
        {
            return new ReturnRequest(this);
        }

        // Manual/online activation of license
        private LicenseManagerError DoOnlineActivation(string licenseID, string password)
        {
            Console.WriteLine("LicenseManager: Online activation.");

            // A non-numeric ID such as "12a" fails here and is reported as InvalidCredentials
            // without reaching the server.
            if (!int.TryParse(licenseID, out int id)) {
                return new LicenseManagerError(LicenseErrors.InvalidCredentials);
            }
            if (mLicense.ActivateOnline(id, password)) {
                Console.WriteLine($"LicenseManager: Online activation success.");
                // The check time moves to now before revalidating, so the clock comparison in
                // LoadAndValidate starts from this activation.
                mLicenseCheckTime = DateTime.Now;
                LoadAndValidate();
                return new LicenseManagerError(LicenseErrors.None);
            }
            else {
                return ProcessActivationError();
            }
        }

        private LicenseManagerError DoManualActivation(string response)
        {
            Console.WriteLine("LicenseManager: Manual activation.");
            // Same flow as online activation, except the library takes the license from the
            // response string.
            if (mLicense.ActivateManual(response)) {
                Console.WriteLine($"LicenseManager: Manual activation success.");
                mLicenseCheckTime = DateTime.Now;
                LoadAndValidate();
                return new LicenseManagerError(LicenseErrors.None);
            }
            else {
                return ProcessActivationError();
            }
        }

        /// <summary>
        /// Unlike DoOnlineActivation, bad input here throws ArgumentException instead of returning
        /// an error, and the password must also be non-empty.
        /// </summary>
        private string GetManualActivationRequest(string licenseID, string password)
        {
            if (!int.TryParse(licenseID, out int id)) {
                throw new ArgumentException("License ID not a number");
            }
            if (string.IsNullOrEmpty(password)) {
                throw new ArgumentException("Password empty");
            }

            // Every time we create a new request, reset the session code.
            mLicense.ResetSessionCode();
            return mLicense.GetActivationInstallationLicenseFileRequest(id, password);
        }

        /// <summary>
        /// Maps the library's last error to a LicenseErrors value. For example,
        /// ErrorWebServiceFailure with extended WebServiceNoRemainingActivations gives
        /// NoRemainingActivations. Any other extended number gives RequestFailed, with the
        /// library's message for that number followed by the number in parentheses.
        /// </summary>
        private LicenseManagerError ProcessActivationError()
        {
            int code = mLicense.LastError.ErrorNumber;
            int webServiceError = mLicense.LastError.ExtendedErrorNumber;
            Console.WriteLine($"LicenseManager: Activation error {code} ({webServiceError})");

            if (code == ErrorServerNotAvailable) {
                return new LicenseManagerError(LicenseErrors.ServerNotAvailable, mLicense.LastError.ErrorString);
            }
            if (code == ErrorWebServiceFailure) {
                if (webServiceError == WebServiceInvalidCredentials) {
                    return new LicenseManagerError(LicenseErrors.InvalidCredentials, "The License ID and/or Password could not be validated");
                }
                if (webServiceError == WebServiceNoRemainingActivations) {
                    return new LicenseManagerError(LicenseErrors.NoRemainingActivations, "No remaining activations for the license");
                }
                return new LicenseManagerError(LicenseErrors.RequestFailed, $"{LicenseError.GetWebServiceErrorMessage(webServiceError)} ({webServiceError})");
            }
            // Every other library error becomes RequestFailed with the library's own error text.
            return new LicenseManagerError(LicenseErrors.RequestFailed, mLicense.LastError.ErrorString);
        }

        // Manual/online refresh of license
        private LicenseManagerError DoRefresh(string manualResponse = null)
        {
            // A null manualResponse makes this an online refresh; a non-null one is the text given
            // to RefreshRequest.ProcessManualResponse.
            if (mLicense.RefreshLicense(manualResponse)) {
                LoadAndValidate();
                // A successful exchange can still leave no license file, in which case
                // LoadAndValidate reports NotActivated and this returns InvalidAtRefresh. An
                // Expired or Invalid status after refresh still returns None.
                return LicenseStatus != LicenseStatuses.NotActivated 
                    ? new LicenseManagerError(LicenseErrors.None)
                    : new LicenseManagerError(LicenseErrors.InvalidAtRefresh, "The license was invalid and has been deleted. Please activate the software again.");
            }

            // Refresh failures only single out an unreachable server; the extended number is
            // logged but not mapped.
            int code = mLicense.LastError.ErrorNumber;
            int webServiceError = mLicense.LastError.ExtendedErrorNumber;
            Console.WriteLine($"LicenseManager: Refresh returns {code} ({webServiceError})");

            if (code == ErrorServerNotAvailable) {
                return new LicenseManagerError(LicenseErrors.ServerNotAvailable, mLicense.LastError.ErrorString);
            }
            return new LicenseManagerError(LicenseErrors.RequestFailed, mLicense.LastError.ErrorString);
        }

        private string GetManualRefreshRequest()
        {
            // Every time we create a new request, reset the session code.
            mLicense.ResetSessionCode();
            return mLicense.GetLicenseRefreshRequest();
        }

        // Manual/online return of license
        private LicenseManagerError DoOnlineDeactivation()
        {
            Console.WriteLine("LicenseManager: Online deactivation.");

            if (mLicense.DeactivateOnline()) {
                Console.WriteLine($"LicenseManager: Online deactivation success.");
                mLicenseCheckTime = DateTime.Now;
                LoadAndValidate();
                return new LicenseManagerError(LicenseErrors.None);
            }
            else { 
                return ProcessDeactivationError();
            }
        }

        private LicenseManagerError DoManualDeactivation(string response)
        {
            Console.WriteLine("LicenseManager: Manual deactivation.");
            if (mLicense.DeactivateManual(response)) {
                Console.WriteLine($"LicenseManager: Manual deactivation success.");
                mLicenseCheckTime = DateTime.Now;
                LoadAndValidate();
                return new LicenseManagerError(LicenseErrors.None);
            }
            else {
                return ProcessDeactivationError();
            }
        }

        private string GetManualDeactivationRequest()
        {
            // Every time we create a new request, reset the session code.
            mLicense.ResetSessionCode();
            return mLicense.GetDeactivateInstallationRequest();
        }

        /// <summary>
        /// Same as ProcessActivationError but without the credential and activation-count cases:
        /// every web-service failure becomes RequestFailed with the library message and number.
        /// </summary>
        private LicenseManagerError ProcessDeactivationError()
        {
            int code = mLicense.LastError.ErrorNumber;
            int webServiceError = mLicense.LastError.ExtendedErrorNumber;
            Console.WriteLine($"LicenseManager: Deactivate error {code} ({webServiceError})");

            if (code == ErrorServerNotAvailable) {
                return new LicenseManagerError(LicenseErrors.ServerNotAvailable, mLicense.LastError.ErrorString);
            }
            if (code == ErrorWebServiceFailure) {
                return new LicenseManagerError(LicenseErrors.RequestFailed, $"{LicenseError.GetWebServiceErrorMessage(webServiceError)} ({webServiceError})");
            }
            return new LicenseManagerError(LicenseErrors.RequestFailed, mLicense.LastError.ErrorString);
        }

        /// <summary>
        /// Immutable result returned through ILicenseError. Message is null unless a text is
        /// passed, as in every None result.
        /// </summary>
        private class LicenseManagerError : ILicenseError
        {
            public LicenseErrors Error { get; }

            public string Message { get; }
            
            public LicenseManagerError(LicenseErrors code, string message = null)
            {
                Error = code;
                Message = message;
            }
        }

        /// <summary>
        /// Developer override of one app's status. Licensed is granted only while the whole license
        /// is Activated and covers the app; other statuses are applied unconditionally. app must be
        /// an ApplicationRegistry.AppEntry or the cast throws, and the next LoadAndValidate
        /// rewrites the registry entries' statuses.
        /// </summary>
        internal void DevChangeAppLicense(IApp app, AppLicenceStatus requestedStatus)
        {
            lock (mLock) {
                if (requestedStatus == AppLicenceStatus.Licensed) {
                    if (LicenseStatus != LicenseStatuses.Activated || !mLicensedApps.Contains(app)) {
                        return;
                    }
                }
                ((ApplicationRegistry.AppEntry)app).LicenseStatus = requestedStatus;
            }
        }

        internal void DevSetProductFeature(string name, object value)
        {
            lock (mLock) {
                if (LicenseStatus == LicenseStatuses.Activated) {
                    // name must be a ProductConfig property with a public setter, and value must
                    // fit its type, otherwise this throws. ReflectLicenseStatus overwrites the
                    // flags on the next load.
                    typeof(ProductConfig).GetProperty(name).GetSetMethod().Invoke(mProductConfig, new[] { value });
                }
            }
        }

        /// <summary>
        /// Recomputes all license-derived state from the file on disk and publishes it through
        /// ReflectLicenseStatus. Successful requests, Initialize and the 30-minute timer call it,
        /// and it takes mLock itself.
        /// </summary>
        private void LoadAndValidate()
        {
            lock (mLock) {
                // Cancel expiration timer.
                SimpleTimer.Cancel(this);

                Console.WriteLine("LicenseManager: Start load and validate");
                // Logs any error left over from the previous library call before the load replaces
                // it.
                if (mLicense.LastError.ErrorNumber != ErrorNone) {
                    Console.WriteLine($"LicenseManager: {mLicense.LastError}");
                }

                // Everything is reset first so nothing from an earlier load survives a failed one.
                // With a missing file, for example, the status ends NotActivated with no licensed
                // apps and LicensedTo null.
                LicenseStatus = LicenseStatuses.NotInitialized;
                IsTimeLimited = false;
                mLicensedApps = new List<IApp>();
                LicensedTo = null;

                if (!mLicense.LoadFile(LicenseConfiguration.LicenseFilePath)) {
                    Console.WriteLine($"LicenseManager: Load - {mLicense.LastError}");
                    if (mLicense.LastError.ErrorNumber == ErrorLicenseFileNotFound) {
                        LicenseStatus = LicenseStatuses.NotActivated;
                    }
                    else {
                        LicenseStatus = LicenseStatuses.Invalid;
                    }
                }
                else {
                    // File loaded okay, so setting time-license flag from file before checking validation.
                    if (mLicense.TriggerCode == 1) {
                        // TriggerCode 1 leaves the flag false and 2 sets it; any other value keeps
                        // the false set during the reset.
                        IsTimeLimited = false;
                    }
                    else if (mLicense.TriggerCode == 2) {
                        IsTimeLimited = true;
                    }

                    if (!mLicense.Validate()) {
                        Console.WriteLine($"LicenseManager: Validate - {mLicense.LastError}");
                        if (mLicense.LastError.ErrorNumber == ErrorLicenseExpired) {
                            LicenseStatus = LicenseStatuses.Expired;
                        }
                        else {
                            LicenseStatus = LicenseStatuses.Invalid;
                        }
                    }
                    // Prevents user from cheat by turning back time 2 hours.
                    else if (IsTimeLimited && (DateTime.Now + TimeSpan.FromMinutes(2 * 60)) < mLicenseCheckTime) {
                        // Example: last check at 14:00 and the clock now reads 11:30; 11:30 plus 2
                        // h is 13:30, earlier than 14:00, so the license is Invalid. At 12:30 the
                        // sum is 14:30 and the check passes.
                        Console.WriteLine($"LicenseManager: Attempt to turn back time detected.");
                        LicenseStatus = LicenseStatuses.Invalid;
                    }
                    else {
                        LicenseStatus = LicenseStatuses.Activated;
                    }
                    if (LicenseStatus == LicenseStatuses.Activated) {
                        // The reference time only advances on an Activated result, so a failed
                        // check does not move it forward.
                        mLicenseCheckTime = DateTime.Now;
                    }

                    // Licensed apps and the customer string are also derived for Expired and
                    // Invalid results, because ReflectLicenseStatus needs mLicensedApps to mark
                    // covered apps LicenceExpired.
                    mLicensedApps = GetLicensedAppsFromCustomXml(GetCustomXml(mLicense.LicenseCustomData));
                    LicensedTo = GetCustomerInfoString();
                    if (string.IsNullOrWhiteSpace(LicensedTo)) {
                        LicensedTo = "<unknown>";
                    }
                    Console.WriteLine($"LicenseManager: Licensed to: {LicensedTo}");
                    Console.WriteLine($"LicenseManager: Signature date: {mLicense.SignatureDate.ToLocalTime()}");
                }

                // If this is still active and time limited... need to update so the expiration is detected.
                if (LicenseStatus == LicenseStatuses.Activated && IsTimeLimited) {
                    Console.WriteLine($"LicenseManager: Will validate again 30 minutes");
                    // Rescheduled on each run while the license stays Activated and time-limited,
                    // so expiry is noticed within about 30 minutes. The Cancel call at the top
                    // uses the same key, this.
                    SimpleTimer.Schedule(this, TimeSpan.FromMinutes(30), LoadAndValidate);
                }

                // Runs inside the lock so the features and app statuses match the status just
                // computed.
                ReflectLicenseStatus();
                Console.WriteLine($"LicenseManager: Load and validate completed (status is {LicenseStatus.ToString().ToUpper()}).");
            }
        }

        /// <summary>
        /// Returns null for empty, whitespace or unparsable data. Parse errors are logged and
        /// swallowed, so a bad custom field yields an empty licensed-app list.
        /// </summary>
        private XmlDocument GetCustomXml(string customData)
        {
            try {
                if (!string.IsNullOrWhiteSpace(customData)) {
                    // Turns the escaped markup text back into XML so LoadXml can parse it.
                    customData = customData.Replace("&amp;", "&");
                    customData = customData.Replace("&lt;", "<");
                    customData = customData.Replace("&gt;", ">");

                    // With XmlResolver null, LoadXml fetches no external resources.
                    var doc = new XmlDocument { XmlResolver = null };
                    doc.LoadXml(customData);
                    return doc;
                }
            }
            catch (Exception e) {
                Console.WriteLine($"LicenseManager: Failed to parse custom XML: {e}");
            }
            return null;
        }

        /// <summary>
        /// Expects a root element CustomParameters with one child per registry app, named by the
        /// app's lower-case Name. Example: an app named Foo is licensed by
        /// &lt;foo&gt;True&lt;/foo&gt;, while "false", empty text, "yes" or a missing child leave
        /// it out.
        /// </summary>
        private List<IApp> GetLicensedAppsFromCustomXml(XmlDocument doc)
        {
            var apps = new List<IApp>();
            if (doc != null) {
                var node = doc.SelectSingleNode("CustomParameters");
                if (node != null) {
                    foreach (var app in mAppRegistry.Applications) {
                        var n = node.SelectSingleNode(app.Name.ToLowerInvariant());
                        if (n != null && !string.IsNullOrEmpty(n.InnerXml) && bool.TryParse(n.InnerXml, out bool b) && b) {
                            apps.Add(app);
                        }
                    }
                }
            }
            return apps;
        }

        // Reflects the license status in the application registry and application config.
        private void ReflectLicenseStatus()
        {
            // Feature flags first: Expired keeps the database manager and results list but drops
            // instrument and live view.
            switch (LicenseStatus) {
                case LicenseStatuses.NotInitialized:
                case LicenseStatuses.NotActivated:
                case LicenseStatuses.Invalid:
                    mProductConfig.FeatureApplications = true;  // Technically shouldn't be launched, but normalized to unlicensed.
                    mProductConfig.FeatureDatabaseManager = false;
                    mProductConfig.FeatureInstrument = false;
                    mProductConfig.FeatureLiveView = false;
                    mProductConfig.FeatureResultsList = false;
                    break;

                case LicenseStatuses.Expired:
                    // No new apps available, and cannot obtain instrument.
                    mProductConfig.FeatureApplications = true;      // Shows as unlicensed.
                    mProductConfig.FeatureDatabaseManager = true;
                    mProductConfig.FeatureInstrument = false;
                    mProductConfig.FeatureLiveView = false;                    
                    mProductConfig.FeatureResultsList = true;
                    break;

                case LicenseStatuses.Activated:
                    mProductConfig.FeatureApplications = true;
                    mProductConfig.FeatureDatabaseManager = true;
                    mProductConfig.FeatureInstrument = true;
                    mProductConfig.FeatureLiveView = true;
                    mProductConfig.FeatureResultsList = true;
                    break;
            }

            // Then each registry entry gets an app status derived from the overall status and
            // mLicensedApps.
            switch (LicenseStatus) {
                case LicenseStatuses.NotInitialized:
                    mAppRegistry.Applications.ForEach(a => a.LicenseStatus = AppLicenceStatus.Unknown);
                    break;

                case LicenseStatuses.NotActivated:
                    mAppRegistry.Applications.ForEach(a => a.LicenseStatus = AppLicenceStatus.NotActivated);
                    break;

                case LicenseStatuses.Invalid:
                    mAppRegistry.Applications.ForEach(a => a.LicenseStatus = AppLicenceStatus.NotLicensed);
                    break;

                case LicenseStatuses.Expired:
                    // After expiry, apps the licence did cover become LicenceExpired, and the rest
                    // become NotLicensed.
                    mAppRegistry.Applications.ForEach(a => a.LicenseStatus = mLicensedApps.Contains(a) ? AppLicenceStatus.LicenceExpired : AppLicenceStatus.NotLicensed);
                    break;

                case LicenseStatuses.Activated:
                    // While Activated, only apps named in the custom XML become Licensed.
                    mAppRegistry.Applications.ForEach(a => a.LicenseStatus = mLicensedApps.Contains(a) ? AppLicenceStatus.Licensed : AppLicenceStatus.NotLicensed);
                    break;
            }
            if (LicenseStatus == LicenseStatuses.Activated) {
                // If any of these three entries ended up Licensed, the Hstudio entry is made
                // Licensed too, even when the custom XML does not name it; the reverse never
                // happens.
                if (mAppRegistry.HstudioTracking.LicenseStatus == AppLicenceStatus.Licensed ||
                    mAppRegistry.HstudioMorphology.LicenseStatus == AppLicenceStatus.Licensed ||
                    mAppRegistry.HstudioWoundHealing.LicenseStatus == AppLicenceStatus.Licensed)
                {
                    mAppRegistry.Hstudio.LicenseStatus = AppLicenceStatus.Licensed;
                }
            }
        }

        /// <summary>
        /// Joins the customer names, skipping empty and "UNREGISTERED" values, with the company in
        /// brackets. Example: FirstName "X", LastName "UNREGISTERED" and CompanyName "Y" give "X
        /// [Y]". If all are skipped the result is "", which LoadAndValidate turns into
        /// "&lt;unknown&gt;".
        /// </summary>
        private string GetCustomerInfoString()
        {
            var elements = new List<string>();
            if (mLicense.Customer.FirstName != "" && mLicense.Customer.FirstName != "UNREGISTERED") {
                elements.Add(mLicense.Customer.FirstName);
            }
            if (mLicense.Customer.LastName != "" && mLicense.Customer.LastName != "UNREGISTERED") {
                elements.Add(mLicense.Customer.LastName);
            }
            if (mLicense.Customer.CompanyName != "" && mLicense.Customer.CompanyName != "UNREGISTERED") {
                elements.Add($"[{mLicense.Customer.CompanyName}]");
            }
            return string.Join(" ", elements);
        }

        // Only one test at a time will run, but if more tests are scheduled before
        // the first finishes, another test will run after the first one finishes.

        // Tests the server connection and updates LicenseServerAvailable.
        private async Task TestConnectionAsync()
        {
            // The request flag is raised before the busy check so a call arriving mid-test is not
            // lost.
            mTestConnection = true;

            if (mIsTestingConnection) {
                return;     // If already checking, the running test repeats once it finishes.
            }
            mIsTestingConnection = true;

            try {
                while (mTestConnection) {   // Repeat until no new test connections come in.
                    // Clearing the flag before testing means any call during this test sets it
                    // again and forces another pass. Example: calls B, C and D arrive while A's
                    // test runs; each returns at once, and A's loop runs one more test that covers
                    // all three.
                    mTestConnection = false;
                    await Task.Run(() => {  // off-load synchronous operation to make method "async"
                        // Availability reads false while a test is in progress, then takes the
                        // fresh result.
                        LicenseServerAvailable = false;
                        LicenseServerAvailable = mLicense.TestIfServerIsAvailable();
                    });
                }
            }
            finally {
                // Reset in finally so an exception from the test does not block later tests.
                mIsTestingConnection = false;
            }
        }

        /// <summary>
        /// Shared by the three request kinds. The manual request text is generated once per request
        /// object and cached, so repeated GetManualRequest or SaveManualRequestHtmlFile calls
        /// return the same text with the same session code.
        /// </summary>
        private abstract class LicenseRequestBase : ILicenseRequest
        {
            protected LicenseManager mManager;

            protected string mManualRequest;

            public LicenseRequestBase(LicenseManager manager)
            {
                mManager = manager;
            }
            
            public virtual void SaveManualRequestHtmlFile(string path)
            {
                // Goes through GetManualRequest, so saving first creates and caches the request if
                // needed.
                new ManualRequestFile(GetManualRequest(), path).Save();             
            }

            public abstract ILicenseError ProcessOnline();

            public abstract ILicenseError ProcessManualResponse(string response);

            public abstract string GetManualRequest();
        }

        private class ActivationRequest : LicenseRequestBase
        {
            private string mLicenseID;
            private string mPassword;

            public ActivationRequest(LicenseManager manager, string licenseID, string password) : base(manager)
            {
                mLicenseID = licenseID;
                mPassword = password;
            }

            public override ILicenseError ProcessOnline()
            {
                // Each request operation takes the manager's lock, so it cannot interleave with a
                // reload or another request.
                lock (mManager.mLock) {
                    return mManager.DoOnlineActivation(mLicenseID, mPassword);
                }
            }

            public override string GetManualRequest()
            {
                lock (mManager.mLock) {
                    // If there's no existing request, create one.
                    if (mManualRequest == null) {
                        // If this throws ArgumentException for bad input, nothing is cached and
                        // the next call tries again.
                        mManualRequest = mManager.GetManualActivationRequest(mLicenseID, mPassword);
                    }
                    return mManualRequest;
                }
            }

            public override ILicenseError ProcessManualResponse(string response)
            {
                lock (mManager.mLock) {
                    // The manual response does not reuse the stored ID and password.
                    return mManager.DoManualActivation(response);
                }
            }

        }

        private class RefreshRequest : LicenseRequestBase
        {
            public RefreshRequest(LicenseManager manager) : base(manager)
            {
            }

            public override ILicenseError ProcessOnline()
            {
                lock (mManager.mLock) {
                    return mManager.DoRefresh();
                }
            }

            public override string GetManualRequest()
            {
                lock (mManager.mLock) {
                    if (mManualRequest == null) {
                        mManualRequest = mManager.GetManualRefreshRequest();
                    }
                    return mManualRequest;
                }
            }

            public override ILicenseError ProcessManualResponse(string response)
            {
                lock (mManager.mLock) {
                    // A non-null response selects the manual path in DoRefresh.
                    return mManager.DoRefresh(response);
                }
            }
        }

        private class ReturnRequest : LicenseRequestBase
        {
            public ReturnRequest(LicenseManager manager) : base(manager)
            {
            }

            public override ILicenseError ProcessOnline()
            {
                lock (mManager.mLock) {
                    return mManager.DoOnlineDeactivation();
                }
            }

            public override string GetManualRequest()
            {
                lock (mManager.mLock) {
                    if (mManualRequest == null) {
                        mManualRequest = mManager.GetManualDeactivationRequest();
                    }
                    return mManualRequest;
                }
            }

            public override ILicenseError ProcessManualResponse(string response)
            {
                lock (mManager.mLock) {
                    return mManager.DoManualDeactivation(response);
                }
            }
        }
    }
}
