/*
 * Maps rows of a table named after the class to change-tracked LINQ to SQL objects; with no Name
 * in the TableAttribute, LINQ to SQL uses PIPhaseMatrix. Each object holds a phase matrix's size,
 * optics and cut and focus rectangle values. Each matrix belongs to one reconstruct through the
 * non-null ReconstructID key and owns sets of reconstructed images and segmentations. The
 * PIReconstruct setter keeps the key, the reference and the reconstruct's PIPhaseMatrixes
 * collection in step. The two child sets rewrite each member's PIPhaseMatrix reference through add
 * and remove callbacks. Every scalar setter skips unchanged values and otherwise raises
 * PropertyChanging before the write and PropertyChanged after it.
 */
namespace RENRIVAN.ImageDatabase
{
    using System;
    using System.ComponentModel;
    using System.Data;
    using System.Data.Linq;
    using System.Data.Linq.Mapping;

    [global::System.Data.Linq.Mapping.TableAttribute]
    public class PIPhaseMatrix : INotifyPropertyChanging, INotifyPropertyChanged
    {
        /// <summary>
        /// One shared empty-name argument reused for every PropertyChanging notification, so
        /// listeners learn only that something on this matrix is about to change.
        /// </summary>
        private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);
        
        private int _PhaseMatrixID;

        /// <summary>
        /// Non-nullable key, so a matrix not yet tied to a reconstruct reads 0.
        /// </summary>
        private int _ReconstructID;

        private System.Nullable<int> _Width;

        private System.Nullable<int> _Height;

        /// <summary>
        /// The three double fields map to Float columns, which hold double precision, so values
        /// round-trip without narrowing.
        /// </summary>
        private System.Nullable<double> _Magnification;

        private System.Nullable<double> _FocalDistance;

        /// <summary>
        /// Cut and focus coordinates are independent nullable columns; nothing here ties them to
        /// each other or to Width and Height.
        /// </summary>
        private System.Nullable<int> _CutX;

        private System.Nullable<int> _CutY;

        private System.Nullable<int> _FocusX;

        private System.Nullable<int> _FocusY;

        private System.Nullable<int> _FocusWidth;

        private System.Nullable<int> _FocusHeight;

        private System.Nullable<double> _MicronsPerPixel;

        /// <summary>
        /// Reconstruct reference; once it is loaded or assigned, ReconstructID can only change
        /// through it.
        /// </summary>
        private EntityRef<PIReconstruct> _PIReconstruct;

        private EntitySet<PIReconstructedImage> _PIReconstructedImages;

        private EntitySet<PISegmentation> _PISegmentations;
        
        public PIPhaseMatrix()
        {
            // The reconstruct reference starts empty and unloaded, and both child sets get
            // callbacks that rewrite each member's PIPhaseMatrix on add and remove.
            this._PIReconstruct = default(EntityRef<PIReconstruct>);
            this._PIReconstructedImages = new EntitySet<PIReconstructedImage>(new Action<PIReconstructedImage>(this.attach_PIReconstructedImages), new Action<PIReconstructedImage>(this.detach_PIReconstructedImages));
            this._PISegmentations = new EntitySet<PISegmentation>(new Action<PISegmentation>(this.attach_PISegmentations), new Action<PISegmentation>(this.detach_PISegmentations));
        }
        
        /// <summary>
        /// Identity primary key filled by the database and read back on insert; 0 until the matrix
        /// has been submitted.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_PhaseMatrixID", AutoSync=AutoSync.OnInsert, DbType="Int NOT NULL IDENTITY", IsPrimaryKey=true, IsDbGenerated=true)]
        public int PhaseMatrixID
        {
            get
            {
                return this._PhaseMatrixID;
            }
            set
            {
                if ((this._PhaseMatrixID != value))
                {
                    this.SendPropertyChanging();
                    this._PhaseMatrixID = value;
                    this.SendPropertyChanged("PhaseMatrixID");
                }
            }
        }
        
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_ReconstructID", DbType="Int NOT NULL")]
        public int ReconstructID
        {
            get
            {
                return this._ReconstructID;
            }
            set
            {
                if ((this._ReconstructID != value))
                {
                    // A differing ReconstructID throws once PIReconstruct is loaded or assigned,
                    // keeping key and reference consistent; the same value passes silently.
                    if (this._PIReconstruct.HasLoadedOrAssignedValue)
                    {
                        throw new System.Data.Linq.ForeignKeyReferenceAlreadyHasValueException();
                    }
                    this.SendPropertyChanging();
                    this._ReconstructID = value;
                    this.SendPropertyChanged("ReconstructID");
                }
            }
        }
        
