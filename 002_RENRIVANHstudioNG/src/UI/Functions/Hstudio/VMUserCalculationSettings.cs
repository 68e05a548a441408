/*
 * Wraps a UserCalculationSettings value for binding, exposing its fields as notifying properties
 * and turning some edits into a SettingsChanged event. Setters for auto focus, focal distance,
 * background hologram, channel and channel option write the field and then call SettingChanged,
 * which raises the event at once or, while AdjustInProgress is true, only records that a change is
 * pending. Clearing AdjustInProgress raises one event for the changes recorded during the
 * adjustment. The hologram centre and focal-size setters only write and notify, so they never
 * raise SettingsChanged.
 */
using System;
using RENRIVAN.UIBase;
using RENRIVAN.Common;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class VMUserCalculationSettings : VMBase
    {
        #region Private members
        /// <summary>
        /// Set by SettingChanged during an adjustment and cleared only when the deferred event is
        /// actually raised.
        /// </summary>
        private bool mAdjustInProgress;
        private bool mSettingChanged;
        private UserCalculationSettings mSettings;
        #endregion

        #region Events
        public event Action SettingsChanged;
        #endregion

        #region Public properties
        /// <summary>
        /// Replacing the whole settings object refreshes every bound property but raises no
        /// SettingsChanged.
        /// </summary>
        public UserCalculationSettings Settings
        {
            get => mSettings;
            set
            {
                mSettings = value;
                NotifyAllPropertiesChanged();
            }
        }

        public bool ReconstructionAutoFocus
        {
            get => mSettings.reconstructionAutoFocus ;
            set
            {
                mSettings.reconstructionAutoFocus = value;
                NotifyPropertyChanged();
                SettingChanged();
            }
        }

        /// <summary>
        /// The stored value is the property value times 1000: a stored 2500 reads back as 2.5, and
        /// setting 2.5 stores 2500.
        /// </summary>
        public double ReconstructionFocalDistanceMm
        {
            get => mSettings.reconstructionFocalDistance / 1e3;
            set
            {
                mSettings.reconstructionFocalDistance = value * 1e3;
                NotifyPropertyChanged();
                SettingChanged();
            }
        }

        public double HologramRelativeCenterX
        {
            get => mSettings.hologramRelativeCenterX;
            set
            {
                mSettings.hologramRelativeCenterX = value;
                NotifyPropertyChanged();
            }
        }

        public double HologramRelativeCenterY
        {
            get => mSettings.hologramRelativeCenterY;
            set
            {
                mSettings.hologramRelativeCenterY = value;
                NotifyPropertyChanged();
            }
        }

        public double HologramImageMinSizeFocalDistance
        {
            get => mSettings.hologramImageMinSizeFocalDistance;
            set
            {
                mSettings.hologramImageMinSizeFocalDistance = value;
                NotifyPropertyChanged();
            }
        }

        public double HologramImageMaxSizeFocalDistance
        {
            get => mSettings.hologramImageMaxSizeFocalDistance;
            set
            {
                mSettings.hologramImageMaxSizeFocalDistance = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// A null stored value reads as false; setting either true or false stores a value, which
        /// also makes BackgroundHologramAvailable true.
        /// </summary>
        public bool UseBackgroundHologram
        {
            get => mSettings.useBackgroundHologram.GetValueOrDefault(false);
            set
            {
                mSettings.useBackgroundHologram = value;
                NotifyPropertyChanged();
                SettingChanged();
            }
        }

        public bool BackgroundHologramAvailable
        {
            get => mSettings.useBackgroundHologram.HasValue;
        }

        /// <summary>
        /// These selectors act like radio buttons: setting true stores the channel and raises a
        /// change even if it was already selected, while setting false changes nothing and only
        /// re-notifies, so the current channel stays stored.
        /// </summary>
        public bool IsPatternSelected
        {
            get => mSettings.channel == Channels.Pattern;
            set
            {
                if (value)
                {
                    mSettings.channel = Channels.Pattern;
                    SettingChanged();
                }

                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// The Is...Available flags are constant and their setters discard the value, so a binding
        /// can write them without effect; among them only the TestA option reports itself
        /// unavailable.
        /// </summary>
        public bool IsPatternAvailable
        {
            get => true;
            set { }
        }

        public bool IsHologramSelected
        {
            get => mSettings.channel == Channels.HologramRaw;
            set
            {
                if (value)
                {
                    mSettings.channel = Channels.HologramRaw;
                    SettingChanged();
                }

                NotifyPropertyChanged();
            }
        }

        public bool IsHologramAvailable
        {
            get => true;
            set { }
        }
        
        public bool IsPhaseMagnitudeSelected
        {
            get => mSettings.channelOption == ChannelOptions.PhaseMagnitude;
            set
            {
                if (value)
                {
                    mSettings.channelOption = ChannelOptions.PhaseMagnitude;
                    SettingChanged();
                }

                NotifyPropertyChanged();
            }
        }

        public bool IsPhaseMagnitudeAvailable
        {
            get => true;
            set { }
        }

        public bool IsAmplitudeMagnitudeSelected
        {
            get => mSettings.channelOption == ChannelOptions.AmplitudeMagnitude;
            set
            {
                if (value)
                {
                    mSettings.channelOption = ChannelOptions.AmplitudeMagnitude;
                    SettingChanged();
                }

                NotifyPropertyChanged();
            }
        }

        public bool IsAmplitudeMagnitudeAvailable
        {
            get => true;
            set { }
        }

        public bool IsDICMagnitudeSelected
        {
            get => mSettings.channelOption == ChannelOptions.DICMagnitude;
            set
            {
                if (value)
                {
                    mSettings.channelOption = ChannelOptions.DICMagnitude;
                    SettingChanged();
                }

                NotifyPropertyChanged();
            }
        }

        public bool IsDICMagnitudeAvailable
        {
            get => true;
            set { }
        }

        public bool IsTestAMagnitudeSelected
        {
            get => mSettings.channelOption == ChannelOptions.TestAMagnitude;
            set
            {
                if (value)
                {
                    mSettings.channelOption = ChannelOptions.TestAMagnitude;
                    SettingChanged();
                }

                NotifyPropertyChanged();
            }
        }

        public bool IsTestAMagnitudeAvailable
        {
            get => false;
            set { }
        }

        public bool AdjustInProgress
        {
            get => mAdjustInProgress;
            set
            {
                // Only a real change of the flag is acted on, so setting the same value twice
                // neither flushes nor clears a pending change.
                if (mAdjustInProgress != value)
                {
                    mAdjustInProgress = value;

                    // With no subscriber the pending flag is left set, so the change is still
                    // reported at the end of a later adjustment once a handler is attached.
                    if (!mAdjustInProgress && mSettingChanged)
                    {
                        if (SettingsChanged != null)
                        {
                            mSettingChanged = false;
                            SettingsChanged();
                        }
                    }
                }
            }
        }
        #endregion

        #region Private function members
        /// <summary>
        /// Outside an adjustment the event is raised immediately and the pending flag is left as it
        /// is; during one, only the flag is set, so several edits during a drag produce a single
        /// event.
        /// </summary>
        private void SettingChanged()
        {
            if (!mAdjustInProgress)
            {
                SettingsChanged?.Invoke();
                return;
            }

            mSettingChanged = true;
        }
        #endregion
    }
}
