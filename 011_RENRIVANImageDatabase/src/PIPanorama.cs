/*
 * Maps rows of the PIPanoramas table to change-tracked LINQ to SQL objects. Each panorama may be
 * tied to one frame through a nullable FrameID and owns a set of panorama-hologram link rows.
 * Scalar setters raise PropertyChanging and PropertyChanged only on a real change. The PIFrame
 * setter keeps FrameID, the reference and the frame's PIPanoramas collection in step. Adding a
 * link to PIPanoramaHolograms or removing one rewrites its PIPanorama reference through the
 * callbacks wired in the constructor.
 */
namespace RENRIVAN.ImageDatabase
{
    using System;
    using System.ComponentModel;
    using System.Data;
    using System.Data.Linq;
    using System.Data.Linq.Mapping;

    [global::System.Data.Linq.Mapping.TableAttribute(Name="PIPanoramas")]
    public class PIPanorama : INotifyPropertyChanging, INotifyPropertyChanged
    {
        /// <summary>
        /// One shared empty-name argument reused for every PropertyChanging notification.
        /// </summary>
        private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);
        
        private int _PanoramaID;

        private System.Nullable<int> _FrameID;

        private System.Nullable<int> _Type;

        private System.Nullable<int> _PosX;

        private System.Nullable<int> _PosY;

        private EntitySet<PIPanoramaHologram> _PIPanoramaHolograms;

        /// <summary>
        /// Frame reference; once loaded or assigned it, not a direct FrameID write, is what sets
        /// the key.
        /// </summary>
        private EntityRef<PIFrame> _PIFrame;
        
        public PIPanorama()
        {
            // The callbacks make each link row's PIPanorama reference follow its membership in
            // this set.
            this._PIPanoramaHolograms = new EntitySet<PIPanoramaHologram>(new Action<PIPanoramaHologram>(this.attach_PIPanoramaHolograms), new Action<PIPanoramaHologram>(this.detach_PIPanoramaHolograms));
            this._PIFrame = default(EntityRef<PIFrame>);
        }
        
        /// <summary>
        /// Identity primary key filled by the database and read back on insert; no association
        /// guards it, so a direct write is not blocked here.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_PanoramaID", AutoSync=AutoSync.OnInsert, DbType="Int NOT NULL IDENTITY", IsPrimaryKey=true, IsDbGenerated=true)]
        public int PanoramaID
        {
            get
            {
                return this._PanoramaID;
            }
            set
            {
                if ((this._PanoramaID != value))
                {
                    this.SendPropertyChanging();
                    this._PanoramaID = value;
                    this.SendPropertyChanged("PanoramaID");
                }
            }
        }
        
        /// <summary>
        /// Nullable, so a panorama may have no frame at all.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_FrameID", DbType="Int")]
        public System.Nullable<int> FrameID
        {
            get
            {
                return this._FrameID;
            }
            set
            {
                if ((this._FrameID != value))
                {
                    // Once PIFrame is loaded or assigned, a differing FrameID throws; change the
                    // frame through PIFrame instead.
                    if (this._PIFrame.HasLoadedOrAssignedValue)
                    {
                        throw new System.Data.Linq.ForeignKeyReferenceAlreadyHasValueException();
                    }
                    this.SendPropertyChanging();
                    this._FrameID = value;
                    this.SendPropertyChanged("FrameID");
                }
            }
        }
        
        /// <summary>
        /// Plain nullable integer: null to 0 counts as a change and raises both events, while null
        /// to null does not.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Type", DbType="Int")]
        public System.Nullable<int> Type
        {
            get
            {
                return this._Type;
            }
            set
            {
                if ((this._Type != value))
                {
                    this.SendPropertyChanging();
                    this._Type = value;
                    this.SendPropertyChanged("Type");
                }
            }
        }
        