        /// <summary>
        /// No range check: zero, negative or null widths are stored as given, and only a differing
        /// value raises events.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Width", DbType="Int")]
        public System.Nullable<int> Width
        {
            get
            {
                return this._Width;
            }
            set
            {
                if ((this._Width != value))
                {
                    this.SendPropertyChanging();
                    this._Width = value;
                    this.SendPropertyChanged("Width");
                }
            }
        }
        
        /// <summary>
        /// Same rules as Width; null to null raises nothing, null to 0 raises both events.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Height", DbType="Int")]
        public System.Nullable<int> Height
        {
            get
            {
                return this._Height;
            }
            set
            {
                if ((this._Height != value))
                {
                    this.SendPropertyChanging();
                    this._Height = value;
                    this.SendPropertyChanged("Height");
                }
            }
        }
        
        /// <summary>
        /// The lifted != on doubles treats NaN as unequal to itself, so assigning NaN over NaN
        /// raises both events every time.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Magnification", DbType="Float")]
        public System.Nullable<double> Magnification
        {
            get
            {
                return this._Magnification;
            }
            set
            {
                if ((this._Magnification != value))
                {
                    this.SendPropertyChanging();
                    this._Magnification = value;
                    this.SendPropertyChanged("Magnification");
                }
            }
        }
        
        /// <summary>
        /// 0.0 and -0.0 compare equal, so assigning -0.0 over 0.0 raises no event and the stored
        /// 0.0 is kept.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_FocalDistance", DbType="Float")]
        public System.Nullable<double> FocalDistance
        {
            get
            {
                return this._FocalDistance;
            }
            set
            {
                if ((this._FocalDistance != value))
                {
                    this.SendPropertyChanging();
                    this._FocalDistance = value;
                    this.SendPropertyChanged("FocalDistance");
                }
            }
        }
        
        /// <summary>
        /// CutX and CutY are set separately; changing both raises two full event pairs, one per
        /// property.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_CutX", DbType="Int")]
        public System.Nullable<int> CutX
        {
            get
            {
                return this._CutX;
            }
            set
            {
                if ((this._CutX != value))
                {
                    this.SendPropertyChanging();
                    this._CutX = value;
                    this.SendPropertyChanged("CutX");
                }
            }
        }
        
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_CutY", DbType="Int")]
        public System.Nullable<int> CutY
        {
            get
            {
                return this._CutY;
            }
            set
            {
                if ((this._CutY != value))
                {
                    this.SendPropertyChanging();
                    this._CutY = value;
                    this.SendPropertyChanged("CutY");
                }
            }
        }
        
        /// <summary>
        /// FocusX, FocusY, FocusWidth and FocusHeight each raise their own events; no setter checks
        /// that the focus area fits the matrix.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_FocusX", DbType="Int")]
        public System.Nullable<int> FocusX
        {
            get
            {
                return this._FocusX;
            }
            set
            {
                if ((this._FocusX != value))
                {
                    this.SendPropertyChanging();
                    this._FocusX = value;
                    this.SendPropertyChanged("FocusX");
                }
            }
        }
        
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_FocusY", DbType="Int")]
        public System.Nullable<int> FocusY
        {
            get
            {
                return this._FocusY;
            }
            set
            {
                if ((this._FocusY != value))
                {
                    this.SendPropertyChanging();
                    this._FocusY = value;
                    this.SendPropertyChanged("FocusY");
                }
            }
        }
        
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_FocusWidth", DbType="Int")]
        public System.Nullable<int> FocusWidth
        {
            get
            {
                return this._FocusWidth;
            }
            set
            {
                if ((this._FocusWidth != value))
                {
                    this.SendPropertyChanging();
                    this._FocusWidth = value;
                    this.SendPropertyChanged("FocusWidth");
                }
            }
        }
        
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_FocusHeight", DbType="Int")]
        public System.Nullable<int> FocusHeight
        {
            get
            {
                return this._FocusHeight;
            }
            set
            {
                if ((this._FocusHeight != value))
                {
                    this.SendPropertyChanging();
                    this._FocusHeight = value;
                    this.SendPropertyChanged("FocusHeight");
                }
            }
        }
        
        /// <summary>
        /// Stored as given; nothing here derives it from Magnification or any other field.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_MicronsPerPixel", DbType="Float")]
        public System.Nullable<double> MicronsPerPixel
        {
            get
            {
                return this._MicronsPerPixel;
            }
            set
            {
                if ((this._MicronsPerPixel != value))
                {
                    this.SendPropertyChanging();
                    this._MicronsPerPixel = value;
                    this.SendPropertyChanged("MicronsPerPixel");
                }
            }
        }
        
