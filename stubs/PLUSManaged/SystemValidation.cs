// Stand-in for the licence validations of the SoftwareKey licensing client. Each sets LastError and
// returns false when its check fails.
using System;

namespace com.softwarekey.Client.Licensing
{
    public abstract class SystemValidation
    {
        public LicenseError LastError { get; protected set; } = new LicenseError(License.ErrorNone);

        public abstract bool Validate();
    }

    /// <summary>
    /// The stand-in has no trusted time to compare the system clock with, so it never passes.
    /// </summary>
    public class SystemClockValidation : SystemValidation
    {
        public override bool Validate()
        {
            LastError = new LicenseError(License.ErrorLicenseNotVerified, 0, "The system clock could not be verified.");
            return false;
        }
    }

    public class LicenseProductValidation : SystemValidation
    {
        private readonly License mLicense;
        private readonly int mProductID;

        public LicenseProductValidation(License license, int productID)
        {
            mLicense = license;
            mProductID = productID;
        }

        public override bool Validate()
        {
            if (mLicense.ProductID != mProductID)
            {
                LastError = new LicenseError(License.ErrorLicenseNotVerified, 0, "The licence is for another product.");
                return false;
            }
            return true;
        }
    }

    public class LicenseEffectiveDateValidation : SystemValidation
    {
        private readonly License mLicense;

        public LicenseEffectiveDateValidation(License license)
        {
            mLicense = license;
        }

        public override bool Validate()
        {
            if (DateTime.UtcNow > mLicense.EffectiveEndDate)
            {
                LastError = new LicenseError(License.ErrorLicenseExpired);
                return false;
            }
            return true;
        }
    }
}