        /// <summary>
        /// Like Type, PosX and PosY have no range check; any int or null is stored as given.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_PosX", DbType="Int")]
        public System.Nullable<int> PosX
        {
            get
            {
                return this._PosX;
            }
            set
            {
                if ((this._PosX != value))
                {
                    this.SendPropertyChanging();
                    this._PosX = value;
                    this.SendPropertyChanged("PosX");
                }
            }
        }
        
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_PosY", DbType="Int")]
        public System.Nullable<int> PosY
        {
            get
            {
                return this._PosY;
            }
            set
            {
                if ((this._PosY != value))
                {
                    this.SendPropertyChanging();
                    this._PosY = value;
                    this.SendPropertyChanged("PosY");
                }
            }
        }
        
        /// <summary>
        /// Link rows with this panorama's PanoramaID; NO ACTION means the database rejects deleting
        /// the panorama while links remain.
        /// </summary>
        [global::System.Data.Linq.Mapping.AssociationAttribute(Name="FK_PIPanoramaHolograms_PIPanoramas", Storage="_PIPanoramaHolograms", ThisKey="PanoramaID", OtherKey="PanoramaID", DeleteRule="NO ACTION")]
        public EntitySet<PIPanoramaHologram> PIPanoramaHolograms
        {
            get
            {
                return this._PIPanoramaHolograms;
            }
            set
            {
                this._PIPanoramaHolograms.Assign(value);
            }
        }
        
        [global::System.Data.Linq.Mapping.AssociationAttribute(Name="FK_PIPanoramas_PIFrames", Storage="_PIFrame", ThisKey="FrameID", OtherKey="FrameID", IsForeignKey=true)]
        public PIFrame PIFrame
        {
            get
            {
                return this._PIFrame.Entity;
            }
            set
            {
                PIFrame previousValue = this._PIFrame.Entity;
                // Runs when the frame differs, or on the first assignment, even of null, to a
                // reference never loaded or assigned.
                if (((previousValue != value) 
                            || (this._PIFrame.HasLoadedOrAssignedValue == false)))
                {
                    this.SendPropertyChanging();
                    if ((previousValue != null))
                    {
                        // Clearing the reference before removing this panorama from the old
                        // frame's collection means any call back into this setter with null finds
                        // nothing to change.
                        this._PIFrame.Entity = null;
                        previousValue.PIPanoramas.Remove(this);
                    }
                    // Example: moving from frame 3 to frame 7 clears the reference and takes the
                    // panorama out of frame 3's PIPanoramas. It then stores frame 7, adds the
                    // panorama to that frame's set and sets FrameID to 7.
                    this._PIFrame.Entity = value;
                    if ((value != null))
                    {
                        value.PIPanoramas.Add(this);
                        this._FrameID = value.FrameID;
                    }
                    else
                    {

                        // Because the key is nullable, a null frame leaves FrameID null rather
                        // than 0.
                        this._FrameID = default(Nullable<int>);
                    }
                    this.SendPropertyChanged("PIFrame");
                }
            }
        }
        
        public event PropertyChangingEventHandler PropertyChanging;
        
        public event PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// Skipped when nothing is subscribed.
        /// </summary>
        protected virtual void SendPropertyChanging()
        {
            if ((this.PropertyChanging != null))
            {
                this.PropertyChanging(this, emptyChangingEventArgs);
            }
        }
        
        protected virtual void SendPropertyChanged(String propertyName)
        {
            if ((this.PropertyChanged != null))
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        
        /// <summary>
        /// A link added to the set gets PIPanorama pointed here; that setter also copies this
        /// panorama's PanoramaID into the link's key.
        /// </summary>
        private void attach_PIPanoramaHolograms(PIPanoramaHologram entity)
        {
            this.SendPropertyChanging();
            entity.PIPanorama = this;
        }
        
        /// <summary>
        /// A link removed from the set gets PIPanorama set to null, and that setter resets its
        /// PanoramaID to 0.
        /// </summary>
        private void detach_PIPanoramaHolograms(PIPanoramaHologram entity)
        {
            this.SendPropertyChanging();
            entity.PIPanorama = null;
        }
    }
}