        /// <summary>
        /// Foreign-key side toward PIReconstructs; assigning it sets ReconstructID.
        /// </summary>
        [global::System.Data.Linq.Mapping.AssociationAttribute(Name="FK_PIPhaseMatrix_PIReconstructs", Storage="_PIReconstruct", ThisKey="ReconstructID", OtherKey="ReconstructID", IsForeignKey=true)]
        public PIReconstruct PIReconstruct
        {
            get
            {
                return this._PIReconstruct.Entity;
            }
            set
            {
                PIReconstruct previousValue = this._PIReconstruct.Entity;
                // Runs on a different reconstruct, or on the first assignment, even of null, to a
                // reference never loaded or assigned.
                if (((previousValue != value) 
                            || (this._PIReconstruct.HasLoadedOrAssignedValue == false)))
                {
                    this.SendPropertyChanging();
                    if ((previousValue != null))
                    {
                        // Clearing the reference before the old reconstruct's collection drops
                        // this matrix means a call back into this setter with null finds nothing
                        // left to change.
                        this._PIReconstruct.Entity = null;
                        previousValue.PIPhaseMatrixes.Remove(this);
                    }
                    // Example: moving from reconstruct 4 to 9 clears the reference and removes the
                    // matrix from 4's PIPhaseMatrixes. It then stores 9, adds the matrix to 9's
                    // set and sets ReconstructID to 9.
                    this._PIReconstruct.Entity = value;
                    if ((value != null))
                    {
                        value.PIPhaseMatrixes.Add(this);
                        this._ReconstructID = value.ReconstructID;
                    }
                    else
                    {
                        // With no reconstruct the key falls to 0, because the column is NOT NULL
                        // and cannot hold null.
                        this._ReconstructID = default(int);
                    }
                    this.SendPropertyChanged("PIReconstruct");
                }
            }
        }
        
        /// <summary>
        /// Images whose PhaseMatrixID matches this key; NO ACTION means the database rejects
        /// deleting the matrix while images refer to it.
        /// </summary>
        [global::System.Data.Linq.Mapping.AssociationAttribute(Name="FK_PIReconstructedImages_PIPhaseMatrix1", Storage="_PIReconstructedImages", ThisKey="PhaseMatrixID", OtherKey="PhaseMatrixID", DeleteRule="NO ACTION")]
        public EntitySet<PIReconstructedImage> PIReconstructedImages
        {
            get
            {
                return this._PIReconstructedImages;
            }
            set
            {
                // Assign fills the existing set instead of replacing the field, so the
                // constructor's callbacks stay attached.
                this._PIReconstructedImages.Assign(value);
            }
        }
        
        /// <summary>
        /// Segmentations keyed by PhaseMatrixID, under the same NO ACTION rule on delete.
        /// </summary>
        [global::System.Data.Linq.Mapping.AssociationAttribute(Name="FK_PISegmentations_PIPhaseMatrix", Storage="_PISegmentations", ThisKey="PhaseMatrixID", OtherKey="PhaseMatrixID", DeleteRule="NO ACTION")]
        public EntitySet<PISegmentation> PISegmentations
        {
            get
            {
                return this._PISegmentations;
            }
            set
            {
                // Same as for images: the existing set is filled, keeping its callbacks.
                this._PISegmentations.Assign(value);
            }
        }
        
        public event PropertyChangingEventHandler PropertyChanging;
        
        public event PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// Skipped when no listener is subscribed.
        /// </summary>
        protected virtual void SendPropertyChanging()
        {
            if ((this.PropertyChanging != null))
            {
                this.PropertyChanging(this, emptyChangingEventArgs);
            }
        }
        
        /// <summary>
        /// Builds a new argument with the property name on each change.
        /// </summary>
        protected virtual void SendPropertyChanged(String propertyName)
        {
            if ((this.PropertyChanged != null))
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        
        /// <summary>
        /// An image added here gets PIPhaseMatrix pointed at this matrix. An image also carries a
        /// PaletteID for PIPalette's set, so one image can belong to a matrix and a palette at
        /// once.
        /// </summary>
        private void attach_PIReconstructedImages(PIReconstructedImage entity)
        {
            this.SendPropertyChanging();
            entity.PIPhaseMatrix = this;
        }
        
        /// <summary>
        /// An image removed from the set has PIPhaseMatrix set to null.
        /// </summary>
        private void detach_PIReconstructedImages(PIReconstructedImage entity)
        {
            this.SendPropertyChanging();
            entity.PIPhaseMatrix = null;
        }
        
        /// <summary>
        /// A segmentation added to the set has its PIPhaseMatrix pointed here, after this matrix
        /// raises PropertyChanging.
        /// </summary>
        private void attach_PISegmentations(PISegmentation entity)
        {
            this.SendPropertyChanging();
            entity.PIPhaseMatrix = this;
        }
        
        /// <summary>
        /// A segmentation leaving the set has PIPhaseMatrix set to null.
        /// </summary>
        private void detach_PISegmentations(PISegmentation entity)
        {
            this.SendPropertyChanging();
            entity.PIPhaseMatrix = null;
        }
    }
}
