/*
 * View model for one tracking issue of a tracked cell in a frame: it exposes the model's message
 * and details and holds the ignored, open and icon-visibility flags the view binds to. Setting
 * Ignored forwards the change to the tracked point and closes the issue; the commands set the
 * flags from a string command parameter.
 */
using RENRIVAN.Common;
using System;
using System.Windows.Input;
using System.Xml.Serialization;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;
using System.Windows;
using RENRIVAN.ImageProcessing;
using RENRIVAN.Reconstruction;
using RENRIVAN.ImageDatabase;
using System.Threading.Tasks.Dataflow;
using RENRIVAN.ImageApplications;
using RENRIVAN.ImageApplications.Segmentation;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class VMTrackingIssue : VMBase
    {
        public TrackingIssue Model { get; private set; }
        public VMTrackedCellInFrame TrackedPoint { get; private set; }

        public string Message { get { return Model.Message; } }
        public string Details { get { return Model.Details; } }

        private bool mIgnored;
        public bool Ignored
        {
            get
            {
                return mIgnored;
            }
            set
            {
                // Only a real change reaches TrackedPoint.IgnoreIssue and raises notifications;
                // ShowIcon is notified too because its value depends on mIgnored.
                if (mIgnored != value)
                {
                    mIgnored = value;
                    TrackedPoint.IgnoreIssue(value);
                    if (mIgnored)
                    {
                        IsOpen = false;
                    }
                    NotifyPropertyChanged("Ignored");
                    NotifyPropertyChanged("ShowIcon");
                }
            }
        }

        private bool mShowIcon = true;
        public bool ShowIcon
        {
            get
            {
                // An ignored issue hides its icon whatever mShowIcon holds.
                return mShowIcon && !mIgnored;
            }
            set
            {
                mShowIcon = value;
                NotifyPropertyChanged("ShowIcon");
            }
        }

        private bool mIsOpen;
        public bool IsOpen
        {
            get
            {
                return mIsOpen;
            }
            set
            {
                mIsOpen = value;
                NotifyPropertyChanged("IsOpen");
            }
        }

        public ICommand IgnoreCommand
        {
            get
            {
                // The parameter must be a string Boolean.Parse accepts, such as "True" or "false";
                // anything else, null included, throws. Each get returns a new command.
                return new RelayCommand((o) => Ignored = Boolean.Parse(o as string));
            }
        }

        public ICommand OpenCloseCommand
        {
            get
            {
                return new RelayCommand((o) => IsOpen = Boolean.Parse(o as string));
            }
        }

        public VMTrackingIssue(TrackingIssue model, VMTrackedCellInFrame point)
        {
            Model = model;
            TrackedPoint = point;
            // Initialised through the field, so construction neither calls IgnoreIssue nor raises
            // notifications.
            mIgnored = model.HasBeenIgnored;
        }
    }
}
