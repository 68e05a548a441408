/*
 * Wraps one frame row (PIFrame) of the image database: read-only properties expose its columns,
 * with defaults for null values, and the save methods change a column and write the row back only
 * when the value differs. The channel list is built on first access to Channels or
 * SegmentationChannel. It comes from the frame's own image IDs and from the panoramas linked to
 * the frame ID, and it is then kept as an in-memory cache. The segmentation channel is the first
 * cached channel whose HologramID is not -1, and segmentation results and settings are read and
 * written through it. The attach methods update the stored row or panorama and patch the cached
 * list to match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RENRIVAN.Common;
using Database = PetaPoco.Database;

namespace RENRIVAN.ImageDatabase
{
    public class ImageDBFrame
    {
        /// <summary>
        /// Only keeps the two references and does no database work, so the channel list stays null
        /// until a caller first reads Channels or SegmentationChannel.
        /// </summary>
        internal ImageDBFrame(RENRIVAN.ImageDatabase.ImageDB db, PIFrame dbFrame)
        {
            this.ImageDB = db;
            this.DBFrame = dbFrame;
        }

        /// <summary>
        /// Builds the list in a fixed order: frame hologram, phase contrast, FLS A, FLS B, then one
        /// channel per linked panorama in query order. The order matters because the segmentation
        /// channel is picked by position, so the frame's own hologram is checked before any
        /// panorama hologram.
        /// </summary>
        private void BuildChannelList()
        {
            this.mChannels = new List<ImageDBFrameChannel>();

            // add hologram channel
            if (this.DBFrame.HologramID.HasValue)
            {
                // Only the listed fields are set, and the other channel fields keep whatever
                // defaults ImageDBFrameChannel gives them.
                this.mChannels.Add(new ImageDBFrameChannel(this.ImageDB, this)
                {
                    ChannelType = RENRIVAN.Common.Channels.Hologram,
                    ChannelOption = RENRIVAN.Common.ChannelOptions.Hologram_Intensity,
                    HologramID = this.DBFrame.HologramID.Value,
                });
            }

            // add phase contrast channel
            if (this.DBFrame.PhContrastImageID.HasValue)
            {
                this.mChannels.Add(new ImageDBFrameChannel(this.ImageDB, this)
                {
                    ChannelType = RENRIVAN.Common.Channels.PhaseContrast,
                    ChannelOption = RENRIVAN.Common.ChannelOptions.Undefined,
                    PhaseContrastID = this.DBFrame.PhContrastImageID.Value
                });
            }

            // add FLS channel A
            if (this.DBFrame.FlsChannelAID.HasValue)
            {
                this.mChannels.Add(new ImageDBFrameChannel(this.ImageDB, this)
                {
                    ChannelType = RENRIVAN.Common.Channels.FLS_A,
                    ChannelOption = RENRIVAN.Common.ChannelOptions.Undefined,
                    FlsChannelAID = this.DBFrame.FlsChannelAID.Value,
                });
            }

            // add flsb channel B
            if (this.DBFrame.FlsChannelBID.HasValue)
            {
                this.mChannels.Add(new ImageDBFrameChannel(this.ImageDB, this)
                {
                    ChannelType = RENRIVAN.Common.Channels.FLS_B,
                    ChannelOption = RENRIVAN.Common.ChannelOptions.Undefined,
                    FlsChannelBID = this.DBFrame.FlsChannelBID.Value,
                });
            }

            // add the panorama channels
            IEnumerable<PIPanorama> panoramas =
                this.ImageDB.DB.PIPanoramas.GetPanoramasByFrameID(this.DBFrame.FrameID);
            // Only panorama types 0 and 1 produce a channel, and any other type is skipped without
            // error. A null Type is read as 0, so it yields a hologram panorama channel.
            foreach (PIPanorama panorama in panoramas)
            {
                switch (panorama.Type.GetValueOrDefault(0))
                {
                    case 0:
                        // The panorama channel carries the ID of the panorama's first hologram,
                        // and that ID is what lets a panorama become the segmentation channel.
                        this.mChannels.Add(new ImageDBFrameChannel(this.ImageDB, this)
                        {
                            ChannelType = RENRIVAN.Common.Channels.Hologram,
                            ChannelOption = RENRIVAN.Common.ChannelOptions.Hologram_Intensity,
                            IsPanorama = true,
                            PanoramaID = panorama.PanoramaID,
                            HologramID = this.ImageDB.DB.PIPanoramaHolograms
                                .GetFirstHologramIDForPanoramaID(panorama.PanoramaID)
                        });
                        break;

                    // Phase contrast panoramas get no HologramID here, so they are not meant to be
                    // picked by the segmentation lookup.
                    case 1:
                        this.mChannels.Add(new ImageDBFrameChannel(this.ImageDB, this)
                        {
                            ChannelType = RENRIVAN.Common.Channels.PhaseContrast,
                            ChannelOption = RENRIVAN.Common.ChannelOptions.Undefined,
                            IsPanorama = true,
                            PanoramaID = panorama.PanoramaID,
                        });
                        break;
                }
            }

            // Stays null when no channel has a hologram ID. HasSegmentation and
            // HasSegmentationSettings then report false, and the result counts report 0.
            this.mSegmentationChannel = this.mChannels.FirstOrDefault(c => c.HologramID != -1);
        }

        /// <summary>
        /// Owning database, whose DB member gives the table accessors used for every read and
        /// update here.
        /// </summary>
        private ImageDB ImageDB;
        /// <summary>
        /// The row object whose fields back all properties, and which the save and attach methods
        /// change and pass to PIFrames.Update.
        /// </summary>
        private PIFrame DBFrame;
        /// <summary>
        /// Cached result of the first-hologram lookup, and only meaningful once mChannels has been
        /// built.
        /// </summary>
        private ImageDBFrameChannel mSegmentationChannel;
        /// <summary>
        /// Null until BuildChannelList runs. After that the attach methods edit this same list
        /// instead of reloading from the database.
        /// </summary>
        private List<ImageDBFrameChannel> mChannels;

        #region Information about the frame
        public int ID => this.DBFrame.FrameID;
        public int GroupID => this.DBFrame.GroupID;
        /// <summary>
        /// A frame without a stored GUID reports Guid.Empty.
        /// </summary>
        public System.Guid GUID => this.DBFrame.GUID.GetValueOrDefault();
        public int Number => this.DBFrame.FrameNumber.GetValueOrDefault();

        /// <summary>
        /// A row with no stored creation time reports the current clock time, so repeated reads of
        /// such a frame return different values.
        /// </summary>
        public DateTime CreateDateTime => this.DBFrame.CreateDateTime.GetValueOrDefault(DateTime.Now);
        public DateTime ChangeTime => this.DBFrame.ChangeTime;
        public Guid Take => this.DBFrame.Take.GetValueOrDefault(Guid.Empty);
        /// <summary>
        /// Time point comes from the Collection column, and 0 means none stored.
        /// </summary>
        public int TimePoint => this.DBFrame.Collection.GetValueOrDefault(0);
        public string VesselName => this.DBFrame.VesselName;

        /// <summary>
        /// -1 is returned when the frame has no well.
        /// </summary>
        public int WellID => this.DBFrame.WellID.GetValueOrDefault(-1);
        public int WellPositionIndex => this.DBFrame.WellPositionIndex.GetValueOrDefault(0);

        public double XPos => this.DBFrame.PosX.GetValueOrDefault(0);
        public double YPos => this.DBFrame.PosY.GetValueOrDefault(0);
        public double ZPos => this.DBFrame.PosZ.GetValueOrDefault(0);

        public string Product => this.DBFrame.Product;
        public int ProductSerial => this.DBFrame.Serial.GetValueOrDefault(0);
        public int ProductStageSerial => this.DBFrame.StageSerial.GetValueOrDefault(0);
        public string ProductSoftware => this.DBFrame.Software;

        public int QualityValue => this.DBFrame.QualityValue.GetValueOrDefault(0);
        public int ObjectSizeValue => this.DBFrame.ObjectSizeValue.GetValueOrDefault(0);
        /// <summary>
        /// Maps to the Description column, which is the same column SaveComment writes.
        /// </summary>
        public string Comment => this.DBFrame.Description;
        #endregion

        /// <summary>
        /// Mark is used to "hide" and delete frames.
        /// </summary>
        public bool Mark => (this.DBFrame.Status.GetValueOrDefault(0) & 1) != 0;

        /// <summary>
        /// Returns the cached list itself, not a copy, so callers that add or remove entries change
        /// the frame's channel state. Nothing written to this list is stored in the database.
        /// </summary>
        public List<ImageDBFrameChannel> Channels
        {
            get
            {
                if (this.mChannels == null)
                {
                    BuildChannelList();
                }
                return this.mChannels;
            }
        }

        /// <summary>
        /// Also triggers the build, because mSegmentationChannel is only assigned while building or
        /// attaching.
        /// </summary>
        public ImageDBFrameChannel SegmentationChannel
        {
            get
            {
                if (this.mChannels == null)
                {
                    BuildChannelList();
                }

                return this.mSegmentationChannel;
            }
        }

        /// <summary>
        /// Guards against a missing segmentation channel so frames without holograms report false
        /// instead of failing.
        /// </summary>
        public bool HasSegmentation => this.SegmentationChannel != null && this.SegmentationChannel.HasSegmentation;

        public bool HasSegmentationSettings => this.SegmentationChannel != null && this.SegmentationChannel.HasSegmentationSettings;

        /// <summary>
        /// Null-conditional fallback: with no segmentation channel, the count is 0 rather than an
        /// exception.
        /// </summary>
        public int SegmentationResultNbrOfCells => this.SegmentationChannel?.SegmentationResultNbrOfCells ?? 0;

        public int SegmentationResultNbrOfEdgeCells =>
            this.SegmentationChannel?.SegmentationResultNbrOfEdgeCells ?? 0;

        public double SegmentationResultConfluency => this.SegmentationChannel?.SegmentationResultConfluency ?? 0;

        /// <summary>
        /// Saves change time to the database
        /// </summary>
        /// <param name="time"></param>
        public void SaveChangeTime(DateTime time)
        {
            // Comparing first avoids a database write when the time is unchanged.
            if (this.ChangeTime != time)
            {
                this.DBFrame.ChangeTime = time;
                this.ImageDB.DB.PIFrames.Update(this.DBFrame);
            }
        }

        /// <summary>
        /// Saves comment to the database
        /// </summary>
        /// <param name="comment"></param>
        public void SaveComment(string comment)
        {
            // Reference or value equality of strings decides the write, so setting the same text
            // again costs nothing.
            if (comment != this.DBFrame.Description)
            {
                this.DBFrame.Description = comment;
                this.ImageDB.DB.PIFrames.Update(this.DBFrame);
            }
        }

        /// <summary>
        /// Saves a new mark value
        /// </summary>
        /// <param name="mark"></param>
        public void SaveMark(bool mark)
        {
            // Compares against bit 0 only, so a call that would not change the mark leaves Status
            // and the database untouched.
            if (mark != this.Mark)
            {
                if (mark)
                {
                    // Sets bit 0 and keeps the other bits. For example, a null Status becomes 1,
                    // and 6 becomes 7.
                    this.DBFrame.Status = (byte)((this.DBFrame.Status.GetValueOrDefault(0) |
                        1));
                }
                else
                {
                    // Clears bit 0 and keeps the other bits: 7 becomes 6.
                    this.DBFrame.Status = (byte)((this.DBFrame.Status.GetValueOrDefault(0) &
                        ~1));
                }

                this.ImageDB.DB.PIFrames.Update(this.DBFrame);
            }
        }

        /// <summary>
        /// Saves quality value to the database
        /// </summary>
        /// <param name="value"></param>
        public void SaveQualityValue(int value)
        {
            // QualityValue is compared as a nullable value, so when the column is null any value,
            // including 0, counts as different and is written.
            if (value != this.DBFrame.QualityValue)
            {
                this.DBFrame.QualityValue = value;
                this.ImageDB.DB.PIFrames.Update(this.DBFrame);
            }
        }

        /// <summary>
        /// Saves the scaled value for the particle size to the database
        /// </summary>
        /// <param name="value"></param>
        public void SaveObjectSizeValue(int value)
        {
            // Same nullable comparison as the quality value: a null column is always overwritten.
            if (value != this.DBFrame.ObjectSizeValue)
            {
                this.DBFrame.ObjectSizeValue = value;
                this.ImageDB.DB.PIFrames.Update(this.DBFrame);
            }
        }

        /// <summary>
        /// Saves the segmentation results to the database
        /// </summary>
        /// <param name="nbrOfCells"></param>
        /// <param name="nbrOfEdgeCells"></param>
        /// <param name="confluency"></param>
        public void SaveSegmentationResult(int nbrOfCells, int nbrOfEdgeCells, double confluency)
        {
            // Without a hologram-bearing channel there is nowhere to store results, so the call
            // returns silently.
            if (this.SegmentationChannel == null)
            {
                return;
            }

            // May create the result row on demand. A null return means nothing can be stored, and
            // the values are dropped.
            PISegmentationResult dbSegmentationResult = this.SegmentationChannel.GetOrCreateDBSegmentationResult();
            if (dbSegmentationResult != null)
            {
                // Confluency is compared as an exact double, so any difference at all triggers the
                // update.
                if (dbSegmentationResult.NumberOfCells != nbrOfCells ||
                    dbSegmentationResult.NbrOfEdgeCells != nbrOfEdgeCells ||
                    dbSegmentationResult.Confluency != confluency)
                {
                    dbSegmentationResult.NumberOfCells = nbrOfCells;
                    dbSegmentationResult.NbrOfEdgeCells = nbrOfEdgeCells;
                    dbSegmentationResult.Confluency = confluency;
                    this.ImageDB.DB.PISegmentationResults.Update(dbSegmentationResult);
                }
            }
        }

        /// <summary>
        /// Gets the segmentation settings table from the database. 
        /// If required, the table will be created on demand.
        /// </summary>
        /// <param name="create"></param>
        /// <returns></returns>
        public PISegmentation GetSegmentationSettings(bool create)
        {
            // Returns null when there is no segmentation channel, even when create is true.
            if (this.SegmentationChannel == null)
            {
                return null;
            }

            return this.SegmentationChannel.GetOrCreateDBSegmentation(create);
        }

        /// <summary>
        /// Saves the segmentation settings to the database
        /// </summary>
        /// <param name="dbSegmentation"></param>
        public void SaveSegmentationSettings(PISegmentation dbSegmentation)
        {
            // A null argument is ignored. Otherwise the given object is written as is, without
            // being tied to this frame's channel.
            if (dbSegmentation != null)
            {
                this.ImageDB.DB.PISegmentations.Update(dbSegmentation);
            }
        }

        /// <summary>
        /// Attaches a FLS channel A image to the frame. 
        /// This will remove any old channels attached to this frame.
        /// </summary>
        /// <param name="flsImageID"></param>
        /// <returns></returns>
        public ImageDBFrameChannel AttachFlsImageAChannel(int flsImageID)
        {
            // Goes through Channels so the list is built before editing it. Only FLS A entries are
            // removed, and all other channels stay.
            this.Channels.RemoveAll(c => c.ChannelType == RENRIVAN.Common.Channels.FLS_A);

            // The new image ID replaces the old one in the frame row, and the previously
            // referenced image record is not touched here.
            this.DBFrame.FlsChannelAID = flsImageID;
            this.ImageDB.DB.PIFrames.Update(this.DBFrame);
            // Built in memory with the same field values BuildChannelList would use, so the cache
            // matches what a later reload would produce.
            var channel = new ImageDBFrameChannel(this.ImageDB, this)
            {
                ChannelType = RENRIVAN.Common.Channels.FLS_A,
                ChannelOption = RENRIVAN.Common.ChannelOptions.Undefined,
                FlsChannelAID = flsImageID
            };

            this.Channels.Add(channel);
            return channel;
        }

        /// <summary>
        /// Attaches a FLS channel B image to the frame.
        /// This will remove any old channels attached to this frame.
        /// </summary>
        /// <param name="flsImageID"></param>
        /// <returns></returns>
        public ImageDBFrameChannel AttachFlsImageBChannel(int flsImageID)
        {
            // Same steps as channel A, but for FLS B, so only FLS B entries are replaced.
            this.Channels.RemoveAll(c => c.ChannelType == RENRIVAN.Common.Channels.FLS_B);

            this.DBFrame.FlsChannelBID = flsImageID;
            this.ImageDB.DB.PIFrames.Update(this.DBFrame);
            var channel = new ImageDBFrameChannel(this.ImageDB, this)
            {
                ChannelType = RENRIVAN.Common.Channels.FLS_B,
                ChannelOption = RENRIVAN.Common.ChannelOptions.Undefined,
                FlsChannelBID = flsImageID
            };

            this.Channels.Add(channel);
            return channel;
        }

        /// <summary>
        /// Attaches a hologram image to the frame.
        /// This will remove any old channels attached to this frame.
        /// </summary>
        /// <param name="hologramID"></param>
        /// <returns></returns>
        public ImageDBFrameChannel AttachHolographicSingleChannel(int hologramID)
        {
            // Only the frame's own hologram channel is replaced, and panorama hologram channels
            // stay in the list.
            this.Channels.RemoveAll(c => c.ChannelType == RENRIVAN.Common.Channels.Hologram && c.IsPanorama == false);

            this.DBFrame.HologramID = hologramID;
            this.ImageDB.DB.PIFrames.Update(this.DBFrame);
            var channel = new ImageDBFrameChannel(this.ImageDB, this)
            {
                ChannelType = RENRIVAN.Common.Channels.Hologram,
                ChannelOption = RENRIVAN.Common.ChannelOptions.Hologram_Intensity,
                HologramID = hologramID,
            };

            // The new channel goes to the end of the list. If a panorama hologram channel is
            // already cached, the lookup below still picks that earlier entry, whereas a fresh
            // build would put the frame hologram first.
            this.Channels.Add(channel);
            // mChannels is certain to be built at this point because Channels was read above.
            this.mSegmentationChannel = this.mChannels.FirstOrDefault(c => c.HologramID != -1);
            return channel;
        }

        /// <summary>
        /// Attaches a phase contrast image to the frame.
        /// This will remove any old channels attached to this frame.
        /// </summary>
        /// <param name="phaseContrastID"></param>
        /// <returns></returns>
        public ImageDBFrameChannel AttachPhaseContrastChannel(int phaseContrastID)
        {
            // Keeps phase contrast panorama channels. The segmentation channel is not recomputed
            // after this attach.
            this.Channels.RemoveAll(
                c => c.ChannelType == RENRIVAN.Common.Channels.PhaseContrast && c.IsPanorama == false);

            this.DBFrame.PhContrastImageID = phaseContrastID;
            this.ImageDB.DB.PIFrames.Update(this.DBFrame);
            var channel = new ImageDBFrameChannel(this.ImageDB, this)
            {
                ChannelType = RENRIVAN.Common.Channels.PhaseContrast,
                ChannelOption = RENRIVAN.Common.ChannelOptions.Undefined,
                PhaseContrastID = phaseContrastID
            };

            this.Channels.Add(channel);
            return channel;
        }

        /// <summary>
        /// Attaches a panorama channel (contains all hologram images in the panorama matrix)
        /// </summary>
        /// <param name="panoramaID"></param>
        /// <returns></returns>
        public ImageDBFrameChannel AttachPanoramaChannel(int panoramaID)
        {
            // Relinks the panorama to this frame and saves the link before the channel type is
            // examined, so the link is stored even for types that get no channel.
            PIPanorama panorama = this.ImageDB.DB.PIPanoramas.GetPanoramaByPanoramaID(panoramaID);
            panorama.FrameID = this.DBFrame.FrameID;
            this.ImageDB.DB.PIPanoramas.Update(panorama);

            ImageDBFrameChannel ch = null;
            // Same type mapping as BuildChannelList: 0 gives a hologram channel and 1 gives a
            // phase contrast channel.
            switch (panorama.Type.GetValueOrDefault(0))
            {
                case 0:
                    ch = new ImageDBFrameChannel(this.ImageDB, this)
                    {
                        ChannelType = RENRIVAN.Common.Channels.Hologram,
                        ChannelOption = RENRIVAN.Common.ChannelOptions.Hologram_Intensity,
                        IsPanorama = true,
                        PanoramaID = panorama.PanoramaID,
                        HologramID = this.ImageDB.DB.PIPanoramaHolograms
                            .GetFirstHologramIDForPanoramaID(panoramaID)
                    };
                    this.Channels.Add(ch);
                    break;
                case 1:
                    ch = new ImageDBFrameChannel(this.ImageDB, this)
                    {
                        ChannelType = RENRIVAN.Common.Channels.PhaseContrast,
                        ChannelOption = RENRIVAN.Common.ChannelOptions.Undefined,
                        IsPanorama = true,
                        PanoramaID = panoramaID
                    };
                    this.Channels.Add(ch);
                    break;

            }

            // Channels builds the list here if it was not built yet.
            this.mSegmentationChannel = this.Channels.FirstOrDefault(c => c.HologramID != -1);
            // Null when the panorama type is neither 0 nor 1, even though the panorama is now
            // linked to this frame.
            return ch;
        }
    }
}
