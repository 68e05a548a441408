using RENRIVAN.Common;
using RENRIVAN.ImageApplications.Segmentation;
using RENRIVAN.ImageDatabase;
using RENRIVAN.ImageProcessing;
using RENRIVAN.Reconstruction;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RENRIVAN.HstudioNG.Models.Legacy
{
    /// <summary>
    /// Model representing a frame, a child of <see cref="ModelGroup"/>
    /// </summary>
    public class ModelFrame : ModelWorkspaceObject
    {
        /// <summary>
        /// Most properties read straight from the database frame. The Save methods write through to
        /// the database, then raise FrameChanged and FrameChangedStatic. Most writes are skipped
        /// silently when the database is offline.
        /// </summary>
        private ImageDBFrame mDBFrame;  // The actual data is loaded from the database
        private List<FrameChannel> mChannels;
        private SegmentationUserSettings mSegmentationSettings;
        private ModelGroup mGroup;

        /// <summary>
        /// The static event carries only the frame GUID, so listeners hear about changes made
        /// through any ModelFrame instance of that frame.
        /// </summary>
        public static event Action<Guid /*frameGuid*/, FrameChange, object /*optional data*/> FrameChangedStatic;
        public event Action<ModelFrame /*this*/, FrameChange, object /*optional data*/> FrameChanged;

        /// <summary>
        /// The group this frame belongs to
        /// </summary>
        public ModelGroup Group
        {
            get
            {
                if (mGroup == null)
                {
                    // The group is looked up once by GroupID and cached for the life of this
                    // object.
                    mGroup = DatabaseLister.GetGroup(mDBFrame.GroupID);
                }
                return mGroup;
            }
        }

        /// <summary>
        /// Frame ID in the database. Unique ID that identifies this frame in whole system.
        /// The actual info comes from a <see cref="ImageDBFrame"/>, which is loaded from the database via a <see cref="ModelGroup"/> and <see cref="ModelDatabaseLister"/>
        /// </summary>
        public int ID
        {
            get { return mDBFrame.ID; }
        }
        /// <summary>
        /// Alternative unique ID
        /// </summary>
        public Guid GUID
        {
            get { return mDBFrame.GUID; }
        }
        public int Number { get { return mDBFrame.Number; } }   // Frame number within the group
        /// <summary>
        /// This value is held only in memory; it is never read from or written to the database
        /// here.
        /// </summary>
        public int LabelPerFrame { get; set; }
        public string LabelPerFrameString { get { return LabelPerFrame.ToString(); } }
        public DateTime CreateDateTime { get { return mDBFrame.CreateDateTime; } }
        public DateTime ChangeTime { get { return mDBFrame.ChangeTime; } }
        public Guid Take { get { return mDBFrame.Take; } }
        public int TimePoint { get { return mDBFrame.TimePoint; } }
        public string VesselName { get { return mDBFrame.VesselName; } }
        public int WellID { get { return mDBFrame.WellID; } }
        public int WellPositionIndex { get { return mDBFrame.WellPositionIndex; } }
        public double PositionX { get { return mDBFrame.XPos; } }
        public double PositionY { get { return mDBFrame.YPos; } }
        public double PositionFocus { get { return mDBFrame.ZPos; } }
        public string Product { get { return mDBFrame.Product; } }
        public int ProductSerial { get { return mDBFrame.ProductSerial; } }
        public int ProductStageSerial { get { return mDBFrame.ProductStageSerial; } }
        public string ProductSoftware { get { return mDBFrame.ProductSoftware; } }

        /// <summary>
        /// Comment, provided by the user
        /// </summary>
        public string Comment
        {
            get { return mDBFrame.Comment; }
        }
        /// <summary>
        /// 'Marked?' boolean
        /// </summary>
        public bool Mark
        {
            get { return mDBFrame.Mark; }
        }

        /// <summary>
        /// List of channels within this frame, lazy-loaded if not existent
        /// </summary>
        public List<FrameChannel> Channels
        {
            get
            {
                if (mChannels == null)
                {
                    // The empty list must be assigned before CreateChannels runs, because that
                    // method adds through the Channels property. Assigning it afterwards would
                    // re-enter this getter without end. If the database is offline on first
                    // access, the empty list stays cached and this instance never loads its
                    // channels.
                    mChannels = new List<FrameChannel>();
                    CreateChannels();
                }
                return mChannels;
            }
        }
        /// <summary>
        /// Returns the first channel of this frame. Useful if you know there is only one channel.
        /// </summary>
        public FrameChannel FirstChannel { get { return Channels.First(); } }
        /// <summary>
        /// Returns true if the frame has channels
        /// </summary>
        public bool HasChannels { get { return Channels.Count > 0; } }
        /// <summary>
        /// Returns the holographics channel, or null if the frame has no holographic channel.
        /// </summary>
        public HolographicChannel Holographic { get { return Channels.FirstOrDefault(c => c is HolographicChannel) as HolographicChannel; } }
        /// <summary>
        /// Returns the fluorescence channel, or null if the frame has no fluorescense channel.
        /// </summary>
        public FlsChannel Fluorescence { get { return Channels.FirstOrDefault(c => c is FlsChannel) as FlsChannel; } }
        /// <summary>
        /// Returns the phase contrast channel, or null if the frame has no phase contrast channel.
        /// </summary>
        public PhaseContrastChannel PhaseContrast { get { return Channels.FirstOrDefault(c => c is PhaseContrastChannel) as PhaseContrastChannel; } }
        /// <summary>
        /// Returns true if the frame has a holographic channel
        /// </summary>
        public bool HasHolographic { get { return HasChannel(new ChannelWithOption(RENRIVAN.Common.Channels.Holographic, ChannelOptions.Single)); } }
        /// <summary>
        /// Returns true if the frame has a phase contrast channel
        /// </summary>
        public bool HasPhaseContrast { get { return HasChannel(new ChannelWithOption(RENRIVAN.Common.Channels.PhaseContrast, ChannelOptions.Normal)); } }
        /// <summary>
        /// Returns true if the frame has a fluorescence channel
        /// </summary>
        public bool HasFluorescence { get { return HasChannel(new ChannelWithOption(RENRIVAN.Common.Channels.Fluorescence, ChannelOptions.Normal)); } }

        /// <summary>
        /// Returns true if the frame has segmentation data
        /// </summary>
        public bool HasSegmentation { get { return mDBFrame.HasSegmentation; } }
        /// <summary>
        /// Returns true if the frame has segmentation settings
        /// </summary>
        public bool HasSegmentationSettings { get { return mDBFrame.HasSegmentationSettings; } }
        /// <summary>
        /// Returns the segmentation user settings, or null if the frame has no settings.
        /// </summary>
        public SegmentationUserSettings SegmentationSettings
        {
            get
            {
                if (mSegmentationSettings == null)
                {
                    // LoadSegmentationSettings returns null only while offline, so the next access
                    // retries. With no stored record it returns the defaults, and those are
                    // cached.
                    mSegmentationSettings = LoadSegmentationSettings();
                }
                return mSegmentationSettings;
            }
        }

        public int SegmentationResultNbrOfCells { get { return mDBFrame.SegmentationResultNbrOfCells; } }            // Returns the number of cells from the last segmentation
        public int SegmentationResultNbrOfEdgeCells { get { return mDBFrame.SegmentationResultNbrOfEdgeCells; } }      // Returns the number of edge cells from the last segmentation
        public double SegmentationResultConfluency { get { return mDBFrame.SegmentationResultConfluency; } }           // returns the relative image area covered by the cells from the last segmentation. 0 <= Confluency <= 1
        public int QualityValue { get { return mDBFrame.QualityValue; } }
        public int ObjectSizeValue { get { return mDBFrame.ObjectSizeValue; } }

        /// <summary>
        /// Constructs a new frame, using the specified database info
        /// </summary>
        public ModelFrame(ImageDBFrame frame)
        {
            mDBFrame = frame;
        }

        /// <summary>
        /// Saves the newly reconstructed holographic image and resulting phase matrix to the database. 
        /// Creates a new channel for this frame and connects it to the new holographic image and phase matrix.
        /// </summary>
        public void SaveNewHolographicChannel(ImageData cameraImage, HolographicFrameResult reconstructResult,
                                              int backgroundHologramID, double refIndexMedium, double refIndexObject)
        {
            // Save new holographic object in the database
            PIHologram hologram = SaveNewDBHologram(reconstructResult.SourceSettings,
                                                    reconstructResult.SourceRequest.UseBackgroundCompensation ?
                                                    backgroundHologramID : 0, refIndexMedium, refIndexObject);

            // Save the captured image as new image object in the database
            ImageDBNewImageObject hologramImage = ImageDBNewImageObject.CreateBitmap(cameraImage.ToBitmap());
            // The hologram record is saved first, because its HologramID keys both this image
            // object and the new channel.
            Database.SaveImageObject(ImageDB.ImageObjectClass.Holgram, hologram.HologramID, hologramImage);

            // Create new channel for the frame connecting all DB-objects
            HolographicSingleChannel holoChannel = AddHolographicSingleChannel(hologram.HologramID);

            // Save phase matrix to DB
            PIPhaseMatrix newMatrix = SaveDBPhaseMatrix(holoChannel.HologramID, reconstructResult);

            // AddHolographicSingleChannel has to run before this call, because the phase matrix
            // encoding reads the z scale from the Holographic channel that was just attached.
            ImageDBNewImageObject phaseMatrixImage = CreateCompactPhaseMatrixImageObject(
                                                            reconstructResult.ImageData, 
                                                            reconstructResult.ImageMinValue,
                                                            reconstructResult.ImageMaxValue,
                                                            reconstructResult.Histogram.Select(i => (uint)i).ToArray());

            Database.SaveImageObject(ImageDB.ImageObjectClass.Matrix, newMatrix.PhaseMatrixID, phaseMatrixImage);

            // Reconstruction is raised only after the hologram, channel and phase matrix are all
            // stored, so listeners can reload all of them.
            NotifyChange(FrameChange.Reconstruction);
        }

        /// <summary>
        /// Saves the newly fluorescence image to the database.
        /// </summary>
        public void SaveNewFluorescenceChannel(ImageData flsCameraImage, bool channelA, double exposureTime)
        {
            // Store DB fot this fluorescene image
            PIFlsImage flsImageObject = Database.CreateNewDBFlsImage();
            // Channel A is stored as 1 and channel B as 2. The same flag selects the A or B
            // attachment below.
            flsImageObject.Channel = channelA ? 1 : 2;
            flsImageObject.ExcitationWavelength = 525;
            flsImageObject.ExposureTime = exposureTime;
            Database.SaveDBFlsImage(flsImageObject);

            // Save the captured image as new image object in the database
            ImageDBNewImageObject flsImage = ImageDBNewImageObject.CreateBitmap(flsCameraImage.ToBitmap());
            // The FLS record is saved first so that its FlsImageID exists to key this image object
            // and the channel.
            Database.SaveImageObject(ImageDB.ImageObjectClass.FlsImage, flsImageObject.FlsImageID, flsImage);

            // Create new channel for the frame connecting all DB-objects
            if (channelA)
            {
                Channels.Add(new FlsChannel(this, mDBFrame.AttachFlsImageAChannel(flsImageObject.FlsImageID)));
            }
            else
            {
                Channels.Add(new FlsChannel(this, mDBFrame.AttachFlsImageBChannel(flsImageObject.FlsImageID)));
            }
            NotifyChange(FrameChange.BasicData);
        }

        /// <summary>
        /// Saves a new reconstructed holographic phase matrix to the database. 
        /// Assumes that a holographic image exists in the frame.
        /// </summary>
        public void SaveUpdatedReconstruction(HolographicFrameResult reconstructResult)
        {
            // Only single holographic channels are updated. For a panorama, or a frame with no
            // holographic channel, nothing is saved or raised.
            HolographicSingleChannel holoChannel = Holographic as HolographicSingleChannel;
            if (holoChannel != null)
            {
                UpdateDBHologram(holoChannel.HologramID, reconstructResult.SourceSettings);

                // Save phase matrix to DB
                UpdateDBPhaseMatrix(holoChannel.HologramID, reconstructResult);
                ImageDBNewImageObject phaseMatrixImage = CreateCompactPhaseMatrixImageObject(
                                                    reconstructResult.ImageData,
                                                    reconstructResult.ImageMinValue,
                                                    reconstructResult.ImageMaxValue,
                                                    reconstructResult.Histogram.Select(i => (uint)i).ToArray());
                // Replacing the object keeps the PhaseMatrixID that the channel already points to.
                Database.ReplaceImageObject(ImageDB.ImageObjectClass.Matrix, holoChannel.PhaseMatrixID, phaseMatrixImage);
                // Without this, the cached thumbnail would still show the old reconstruction.
                holoChannel.ClearThumb();
                NotifyChange(FrameChange.Reconstruction);
            }
        }

        /// <summary>
        /// Estimates the storage size in KB of a holographic channel. Used for progress indication. Estimate is typically 20% higher than the measured size
        /// </summary>
        public static uint EstimateStorageSizeKbHolographicChannel()
        {
            // These are fixed values, independent of image size or content.
            return 1350;
        }

        /// <summary>
        /// Estimates the storage size in KB of a fluorescence channel. Used for progress indication. Estimate is typically 20% higher than the measured size
        /// </summary>
        public static uint EstimateStorageSizeKbFlsChannel()
        {
            return 1024;
        }

        /// <summary>
        /// This function load the phase matrix of the holographic channel (if it exists) and 
        /// converts it to a a compact image object for storage. This may result in a loss of precision.
        /// 
        /// This function is intended for backwards compatibility. 
        /// </summary>
        public void SaveToNewStorageFormat()
        {
            if (Holographic is HolographicSingleChannel)
            {
                HolographicSingleChannel holoChannel = Holographic as HolographicSingleChannel;
                ImageDBStoredImageObject phaseMatrix = Database.LoadImageObject(ImageDB.ImageObjectClass.Matrix, holoChannel.PhaseMatrixID);
                // A missing or invalid stored matrix is left unchanged, but the Reconstruction
                // notification below is still raised.
                if (phaseMatrix != null && phaseMatrix.Image?.ValidUnmanaged == true)
                {
                    ImageDBNewImageObject newPhaseMatrix = CreateCompactPhaseMatrixImageObject(
                        phaseMatrix.Image, phaseMatrix.MinValue, phaseMatrix.MaxValue, phaseMatrix.Histogram);
                    
                    Database.ReplaceImageObject(ImageDB.ImageObjectClass.Matrix, holoChannel.PhaseMatrixID, newPhaseMatrix);
                }
                NotifyChange(FrameChange.Reconstruction);
            }
        }

        /// <summary>
        /// Returns true if the frame has a specified channel.
        /// </summary>
        public bool HasChannel(ChannelWithOption channelType)
        {
            return GetChannel(channelType) != null;
        }

        /// <summary>
        /// Returns the channel that is of the specified channel type, or null if the channel object doesn't exist.
        /// </summary>
        public FrameChannel GetChannel(ChannelWithOption channelType)
        {
            // Both type and option must match. HasHolographic asks for the Single option, so a
            // panorama channel alone does not count.
            return Channels.FirstOrDefault(c => c.ChannelType == channelType.Channel && c.ChannelOption == channelType.Option);
        }

        /// <summary>
        /// Adds a new holographic channel to the frame and returns it. 
        /// Only one holographic channel per frame is supported.
        /// </summary>
        public HolographicSingleChannel AddHolographicSingleChannel(int hologramID)
        {
            // Offline, nothing is attached and null is returned, so callers must check the result.
            if (!Database.IsOnline)
            {
                return null;
            }
            ImageDBFrameChannel channel = mDBFrame.AttachHolographicSingleChannel(hologramID);
            var newChannel = new HolographicSingleChannel(this, channel);
            // The in-memory list keeps at most one single holographic channel. Panorama channels
            // are left in place.
            Channels.RemoveAll(c => c is HolographicSingleChannel);
            Channels.Add(newChannel);
            NotifyChange(FrameChange.BasicData);
            return newChannel;
        }

        /// <summary>
        /// Adds a new phase contrast channel to the frame and returns it. 
        /// Only one phase contrast channel per frame is supported.
        /// </summary>
        public PhaseContrastChannel AddPhaseContrastChannel(int phaseContrastID)
        {
            if (!Database.IsOnline)
            {
                return null;
            }
            ImageDBFrameChannel channel = mDBFrame.AttachPhaseContrastChannel(phaseContrastID);
            var newChannel = new PhaseContrastChannel(this, channel);
            // As with the holographic channel, any earlier phase contrast channel is dropped from
            // the list.
            Channels.RemoveAll(c => c is PhaseContrastChannel);
            Channels.Add(newChannel);
            NotifyChange(FrameChange.BasicData);
            return newChannel;
        }

        /// <summary>
        /// Adds a new panorama channel to the frame and returns it.
        /// </summary>
        public HolographicPanoramaChannel AddHolographicPanoramaChannel(int panoramaID)
        {
            if (!Database.IsOnline)
            {
                return null;
            }
            ImageDBFrameChannel channel = mDBFrame.AttachPanoramaChannel(panoramaID);
            var newChannel = new HolographicPanoramaChannel(this, channel);
            // No existing channel is removed, so several panorama channels can accumulate.
            Channels.Add(newChannel);
            NotifyChange(FrameChange.BasicData);
            return newChannel;
        }

        /// <summary>
        /// Save updated comment to the database.
        /// </summary>
        public void SaveComment(string comment)
        {
            if (!Database.IsOnline)
            {
                return;
            }
            mDBFrame.SaveComment(comment);
            NotifyChange(FrameChange.BasicData);
        }

        /// <summary>
        /// Save updated 'mark' attribute to the database.
        /// </summary>
        public void SaveMark(bool mark)
        {
            if (!Database.IsOnline)
            {
                return;
            }
            mDBFrame.SaveMark(mark);
            NotifyChange(FrameChange.BasicData);
        }

        /// <summary>
        /// Save updated quality value to the database.
        /// </summary>
        public void SaveQualityValue(int value)
        {
            if (!Database.IsOnline)
            {
                return;
            }
            mDBFrame.SaveQualityValue(value);
            NotifyChange(FrameChange.BasicData);
        }

        /// <summary>
        /// Save updated object size value to the database.
        /// </summary>
        public void SaveObjectSizeValue(int value)
        {
            if (!Database.IsOnline)
            {
                return;
            }
            mDBFrame.SaveObjectSizeValue(value);
            NotifyChange(FrameChange.BasicData);
        }

        /// <summary>
        /// Save updated segmentation settings to the database. Updates the SegmentionSettings property.
        /// </summary>
        public void SaveSegmentationSettings(SegmentationUserSettings settings)
        {
            if (!Database.IsOnline)
            {
                return;
            }
            SaveSegmentationSettingsInternal(settings);
            // The cached copy keeps later changes to the caller's object out of the cached
            // settings. Unlike SaveSegmentation, no change notification is raised here.
            mSegmentationSettings = new SegmentationUserSettings(settings); // copy
            mSegmentationSettings.ClearOldRevisionHandlerSettings(); // When this saved solution is reloaded, the bad settings won't survive.
        }

        /// <summary>
        /// Save segmentation settings and results to the database. Updates the SegmentionSettings property
        /// </summary>
        public void SaveSegmentation(SegmentationUserSettings settings, int nbrOfCells, int nbrOfEdgeCells, double confluency)
        {
            if (!Database.IsOnline)
            {
                return;
            }
            SaveSegmentationSettingsInternal(settings);
            mSegmentationSettings = new SegmentationUserSettings(settings);
            mSegmentationSettings.ClearOldRevisionHandlerSettings(); // When this saved solution is reloaded, the bad settings won't survive.

            // Results are stored after the settings, and the Segmentation notification comes last,
            // so listeners see both.
            mDBFrame.SaveSegmentationResult(nbrOfCells, nbrOfEdgeCells, confluency);

            NotifyChange(FrameChange.Segmentation);
        }

        /// <summary>
        /// Returns the time in seconds since previous frame
        /// </summary>
        public double TimeInSecondsSince(ModelFrame previous)
        {
            // The result is negative when previous was created after this frame.
            return (CreateDateTime - previous.CreateDateTime).TotalSeconds;
        }

        /// <summary>
        /// Deletes the frame from the database (!)
        /// </summary>
        public void Delete()
        {
            // The in-memory fields of this object are not cleared.
            DatabaseLister.DeleteFrame(this);
        }

        /// <summary>
        /// Returns the storage size of all attached channels in kB
        /// </summary>
        public uint GetStorageSizeKb()
        {
            return Database.GetFrameStorageSizeKb(mDBFrame);
        }

        /// <summary>
        /// Creates channel objects for this frame
        /// </summary>
        private void CreateChannels()
        {
            if (!Database.IsOnline)
            {
                return;
            }
            foreach (ImageDBFrameChannel dbChannel in mDBFrame.Channels)
            {
                if (dbChannel.ChannelType == RENRIVAN.Common.Channels.Holographic)
                {
                    if (dbChannel.IsPanorama)
                    {
                        Channels.Add(new HolographicPanoramaChannel(this, dbChannel));
                    }
                    else
                    {
                        Channels.Add(new HolographicSingleChannel(this, dbChannel));
                    }
                }
                if (dbChannel.ChannelType == RENRIVAN.Common.Channels.PhaseContrast)
                {
                    Channels.Add(new PhaseContrastChannel(this, dbChannel));
                }
                // Fluorescence and Fluorescence2 both become FlsChannel, and the Fluorescence
                // property returns only the first of them. Channel types not listed here are
                // skipped.
                if (dbChannel.ChannelType == RENRIVAN.Common.Channels.Fluorescence ||
                    dbChannel.ChannelType == RENRIVAN.Common.Channels.Fluorescence2)
                {
                    Channels.Add(new FlsChannel(this, dbChannel));
                }
            }
        }

        private SegmentationUserSettings LoadSegmentationSettings()
        {
            if (!Database.IsOnline)
            {
                return null;
            }
            SegmentationUserSettings result = SegmentationUserSettings.Defaults();
            PISegmentation settings = mDBFrame.GetSegmentationSettings(false);
            if (settings != null)
            {
                // A missing revision counts as 0 and is read with the revision 1 layout. Revisions
                // above 2 match neither branch and leave the defaults. Missing numeric fields
                // become 0, and missing ManualSteps stay null.
                int revision = settings.Revision ?? 0;
                if (revision <= 1)
                {
                    StoredSegmentationSettingsR1 storedSettings = new StoredSegmentationSettingsR1
                    {
                        ThresholdMethod = settings.ThresholdMethod ?? 0,
                        ThresholdLevel = settings.ThresholdLevel ?? 0,
                        ThresholdMethodAdaptiveGaussian = settings.ThresholdMethodAdaptiveGaussian ?? 0,
                        MinObjectSize = settings.MinObjectSize ?? 0,
                        ManualSteps = settings.ManualSteps?.ToArray(),
                        CloseMarkers = settings.CloseMarkers ?? 0,
                        PreSmooth = settings.PreSmooth ?? 0
                    };
                    result.LoadFromStoredSettings(storedSettings);
                }
                else if (revision == 2)
                {
                    StoredSegmentationSettingsR2 storedSettings = new StoredSegmentationSettingsR2
                    {
                        ThresholdMethod = settings.ThresholdMethod ?? 0,
                        ThresholdLevel = settings.ThresholdLevel ?? 0,
                        MinObjectSize = settings.MinObjectSize ?? 0,
                        PreSmooth = settings.PreSmooth ?? 0,
                        ManualSteps = settings.ManualSteps?.ToArray()
                    };
                    result.LoadFromStoredSettings(storedSettings);
                }
            }
            return result;
        }

        private void SaveSegmentationSettingsInternal(SegmentationUserSettings settings)
        {
            if (!Database.IsOnline)
            {
                return;
            }
            PISegmentation settingsDB = mDBFrame.GetSegmentationSettings(true); // create new

            if (settingsDB != null)
            {
                StoredSegmentationSettingsR2 stored = settings.SaveToStoredSettings();
                // Settings are always written as revision 2, so LoadSegmentationSettings reads
                // them back through the R2 branch. The R1-only fields (adaptive Gaussian
                // threshold, close markers) are not stored.
                settingsDB.Revision = 2; // Save as revision 2
                settingsDB.ThresholdMethod = stored.ThresholdMethod;
                settingsDB.ThresholdLevel = stored.ThresholdLevel;
                settingsDB.MinObjectSize = stored.MinObjectSize;
                settingsDB.PreSmooth = stored.PreSmooth;
                settingsDB.ManualSteps = stored.ManualSteps;

                mDBFrame.SaveSegmentationSettings(settingsDB);
            }
        }

        /// <summary>
        /// backgroundHologramID is 0 when background compensation was not requested. Exposure,
        /// gain, AF centre and quadrant rotation are always stored as 0.
        /// </summary>
        private PIHologram SaveNewDBHologram(HolographicReconstructSettings settings, int backgroundHologramID, double refIndexMedium, double refIndexObject)
        {
            PIHologram hologram = Database.CreateNewDBHologram();
            hologram.MicroscopeType = (short)settings.ProductCode;
            hologram.CreateDateTime = DateTime.Now;
            hologram.ExposureTime = 0;
            hologram.Gain = 0;
            hologram.LaserType = "TODO: Laser type?";
            hologram.CameraPixelSize = settings.CameraPixelSize;
            // This converts micrometres to nanometres, for example 0.5 becomes 500. The cast
            // truncates, and the product must stay below 32768 to fit a short.
            hologram.LaserWaveLength = (short)(settings.LaserWavelengthUm * 1000);
            hologram.WaveLengthMatching = settings.WavelengthScaleFactor;
            hologram.RefIndexMedium = refIndexMedium;
            hologram.RefIndexObject = refIndexObject;
            hologram.Quadrant = settings.Calibration.Quadrant;
            hologram.Lens = (short)settings.LensMagnification;
            hologram.LensNA = 1.04f;
            hologram.RelativeImagePlacementCenterX = settings.Calibration.ImageCutCenterX;
            hologram.RelativeImagePlacementCenterY = settings.Calibration.ImageCutCenterY;
            hologram.RelativeAFCenterX = 0;
            hologram.RelativeAFCenterY = 0;
            hologram.ImageMinSizeFocalDistance = settings.Calibration.HologramImageMinSizeFocalDistance;
            hologram.ImageMaxSizeFocalDistance = settings.Calibration.HologramImageMaxSizeFocalDistance;
            hologram.UmPerPixel = settings.HologramUmPerPixel;
            hologram.NoObjectHologramID = backgroundHologramID;
            hologram.QuadrantRotation = 0;
            Database.SaveDBHologram(hologram);
            return hologram;
        }

        private void UpdateDBHologram(int hologramID, HolographicReconstructSettings settings)
        {
            PIHologram hologram = Database.GetDBHologram(hologramID);
            if (hologram != null)
            {
                hologram.MicroscopeType = (short)settings.ProductCode;
                hologram.CameraPixelSize = settings.CameraPixelSize;
                // Same conversion as in SaveNewDBHologram, for example 0.5 becomes 500.
                hologram.LaserWaveLength = (short)(settings.LaserWavelengthUm * 1000);
                hologram.WaveLengthMatching = settings.WavelengthScaleFactor;
                hologram.Quadrant = settings.Calibration.Quadrant;
                hologram.Lens = (short)settings.LensMagnification;
                hologram.RelativeImagePlacementCenterX = settings.Calibration.ImageCutCenterX;
                hologram.RelativeImagePlacementCenterY = settings.Calibration.ImageCutCenterY;
                hologram.ImageMinSizeFocalDistance = settings.Calibration.HologramImageMinSizeFocalDistance;
                hologram.ImageMaxSizeFocalDistance = settings.Calibration.HologramImageMaxSizeFocalDistance;
                hologram.UmPerPixel = settings.HologramUmPerPixel;

                Database.SaveDBHologram(hologram);
            }
        }

        private PIPhaseMatrix SaveDBPhaseMatrix(int hologramID, HolographicFrameResult result)
        {
            PIReconstruct reconstruct;
            PIPhaseMatrix phaseMatrix;
            // If either record is missing, an exception is thrown before anything is saved.
            Database.GetReconstructDBObjects(hologramID, out reconstruct, out phaseMatrix, true);
            if (reconstruct == null || phaseMatrix == null)
            {
                throw new Exception("Failed to retrieve storage objects");
            }
            reconstruct.AutoFocus = (short)(result.SourceRequest.UseAutoFocus ? 1 : 0);
            reconstruct.FocalDistance = result.SourceRequest.FocalDistanceUm;
            // Magnification is always written as 1 for both records.
            reconstruct.Magnification = 1;
            phaseMatrix.FocalDistance = result.AFFocalDistanceUm;
            phaseMatrix.MicronsPerPixel = result.XYscaleUmPerPixel;
            phaseMatrix.Magnification = 1;
            phaseMatrix.Width = result.ImageData.Width;
            phaseMatrix.Height = result.ImageData.Height;
            Database.SaveReconstructDBObjects(reconstruct, phaseMatrix);
            return phaseMatrix;
        }

        private void UpdateDBPhaseMatrix(int hologramID, HolographicFrameResult result)
        {
            SaveDBPhaseMatrix(hologramID, result);
        }

        private ImageDBNewImageObject CreateCompactPhaseMatrixImageObject(ImageData image, float min, float max, uint[] histogram)
        {
            var holographicChannel = Holographic as HolographicSingleChannel;
            ImageDBNewImageObject imageObject = ImageDBNewImageObject.CreateFloatMatrix(image, min, max, histogram);
            imageObject.FloatStorageMethod = ImageDBFloatMatrixStorageMethod.Compact;
            // Compact storage gets a lower bound of -2 divided by the z scale value. For example,
            // a z scale of 0.5 gives a minimum of -4.
            imageObject.DynamicRangeMin = (float)(-2 / holographicChannel.ZscaleUmPerPixelValue);
            imageObject.DynamicRangeMax = float.MaxValue;
            // The required step is 36/255 ≈ 0.141 divided by the z scale, so a z scale of 0.5
            // needs a step of about 0.282 or finer. When the Compact step of this matrix is
            // coarser, Extended with the full float range is tried next, and Standard if the step
            // is still coarser.
            float resolution = (float)(2 * 18 / 255.0 / holographicChannel.ZscaleUmPerPixelValue);
            if (imageObject.FloatMatrixStorageResolution > resolution)
            {
                imageObject.FloatStorageMethod = ImageDBFloatMatrixStorageMethod.Extended;
                imageObject.DynamicRangeMin = float.MinValue;
                imageObject.DynamicRangeMax = float.MaxValue;
                if (imageObject.FloatMatrixStorageResolution > resolution)
                {
                    imageObject.FloatStorageMethod = ImageDBFloatMatrixStorageMethod.Standard;
                    imageObject.DynamicRangeMin = float.MinValue;
                    imageObject.DynamicRangeMax = float.MaxValue;
                }
            }
            return imageObject;
        }

        public IPImage GetFluorescenceImage()
        {
            FlsChannel fluorescence = Fluorescence;
            if (fluorescence == null) return null;
            ChannelImage image = fluorescence.GetChannelImage();
            if (image == null || image.Width <= 0 || image.Height <= 0) return null;
            ImageData pixels = image.GetData();
            // Only valid 8-bit grey images are accepted. A rejected buffer is disposed here before
            // null is returned.
            if (pixels == null || !pixels.ValidUnmanaged || pixels.Format != PixelFormats.Gray8)
            {
                pixels?.Dispose();
                return null;
            }
            return new IPImage(pixels.Width, pixels.Height, IPImage.DataFormat.BPP8, pixels.Data, pixels.DataRowStridePixels)
            {
                Min = image.MinValue,
                Max = image.MaxValue
            };
        }

        public WriteableBitmap GetFlsImage(bool transparentBackground, bool showSaturatedPixels)
        {
            if (HasFluorescence)
            {
                return DrawingUtils.GetOverlayBitmap(GetFluorescenceData(), Color.FromArgb(255, 220, 0, 0), transparentBackground, showSaturatedPixels);
            }
            return null;
        }

        public static void NotifyChange(Guid guid, FrameChange change, object arg = null)
        {
            if (FrameChangedStatic != null)
            {
                Action notify = new Action(() =>
                {
                    FrameChangedStatic?.Invoke(guid, change, arg);
                });
                if (Application.Current != null && Application.Current.Dispatcher != null)
                {
                    if (!Application.Current.Dispatcher.CheckAccess())
                    {
                        // Off the UI thread the static notification is queued at the dispatcher's
                        // default priority, unlike the instance version below, which uses
                        // Background. Without a WPF Application (for example in a test host) it is
                        // never raised.
                        Application.Current.Dispatcher.BeginInvoke(notify);
                    }
                    else
                    {
                        notify();
                    }
                }
            }
        }

        public void NotifyChange(FrameChange change, object arg = null)
        {
            if (FrameChanged != null || FrameChangedStatic != null)
            {
                Action notify = new Action(() =>
                {
                    // Subscribers are re-read inside the queued action, so a handler removed
                    // before the dispatcher runs the action is not called.
                    FrameChangedStatic?.Invoke(GUID, change, arg);
                    FrameChanged?.Invoke(this, change, arg);
                });
                if (Application.Current != null && Application.Current.Dispatcher != null)
                {
                    if (!Application.Current.Dispatcher.CheckAccess())
                    {
                        // From a worker thread the notification is queued at Background priority,
                        // so handlers run on the UI thread after this method has returned. Without
                        // a WPF Application nothing is raised at all.
                        Application.Current.Dispatcher.BeginInvoke(notify, System.Windows.Threading.DispatcherPriority.Background);
                    }
                    else
                    {
                        notify();
                    }
                }
            }
        }

        private ImageData GetFluorescenceData()
        {
            FlsChannel fluorescence = Fluorescence;
            if (fluorescence == null) return null;
            ChannelImage image = fluorescence.GetChannelImage();
            if (image == null || image.Width <= 0 || image.Height <= 0) return null;
            ImageData pixels = image.GetData();
            // These are the same checks as in GetFluorescenceImage. The returned buffer is not
            // disposed here.
            if (pixels == null || !pixels.ValidUnmanaged || pixels.Format != PixelFormats.Gray8)
            {
                pixels?.Dispose();
                return null;
            }
            return pixels;
        }

        public enum FrameChange
        {
            BasicData,      // Some basic data of the frame changed (datetime, comment, etc.)
            Reconstruction, // The reconstruction of the holographic channel was redone
            Coloring,       // The coloring / smoothing was redone
            Segmentation    // The segmentation of cells in the phase matrix was redone
        }
    }

    public static class ModelFrames
    {
        public static bool ContainsFrame(this IEnumerable<ModelFrame> frames, ModelFrame frame)
        {
            // Frames are matched by GUID, not by reference, so separate ModelFrame instances of
            // the same stored frame count as equal. A null frame throws.
            return frames.FirstOrDefault(f => f.GUID == frame.GUID) != null;
        }

        public static bool ContainsFrame(this IEnumerable<ModelFrame> frames, Guid guid)
        {
            return frames.FirstOrDefault(f => f.GUID == guid) != null;
        }

        public class CreateDateTimeComparer : IComparer<ModelFrame>
        {
            public int Compare(ModelFrame x, ModelFrame y)
            {
                // This orders by creation time, ascending. Null arguments throw.
                return x.CreateDateTime.CompareTo(y.CreateDateTime);
            }
        }
    }
}
