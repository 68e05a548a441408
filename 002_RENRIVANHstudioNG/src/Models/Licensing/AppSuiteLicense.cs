/*
 * Wraps the licensing library's License for this application. It activates and deactivates the
 * installation either online, through one shared web-service helper, or from a manually pasted
 * response. It refreshes the signed license and writes the resulting content to the configured
 * license file path. Validate first decides from the signature date whether a refresh is due. It
 * then runs the clock, product, system-identifier and, when an end date is set, effective-date
 * validators in that order, stops at the first failure and copies that validator's error into
 * LastError.
 */
using com.softwarekey.Client.Licensing;
using com.softwarekey.Client.WebService.XmlLicenseFileService;

namespace RENRIVAN.HstudioNG.Models.Licensing
{

    internal sealed class AppSuiteLicense : License
    {
        /// <summary>
        /// Static, so every AppSuiteLicense instance shares one helper; when its
        /// Create...ServiceObject calls return null, the callers below copy its LastError.
        /// </summary>
        private static WebServiceHelper m_WebServiceHelper = new WebServiceHelper();

        public bool TestIfServerIsAvailable()
        {
            // Any exception from the test request is reported as false instead of propagating, so
            // callers only see a yes or no.
            try
            {
                return m_WebServiceHelper.ConnectionInformation.RunTestRequest();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True when a refresh is always required, or when an attempt frequency is set and the days
        /// since SignatureDate exceed either the attempt or the require frequency. The require test
        /// sits inside the attempt-frequency condition, so with an attempt frequency of 0 only
        /// RefreshLicenseAlwaysRequired can make this true. Example: attempt 7, require 30 and a
        /// signature 10 days old give true here, while IsRefreshLicenseRequired is still false.
        /// </summary>
        private bool IsRefreshLicenseAttemptDue
        {
            get
            {
                System.TimeSpan DaysSinceLastRefresh = System.DateTime.UtcNow.Subtract(SignatureDate);
                if (LicenseConfiguration.RefreshLicenseAlwaysRequired
                    || (LicenseConfiguration.RefreshLicenseAttemptFrequency > 0 && (DaysSinceLastRefresh.TotalDays > LicenseConfiguration.RefreshLicenseAttemptFrequency || (LicenseConfiguration.RefreshLicenseRequireFrequency > 0 && DaysSinceLastRefresh.TotalDays > LicenseConfiguration.RefreshLicenseRequireFrequency))))
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Stricter companion to IsRefreshLicenseAttemptDue: true only when a refresh is always
        /// required or a positive require frequency has been exceeded. Validate uses it to decide
        /// whether a failed refresh is fatal.
        /// </summary>
        private bool IsRefreshLicenseRequired
        {
            get
            {
                System.TimeSpan DaysSinceLastRefresh = System.DateTime.UtcNow.Subtract(SignatureDate);
                if (LicenseConfiguration.RefreshLicenseAlwaysRequired
                    || (LicenseConfiguration.RefreshLicenseRequireFrequency > 0 && DaysSinceLastRefresh.TotalDays > LicenseConfiguration.RefreshLicenseRequireFrequency))
                {
                    return true;
                }
                return false;
            }
        }


        /// <summary>
        /// Hands the configured encryption key, product ID, version and identifier algorithms to
        /// the library base class, so every instance is bound to the same product.
        /// </summary>
        public AppSuiteLicense() : base(LicenseConfiguration.EncryptionKey, true, true, LicenseConfiguration.ThisProductID, LicenseConfiguration.ThisProductVersion, LicenseConfiguration.SystemIdentifierAlgorithms)
        {
        }

        /// <summary>
        /// Both steps must succeed. A null service object copies the helper's error, and a failed
        /// activation leaves LastError as the base call set it; only then is the returned license
        /// content saved.
        /// </summary>
        public bool ActivateOnline(int licenseId, string password)
        {
            string LFContent = "";
            com.softwarekey.Client.WebService.XmlActivationService.XmlActivationService XmlActivationService = m_WebServiceHelper.CreateXmlActivationServiceObject();

            if (XmlActivationService is null)
            {
                LastError = m_WebServiceHelper.LastError;
                return false;
            }

            if (!ActivateInstallationLicenseFile(licenseId, password, XmlActivationService, ref LFContent))
            {
                return false;
            }

            return this.SaveLicenseFile(LFContent);
        }

        /// <summary>
        /// Offline counterpart of ActivateOnline: the base class turns the pasted response into
        /// license content, which is then saved the same way.
        /// </summary>
        public bool ActivateManual(string response)
        {
            string LFContent = "";

            if (!ProcessActivateInstallationLicenseFileResponse(response, ref LFContent))
            {
                return false;
            }

            return this.SaveLicenseFile(LFContent);
        }

        public bool DeactivateOnline()
        {
            com.softwarekey.Client.WebService.XmlActivationService.XmlActivationService XmlActivationService = m_WebServiceHelper.CreateXmlActivationServiceObject();

            if (XmlActivationService is null)
            {
                LastError = m_WebServiceHelper.LastError;
                return false;
            }

            // Besides a successful deactivation, extended error numbers 5010, 5015, 5016 and 5017
            // are also treated as success, and in those cases the local license file is deleted as
            // well.
            if (DeactivateInstallation(XmlActivationService) || LastError.ExtendedErrorNumber == 5010 | LastError.ExtendedErrorNumber == 5015 | LastError.ExtendedErrorNumber == 5016 | LastError.ExtendedErrorNumber == 5017)
            {
                System.IO.File.Delete(LicenseConfiguration.LicenseFilePath);
                return true;
            }

            return false;
        }

        public bool DeactivateManual(string response)
        {
            // The license file is deleted only after the base class accepts the pasted
            // deactivation response; on rejection it stays in place.
            if (ProcessDeactivateInstallationResponse(response))
            {
                System.IO.File.Delete(LicenseConfiguration.LicenseFilePath);
                return true;
            }
            return false;
        }

        /// <summary>
        /// With no manual response it refreshes online through a license-file service; otherwise it
        /// processes the pasted response. Failures with extended error 5010, 5015, 5016, 5017 or
        /// 5022 delete the license file yet return true, so Validate treats them as a completed
        /// refresh.
        /// </summary>
        public bool RefreshLicense(string manualResponse = null)
        {
            bool blnResult;
            string LFContent = "";

            if (string.IsNullOrEmpty(manualResponse))
            {
                com.softwarekey.Client.WebService.XmlLicenseFileService.XmlLicenseFileService XmlLicenseFileService = m_WebServiceHelper.CreateXmlLicenseFileServiceObject();

                if (XmlLicenseFileService is null)
                {
                    LastError = m_WebServiceHelper.LastError;
                    return false;
                }

                blnResult = base.RefreshLicense(XmlLicenseFileService, ref LFContent);
            }
            else
            {
                blnResult = ProcessLicenseRefreshResponse(manualResponse, ref LFContent);
            }

            if (!blnResult)
            {
                if (LastError.ExtendedErrorNumber == 5010 | LastError.ExtendedErrorNumber == 5015 | LastError.ExtendedErrorNumber == 5016 | LastError.ExtendedErrorNumber == 5017 | LastError.ExtendedErrorNumber == 5022)
                {
                    System.IO.File.Delete(LicenseConfiguration.LicenseFilePath);
                    return true;
                }
                return false;
            }

            if (!this.SaveLicenseFile(LFContent))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Overwrites the license file with the given content; any exception is wrapped as
        /// LicenseError 9201 in LastError and reported as false.
        /// </summary>
        public bool SaveLicenseFile(string lfContent)
        {
            try
            {
                System.IO.File.WriteAllText(LicenseConfiguration.LicenseFilePath, lfContent);
            }
            catch (System.Exception e)
            {
                LastError = new LicenseError(9201, e);
                return false;
            }

            return true;
        }

        public bool Validate()
        {
            // A failed refresh stops validation only when the refresh is also required; a due but
            // optional refresh that fails falls through to the remaining checks.
            if (IsRefreshLicenseAttemptDue)
            {
                if (!RefreshLicense() && IsRefreshLicenseRequired)
                {
                    return false;
                }
            }

            var systemClockValidation = new SystemClockValidation();
            if (!systemClockValidation.Validate())
            {
                System.Console.WriteLine("AppSuiteLicense: SystemClockValidation failed.");
                LastError = systemClockValidation.LastError;
                return false;
            }

            var licenseProductValidation = new LicenseProductValidation(this, ThisProductID);
            if (!licenseProductValidation.Validate())
            {
                System.Console.WriteLine("AppSuiteLicense: LicenseProductValidation failed.");
                LastError = licenseProductValidation.LastError;
                return false;
            }

            var customSystemIdentifierValidation = new CustomSystemIdentifierValidation(AuthorizedIdentifiers, CurrentIdentifiers);
            if (!customSystemIdentifierValidation.Validate())
            {
                System.Console.WriteLine("AppSuiteLicense: CustomSystemIdentifierValidation failed.");
                LastError = customSystemIdentifierValidation.LastError;
                return false;
            }

            // With EffectiveEndDate at DateTime.MinValue the date validator is skipped entirely.
            if (EffectiveEndDate > System.DateTime.MinValue)
            {
                var licenseEffectiveDateValidation = new LicenseEffectiveDateValidation(this);
                if (!licenseEffectiveDateValidation.Validate())
                {
                    System.Console.WriteLine("AppSuiteLicense: LicenseEffectiveDateValidation failed.");
                    LastError = licenseEffectiveDateValidation.LastError;
                    return false;
                }
            }

            return true;
        }
    }

    class CustomSystemIdentifierValidation : SystemValidation
    {
        private System.Collections.Generic.List<SystemIdentifier> mAuthorizedIdentifiers;
        private System.Collections.Generic.List<SystemIdentifier> mCurrentIdentifiers;
        public CustomSystemIdentifierValidation(System.Collections.Generic.List<SystemIdentifier> authorizedIdentifiers, System.Collections.Generic.List<SystemIdentifier> currentIdentifiers)
            : base()
        {
            mAuthorizedIdentifiers = authorizedIdentifiers;
            mCurrentIdentifiers = currentIdentifiers;
        }

        /// <summary>
        /// Every authorized identifier needs an equal (==) entry among the current identifiers.
        /// Unmatched identifiers of type NicIdentifier or HardDiskVolumeSerialIdentifier are
        /// tolerated. The first other unmatched identifier sets LicenseError 9400 and returns
        /// false, and an empty authorized list passes.
        /// </summary>
        public override bool Validate()
        {
            foreach (SystemIdentifier authorizedIdentifier in mAuthorizedIdentifiers)
            {
                bool matchFound = false;

                foreach (SystemIdentifier currentIdentifier in mCurrentIdentifiers)
                {
                    if (currentIdentifier == authorizedIdentifier)
                    {
                        matchFound = true;
                        break;
                    }
                }
                if (!matchFound && authorizedIdentifier.Type != "NicIdentifier" && authorizedIdentifier.Type != "HardDiskVolumeSerialIdentifier")
                {
                    System.Console.WriteLine("AppSuiteLicense: Could not find matching " + authorizedIdentifier.Type + " on the system.");
                    LastError = new LicenseError(9400);
                    return false;
                }
            }

            return true;
        }
    }
}
