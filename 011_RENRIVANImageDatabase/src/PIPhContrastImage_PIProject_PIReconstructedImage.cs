/*
 * Three LINQ to SQL entity classes, each mapped to one database table, hold the persisted settings
 * of phase-contrast images, projects and reconstructed images. Every mapped property setter
 * compares the new value with the stored one, raises PropertyChanging, writes the private storage
 * field and then raises PropertyChanged, so the change-tracking events fire only on a real change.
 * Association properties keep both ends of a relationship in step: assigning a reference updates
 * the other entity's collection or back-reference and copies its key into this entity's
 * foreign-key field. Once a reference has been loaded or assigned, the matching scalar key setter
 * throws, so such keys have to be changed through the reference property.
 */
using System;
using System.ComponentModel;
using System.Data.Linq;
using System.Data.Linq.Mapping;


namespace RENRIVAN.ImageDatabase
{
    /// <summary>
    /// Maps to the PIPhContrastImages table; apart from the generated key, every column is nullable
    /// and has no association, so a new instance starts with all values null.
    /// </summary>
    [Table(Name = "PIPhContrastImages")]
    public class PIPhContrastImage : INotifyPropertyChanging, INotifyPropertyChanged
    {
        /// <summary>
        /// One shared instance with an empty property name is passed to every PropertyChanging
        /// raise, so listeners learn that the entity is about to change but not which property.
        /// </summary>
        private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);

        /// <summary>
        /// Holds the identity key; it stays 0 on a new object until the database assigns a value on
        /// insert.
        /// </summary>
        private int _PhContrastImageID;

        private System.Nullable<System.DateTime> _CreateDateTime;

        private System.Nullable<short> _Lens;

        private System.Nullable<short> _ImageType;

        private System.Nullable<double> _StretchX;

        private System.Nullable<double> _StretchY;

        private System.Nullable<int> _OffsetX;

        private System.Nullable<int> _OffsetY;

        private System.Nullable<short> _FilterType;
        
        /// <summary>
        /// The constructor does nothing, so all storage fields keep their defaults: 0 for the key
        /// and null for each nullable column.
        /// </summary>
        public PIPhContrastImage()
        {
        }
        
        /// <summary>
        /// IsDbGenerated with AutoSync.OnInsert means the database produces this value and it is
        /// read back into the object after an insert.
        /// </summary>
        [Column(Storage="_PhContrastImageID", AutoSync=AutoSync.OnInsert, DbType="Int NOT NULL IDENTITY", IsPrimaryKey=true, IsDbGenerated=true)]
        public int PhContrastImageID
        {
            get
            {
                return this._PhContrastImageID;
            }
            set
            {
                // Lifted comparison on the key: the events are skipped when the same ID is
                // assigned again, so reassigning an unchanged value marks nothing as modified.
                if ((this._PhContrastImageID != value))
                {
                    // The changing notification must come before the field write so that a
                    // listener can still see the old value.
                    this.SendPropertyChanging();
                    this._PhContrastImageID = value;
                    this.SendPropertyChanged("PhContrastImageID");
                }
            }
        }
        
        [Column(Storage="_CreateDateTime", DbType="DateTime")]
        public System.Nullable<System.DateTime> CreateDateTime
        {
            get
            {
                return this._CreateDateTime;
            }
            set
            {
                // For nullable types, null compared with null counts as equal and null compared
                // with a value counts as different, so clearing an already null date raises no
                // events.
                if ((this._CreateDateTime != value))
                {
                    this.SendPropertyChanging();
                    this._CreateDateTime = value;
                    this.SendPropertyChanged("CreateDateTime");
                }
            }
        }
        
        [Column(Storage="_Lens", DbType="SmallInt")]
        public System.Nullable<short> Lens
        {
            get
            {
                return this._Lens;
            }
            set
            {
                if ((this._Lens != value))
                {
                    this.SendPropertyChanging();
                    this._Lens = value;
                    this.SendPropertyChanged("Lens");
                }
            }
        }

        [Column(Storage="_ImageType", DbType="SmallInt")]
        public System.Nullable<short> ImageType
        {
            get
            {
                return this._ImageType;
            }
            set
            {
                if ((this._ImageType != value))
                {
                    this.SendPropertyChanging();
                    this._ImageType = value;
                    this.SendPropertyChanged("ImageType");
                }
            }
        }
        
