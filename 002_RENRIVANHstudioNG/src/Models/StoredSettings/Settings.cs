/*
 * Declares the persisted settings as properties grouped into the nested General and Instrument
 * classes. Each property stores into a backing field through SetProperty of
 * Common.NotifyPropertyBase and is tagged with SettingAttribute, whose Default carries an optional
 * initial value.
 */
using System;

namespace RENRIVAN.HstudioNG.Models.StoredSettings
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true, Inherited = true)]
    public sealed class SettingAttribute : Attribute
    {
        public object Default { get; set; }
    }

    public class Settings
    {
        public class General : Common.NotifyPropertyBase
        {
            private string mLastStartupVersion;
            [Setting]
            public string LastStartupVersion
            {
                get => mLastStartupVersion;
                set => SetProperty(ref mLastStartupVersion, value);
            }

            private DateTime mLastStartupTime;
            [Setting]
            public DateTime LastStartupTime
            {
                get => mLastStartupTime;
                set => SetProperty(ref mLastStartupTime, value);
            }
        }

        public class Instrument : Common.NotifyPropertyBase
        {
            private int mHolderRevision;
            /// <summary>
            /// The default of 2 exists only as attribute metadata; the int backing field itself
            /// starts at 0 until the property is assigned.
            /// </summary>
            [Setting(Default = 2)]
            public int HolderRevision
            {
                get => mHolderRevision;
                set => SetProperty(ref mHolderRevision, value);
            }

            private Guid mLastUsedVesselConfig;
            [Setting]
            public Guid LastUsedVesselConfig
            {
                get => mLastUsedVesselConfig;
                set => SetProperty(ref mLastUsedVesselConfig, value);
            }
        }
    }
}