        [Column(Storage="_StretchX", DbType="Float")]
        public System.Nullable<double> StretchX
        {
            get
            {
                return this._StretchX;
            }
            set
            {
                // For doubles, NaN != NaN is true, so assigning NaN when NaN is already stored
                // still raises both events each time.
                if ((this._StretchX != value))
                {
                    this.SendPropertyChanging();
                    this._StretchX = value;
                    this.SendPropertyChanged("StretchX");
                }
            }
        }
        
        [Column(Storage="_StretchY", DbType="Float")]
        public System.Nullable<double> StretchY
        {
            get
            {
                return this._StretchY;
            }
            set
            {
                if ((this._StretchY != value))
                {
                    this.SendPropertyChanging();
                    this._StretchY = value;
                    this.SendPropertyChanged("StretchY");
                }
            }
        }
        
        [Column(Storage="_OffsetX", DbType="Int")]
        public System.Nullable<int> OffsetX
        {
            get
            {
                return this._OffsetX;
            }
            set
            {
                if ((this._OffsetX != value))
                {
                    this.SendPropertyChanging();
                    this._OffsetX = value;
                    this.SendPropertyChanged("OffsetX");
                }
            }
        }
        
        [Column(Storage="_OffsetY", DbType="Int")]
        public System.Nullable<int> OffsetY
        {
            get
            {
                return this._OffsetY;
            }
            set
            {
                if ((this._OffsetY != value))
                {
                    this.SendPropertyChanging();
                    this._OffsetY = value;
                    this.SendPropertyChanged("OffsetY");
                }
            }
        }
        
        [Column(Storage="_FilterType", DbType="SmallInt")]
        public System.Nullable<short> FilterType
        {
            get
            {
                return this._FilterType;
            }
            set
            {
                if ((this._FilterType != value))
                {
                    this.SendPropertyChanging();
                    this._FilterType = value;
                    this.SendPropertyChanged("FilterType");
                }
            }
        }
        
        /// <summary>
        /// Raised with the shared empty-name arguments before any mapped value is written.
        /// </summary>
        public event PropertyChangingEventHandler PropertyChanging;
        
        public event PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// Virtual so a derived class can change how or whether the notification goes out; does
        /// nothing when there are no subscribers.
        /// </summary>
        protected virtual void SendPropertyChanging()
        {
            if ((this.PropertyChanging != null))
            {
                this.PropertyChanging(this, emptyChangingEventArgs);
            }
        }
        
        /// <summary>
        /// Allocates new arguments on each call because, unlike the changing event, this one
        /// carries the property name.
        /// </summary>
        protected virtual void SendPropertyChanged(String propertyName)
        {
            if ((this.PropertyChanged != null))
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    /// <summary>
    /// Maps to the PIProjects table and links each project to its groups and to another project
    /// through the FK_Projects_Projects association.
    /// </summary>
    [Table(Name = "PIProjects")]
    public class PIProject : INotifyPropertyChanging, INotifyPropertyChanged
    {
        private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);

        private int _ProjectID;

        private string _Name;

        private System.Nullable<System.DateTime> _CreateDateTime;

        private System.Nullable<System.Guid> _Experiment;

        /// <summary>
        /// Child rows of PIGroup whose ProjectID matches this project's ProjectID; filled lazily by
        /// the EntitySet.
        /// </summary>
        private EntitySet<PIGroup> _PIGroups;

        /// <summary>
        /// Reference side of FK_Projects_Projects, which has IsForeignKey set to true.
        /// </summary>
        private EntityRef<PIProject> _Project;

        /// <summary>
        /// Reverse, unique side of the same FK_Projects_Projects association.
        /// </summary>
        private EntityRef<PIProject> _Projects_Project;
        public PIProject()
        {
            // Adding a group to the set calls attach_PIGroups and removing one calls
            // detach_PIGroups, which keeps each group's back-reference pointing at the right
            // project.
            _PIGroups = new EntitySet<PIGroup>(new Action<PIGroup>(this.attach_PIGroups), new Action<PIGroup>(this.detach_PIGroups));
            // A default EntityRef has no loaded or assigned value, which is what lets the
            // ProjectID setter run until Project is first set or loaded.
            _Project = default(EntityRef<PIProject>);
            _Projects_Project = default(EntityRef<PIProject>);
        }

        /// <summary>
        /// This one field is both the primary key and the ThisKey of the self-association, so the
        /// Project setter writes it as well.
        /// </summary>
        [Column(Storage = "_ProjectID", AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY", IsPrimaryKey = true, IsDbGenerated = true)]
        public int ProjectID
        {
            get
            {
                return this._ProjectID;
            }
            set
            {
                if ((this._ProjectID != value))
                {
                    // After the Project reference is loaded or assigned, a change to the key would
                    // disagree with the reference, so the setter throws
                    // ForeignKeyReferenceAlreadyHasValueException.
                    if (this._Project.HasLoadedOrAssignedValue)
                    {
                        throw new System.Data.Linq.ForeignKeyReferenceAlreadyHasValueException();
                    }
                    this.SendPropertyChanging();
                    this._ProjectID = value;
                    this.SendPropertyChanged("ProjectID");
                }
            }
        }

        /// <summary>
        /// The column is NOT NULL and CanBeNull is false, yet the setter does not reject null;
        /// string != compares by content, so assigning an equal string raises no events.
        /// </summary>
        [Column(Storage = "_Name", DbType = "NVarChar(1024) NOT NULL", CanBeNull = false)]
        public string Name
        {
            get
            {
                return this._Name;
            }
            set
            {
                if ((this._Name != value))
                {
                    this.SendPropertyChanging();
                    this._Name = value;
                    this.SendPropertyChanged("Name");
                }
            }
        }

        [Column(Storage = "_CreateDateTime", DbType = "DateTime")]
        public System.Nullable<System.DateTime> CreateDateTime
        {
            get
            {
                return this._CreateDateTime;
            }
            set
            {
                if ((this._CreateDateTime != value))
                {
                    this.SendPropertyChanging();
                    this._CreateDateTime = value;
                    this.SendPropertyChanged("CreateDateTime");
                }
            }
        }

        /// <summary>
        /// Stores a Guid in a UniqueIdentifier column; null is allowed.
        /// </summary>
        [Column(Storage = "_Experiment", DbType = "UniqueIdentifier")]
        public System.Nullable<System.Guid> Experiment
        {
            get
            {
                return this._Experiment;
            }
            set
            {
                if ((this._Experiment != value))
                {
                    this.SendPropertyChanging();
                    this._Experiment = value;
                    this.SendPropertyChanged("Experiment");
                }
            }
        }
        
        /// <summary>
        /// Groups are matched when PIGroup.ProjectID equals this ProjectID; with DeleteRule NO
        /// ACTION the database does not delete groups together with their project.
        /// </summary>
        [Association(Name = "FK_Groups_Projects", Storage = "_PIGroups", ThisKey = "ProjectID", OtherKey = "ProjectID", DeleteRule = "NO ACTION")]
        public EntitySet<PIGroup> PIGroups
        {
            get
            {
                return this._PIGroups;
            }
            set
            {
                // Assign replaces the set's contents with the given sequence, and the attach and
                // detach callbacks run for the entities it adds and removes.
                this._PIGroups.Assign(value);
            }
        }
        
        /// <summary>
        /// Because ThisKey and OtherKey are both ProjectID, this association pairs a project with
        /// the project whose ProjectID equals its own.
        /// </summary>
        [Association(Name = "FK_Projects_Projects", Storage = "_Project", ThisKey = "ProjectID", OtherKey = "ProjectID", IsForeignKey = true)]
        public PIProject Project
        {
            get
            {
                return this._Project.Entity;
            }
            set
            {
                // The old value is captured first so its back-reference can be cleared after this
                // side lets go of it.
                PIProject previousValue = this._Project.Entity;
                // The HasLoadedOrAssignedValue test makes the first assignment run even when the
                // value equals the current one, for example null over null, so that the reference
                // is marked as assigned.
                if (((previousValue != value) 
                            || (this._Project.HasLoadedOrAssignedValue == false)))
                {
                    this.SendPropertyChanging();
                    if ((previousValue != null))
                    {
                        // This side is cleared before previousValue.Projects_Project is set to
                        // null; when that setter calls back here, it finds null as the previous
                        // value and does not try to detach again.
                        this._Project.Entity = null;
                        previousValue.Projects_Project = null;
                    }
                    // Setting this side before touching the other side ends the mutual recursion:
                    // value.Projects_Project = this calls value's setter, which calls back
                    // this.Project = value, and that call now sees previousValue == value with a
                    // value already assigned, so it returns.
                    this._Project.Entity = value;
                    if ((value != null))
                    {
                        value.Projects_Project = this;
                        // The related project's key is copied into this project's key field; for a
                        // related project with ProjectID 5 the field becomes 5.
                        this._ProjectID = value.ProjectID;
                    }
                    else
                    {
                        // Clearing the reference writes default(int), which is 0, into the same
                        // field that holds this project's own key.
                        this._ProjectID = default(int);
                    }
                    this.SendPropertyChanged("Project");
                }
            }
        }
        
        /// <summary>
        /// Unique, non-foreign-key side of FK_Projects_Projects, so at most one project refers back
        /// through it.
        /// </summary>
        [Association(Name = "FK_Projects_Projects", Storage = "_Projects_Project", ThisKey = "ProjectID", OtherKey = "ProjectID", IsUnique = true, IsForeignKey = false, DeleteRule = "NO ACTION")]
        public PIProject Projects_Project
        {
            get
            {
                return this._Projects_Project.Entity;
            }
            set
            {
                // Uses the same detach, assign and re-link order as the Project setter, but it
                // never writes a key, because the key lives on the foreign-key side.
                PIProject previousValue = this._Projects_Project.Entity;
                if (((previousValue != value) 
                            || (this._Projects_Project.HasLoadedOrAssignedValue == false)))
                {
                    this.SendPropertyChanging();
                    if ((previousValue != null))
                    {
                        // Cleared before previousValue.Project is set to null, so the callback
                        // from that setter finds no previous value here.
                        this._Projects_Project.Entity = null;
                        previousValue.Project = null;
                    }
                    this._Projects_Project.Entity = value;
                    if ((value != null))
                    {
                        // Sets the other project's foreign-key side, which also copies this
                        // project's ProjectID into that project's key field.
                        value.Project = this;
                    }
                    this.SendPropertyChanged("Projects_Project");
                }
            }
        }
        
        public event PropertyChangingEventHandler PropertyChanging;
        
        public event PropertyChangedEventHandler PropertyChanged;
        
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
        /// Runs when a group enters PIGroups; it raises this project's changing event because the
        /// relationship changes, and then points the group at this project.
        /// </summary>
        private void attach_PIGroups(PIGroup entity)
        {
            this.SendPropertyChanging();
            entity.PIProject = this;
        }
        
        /// <summary>
        /// Runs when a group leaves PIGroups and clears that group's PIProject reference.
        /// </summary>
        private void detach_PIGroups(PIGroup entity)
        {
            this.SendPropertyChanging();
            entity.PIProject = null;
        }
    }

    /// <summary>
    /// Maps to the PIReconstructedImages table; every row may refer to one PIPalette and one
    /// PIPhaseMatrix, each through a nullable integer foreign key.
    /// </summary>
    [Table(Name = "PIReconstructedImages")]
    public class PIReconstructedImage : INotifyPropertyChanging, INotifyPropertyChanged
    {
        private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);

        private int _ReconstructedImageID;

        /// <summary>
        /// Foreign-key field for the phase matrix; the PIPhaseMatrix setter writes it directly,
        /// without going through the property setter and its events.
        /// </summary>
        private System.Nullable<int> _PhaseMatrixID;

        private System.Nullable<double> _LowerBound;

        private System.Nullable<double> _UpperBound;

        private System.Nullable<int> _PaletteID;

        private System.Nullable<double> _StretchX;

        private System.Nullable<double> _StretchY;

        private System.Nullable<int> _OffsetX;

        private System.Nullable<int> _OffsetY;

        /// <summary>
        /// Reference side of FK_PIReconstructedImages_PIPalettes; its key lives in _PaletteID.
        /// </summary>
        private EntityRef<PIPalette> _PIPalette;

        private EntityRef<PIPhaseMatrix> _PIPhaseMatrix;
        
        /// <summary>
        /// Both references start unassigned, so PaletteID and PhaseMatrixID may be set directly
        /// until a related entity is loaded or assigned.
        /// </summary>
        public PIReconstructedImage()
        {
            _PIPalette = default(EntityRef<PIPalette>);
            _PIPhaseMatrix = default(EntityRef<PIPhaseMatrix>);
        }
        
        /// <summary>
        /// Identity key produced by the database and synchronised back on insert; 0 on an unsaved
        /// object.
        /// </summary>
        [Column(Storage="_ReconstructedImageID", AutoSync=AutoSync.OnInsert, DbType="Int NOT NULL IDENTITY", IsPrimaryKey=true, IsDbGenerated=true)]
        public int ReconstructedImageID
        {
            get
            {
                return this._ReconstructedImageID;
            }
            set
            {
                if ((this._ReconstructedImageID != value))
                {
                    this.SendPropertyChanging();
                    this._ReconstructedImageID = value;
                    this.SendPropertyChanged("ReconstructedImageID");
                }
            }
        }
        
        /// <summary>
        /// Can be set directly only while _PIPhaseMatrix holds no loaded or assigned value; after
        /// that, the PIPhaseMatrix reference is the only way to change it.
        /// </summary>
        [Column(Storage="_PhaseMatrixID", DbType="Int")]
        public System.Nullable<int> PhaseMatrixID
        {
            get
            {
                return this._PhaseMatrixID;
            }
            set
            {
                if ((this._PhaseMatrixID != value))
                {
                    // Throws ForeignKeyReferenceAlreadyHasValueException, so the key cannot drift
                    // away from the entity the reference points to.
                    if (this._PIPhaseMatrix.HasLoadedOrAssignedValue)
                    {
                        throw new System.Data.Linq.ForeignKeyReferenceAlreadyHasValueException();
                    }
                    this.SendPropertyChanging();
                    this._PhaseMatrixID = value;
                    this.SendPropertyChanged("PhaseMatrixID");
                }
            }
        }
        
        /// <summary>
        /// The lower and upper bound columns are stored independently; neither setter checks that
        /// LowerBound is not above UpperBound.
        /// </summary>
        [Column(Storage="_LowerBound", DbType="Float")]
        public System.Nullable<double> LowerBound
        {
            get
            {
                return this._LowerBound;
            }
            set
            {
                if ((this._LowerBound != value))
                {
                    this.SendPropertyChanging();
                    this._LowerBound = value;
                    this.SendPropertyChanged("LowerBound");
                }
            }
        }

        [Column(Storage="_UpperBound", DbType="Float")]
        public System.Nullable<double> UpperBound
        {
            get
            {
                return this._UpperBound;
            }
            set
            {
                if ((this._UpperBound != value))
                {
                    this.SendPropertyChanging();
                    this._UpperBound = value;
                    this.SendPropertyChanged("UpperBound");
                }
            }
        }

        /// <summary>
        /// Foreign key for the palette, guarded in the same way as PhaseMatrixID.
        /// </summary>
        [Column(Storage="_PaletteID", DbType="Int")]
        public System.Nullable<int> PaletteID
        {
            get
            {
                return this._PaletteID;
            }
            set
            {
                if ((this._PaletteID != value))
                {
                    // Example: after PIPalette has been assigned a palette with PaletteID 3,
                    // setting PaletteID = 4 throws here, while setting PaletteID = 3 does nothing
                    // because the value is unchanged.
                    if (this._PIPalette.HasLoadedOrAssignedValue)
                    {
                        throw new System.Data.Linq.ForeignKeyReferenceAlreadyHasValueException();
                    }
                    this.SendPropertyChanging();
                    this._PaletteID = value;
                    this.SendPropertyChanged("PaletteID");
                }
            }
        }
        
        [Column(Storage="_StretchX", DbType="Float")]
        public System.Nullable<double> StretchX
        {
            get
            {
                return this._StretchX;
            }
            set
            {
                if ((this._StretchX != value))
                {
                    this.SendPropertyChanging();
                    this._StretchX = value;
                    this.SendPropertyChanged("StretchX");
                }
            }
        }
        
        [Column(Storage="_StretchY", DbType="Float")]
        public System.Nullable<double> StretchY
        {
            get
            {
                return this._StretchY;
            }
            set
            {
                if ((this._StretchY != value))
                {
                    this.SendPropertyChanging();
                    this._StretchY = value;
                    this.SendPropertyChanged("StretchY");
                }
            }
        }
        
        [Column(Storage="_OffsetX", DbType="Int")]
        public System.Nullable<int> OffsetX
        {
            get
            {
                return this._OffsetX;
            }
            set
            {
                if ((this._OffsetX != value))
                {
                    this.SendPropertyChanging();
                    this._OffsetX = value;
                    this.SendPropertyChanged("OffsetX");
                }
            }
        }
        
        [Column(Storage="_OffsetY", DbType="Int")]
        public System.Nullable<int> OffsetY
        {
            get
            {
                return this._OffsetY;
            }
            set
            {
                if ((this._OffsetY != value))
                {
                    this.SendPropertyChanging();
                    this._OffsetY = value;
                    this.SendPropertyChanged("OffsetY");
                }
            }
        }
        
        /// <summary>
        /// Rows match when this PaletteID equals the palette's PaletteID; assigning this property
        /// also keeps the palette's PIReconstructedImages collection and the foreign key in step.
        /// </summary>
        [Association(Name="FK_PIReconstructedImages_PIPalettes", Storage="_PIPalette", ThisKey="PaletteID", OtherKey="PaletteID", IsForeignKey=true)]
        public PIPalette PIPalette
        {
            get
            {
                return this._PIPalette.Entity;
            }
            set
            {
                PIPalette previousValue = this._PIPalette.Entity;
                if (((previousValue != value) 
                            || (this._PIPalette.HasLoadedOrAssignedValue == false)))
                {
                    this.SendPropertyChanging();
                    if ((previousValue != null))
                    {
                        // The reference is cleared before the old palette's collection is changed,
                        // so if that collection calls back into this setter, the check sees null
                        // as the previous value and the removal is not repeated.
                        this._PIPalette.Entity = null;
                        previousValue.PIReconstructedImages.Remove(this);
                    }
                    this._PIPalette.Entity = value;
                    if ((value != null))
                    {
                        // Adding to the new palette's collection keeps the reverse side in step;
                        // this side is already set, so a callback into this setter finds an equal,
                        // assigned value and returns.
                        value.PIReconstructedImages.Add(this);
                        // The key is copied from the related object as it is now; for an unsaved
                        // palette this is whatever its PaletteID holds at that moment.
                        this._PaletteID = value.PaletteID;
                    }
                    else
                    {
                        // Assigning null clears the foreign key to a null int?, not 0, because the
                        // column is nullable.
                        this._PaletteID = default(Nullable<int>);
                    }
                    this.SendPropertyChanged("PIPalette");
                }
            }
        }
        
        /// <summary>
        /// Follows the palette pattern, linking through PhaseMatrixID and the phase matrix's
        /// PIReconstructedImages collection.
        /// </summary>
        [Association(Name="FK_PIReconstructedImages_PIPhaseMatrix1", Storage="_PIPhaseMatrix", ThisKey="PhaseMatrixID", OtherKey="PhaseMatrixID", IsForeignKey=true)]
        public PIPhaseMatrix PIPhaseMatrix
        {
            get
            {
                return this._PIPhaseMatrix.Entity;
            }
            set
            {
                PIPhaseMatrix previousValue = this._PIPhaseMatrix.Entity;
                if (((previousValue != value) 
                            || (this._PIPhaseMatrix.HasLoadedOrAssignedValue == false)))
                {
                    this.SendPropertyChanging();
                    if ((previousValue != null))
                    {
                        // The reference is cleared first, so any callback from the old matrix's
                        // collection finds no previous value here.
                        this._PIPhaseMatrix.Entity = null;
                        previousValue.PIReconstructedImages.Remove(this);
                    }
                    this._PIPhaseMatrix.Entity = value;
                    if ((value != null))
                    {
                        value.PIReconstructedImages.Add(this);
                        // The matrix's PhaseMatrixID is copied into the private field directly,
                        // which bypasses the throwing guard in the PhaseMatrixID setter and its
                        // events.
                        this._PhaseMatrixID = value.PhaseMatrixID;
                    }
                    else
                    {
                        // Clearing the reference leaves PhaseMatrixID null, so the row refers to
                        // no matrix.
                        this._PhaseMatrixID = default(Nullable<int>);
                    }
                    this.SendPropertyChanged("PIPhaseMatrix");
                }
            }
        }
        
        public event PropertyChangingEventHandler PropertyChanging;
        
        public event PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// Each of the three classes has its own copy of this helper and its own static empty-name
        /// arguments; the classes share no state.
        /// </summary>
        protected virtual void SendPropertyChanging()
        {
            if ((this.PropertyChanging != null))
            {
                this.PropertyChanging(this, emptyChangingEventArgs);
            }
        }
        
        /// <summary>
        /// Sends the CLR property name, for example "PIPhaseMatrix" for a reference change, not the
        /// storage field name.
        /// </summary>
        protected virtual void SendPropertyChanged(String propertyName)
        {
            if ((this.PropertyChanged != null))
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
