/*
 * Maps one row of the PIReconstructs table to an object for LINQ to SQL. It holds nullable
 * reconstruction settings and links the row to one PIHologram and to many PIPhaseMatrix rows.
 * Every setter compares the new value with the stored one and, only on a change, raises
 * PropertyChanging, stores the value, then raises PropertyChanged, which lets a DataContext track
 * edits. The hologram link is kept in two places, the HologramID key and the PIHologram reference.
 * The reference setter keeps both, plus the hologram's own PIReconstructs collection, in step,
 * while the key setter refuses to run once the reference is set.
 */
using RENRIVAN.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Data.SqlServerCe;
using System.Windows.Forms;

namespace RENRIVAN.ImageDatabase
{
    [Table(Name = "PIReconstructs")]
    public class PIReconstruct : INotifyPropertyChanging, INotifyPropertyChanged
    {
        private int _ReconstructID;

        private int? _HologramID;

        private double? _Magnification;

        private short? _AutoFocus;

        private double? _FocalDistance;

        private short? _AutoCutting;

        private int? _CutX;

        private int? _CutY;

        private double? _RelativeCutSize;

        /// <summary>
        /// Child phase matrices; the constructor wires this set's add and remove callbacks so that
        /// each matrix's back reference follows its membership.
        /// </summary>
        private EntitySet<PIPhaseMatrix> _PIPhaseMatrixes;

        /// <summary>
        /// Holder for the parent hologram; its default state means nothing is loaded or assigned
        /// yet, which is what lets HologramID be set freely.
        /// </summary>
        private EntityRef<PIHologram> _PIHologram;

        public PIReconstruct()
        {
            // Adding a matrix to this set runs attach_PIPhaseMatrixes and removing one runs
            // detach_PIPhaseMatrixes, so both sides of the link change together.
            this._PIPhaseMatrixes = new EntitySet<PIPhaseMatrix>(new Action<PIPhaseMatrix>(this.attach_PIPhaseMatrixes), new Action<PIPhaseMatrix>(this.detach_PIPhaseMatrixes));
            this._PIHologram = default(EntityRef<PIHologram>);
        }

        /// <summary>
        /// The database assigns this identity value, and with AutoSync.OnInsert LINQ to SQL reads
        /// it back into the property after the row is inserted, so a new object holds 0 until then.
        /// </summary>
        [Column(Storage = "_ReconstructID", AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY", IsPrimaryKey = true, IsDbGenerated = true)]
        public int ReconstructID
        {
            get
            {
                return this._ReconstructID;
            }
            set
            {
                if (this._ReconstructID != value)
                {
                    this.SendPropertyChanging();
                    this._ReconstructID = value;
                    this.SendPropertyChanged("ReconstructID");
                }
            }
        }

        [Column(Storage = "_HologramID", DbType = "Int")]
        public int? HologramID
        {
            get
            {
                return this._HologramID;
            }
            set
            {
                // Lifted comparison: null and 0 are not equal, so going from null to 0 counts as
                // a change.
                if (this._HologramID != value)
                {
                    // Once the PIHologram reference is loaded or assigned, changing only the key
                    // would let the two disagree, so from then on the key must be changed by
                    // assigning PIHologram instead.
                    if (this._PIHologram.HasLoadedOrAssignedValue)
                    {
                        throw new ForeignKeyReferenceAlreadyHasValueException();
                    }
                    this.SendPropertyChanging();
                    this._HologramID = value;
                    this.SendPropertyChanged("HologramID");
                }
            }
        }

        [Column(Storage = "_Magnification", DbType = "Float")]
        public double? Magnification
        {
            get
            {
                return this._Magnification;
            }
            set
            {
                if (this._Magnification != value)
                {
                    this.SendPropertyChanging();
                    this._Magnification = value;
                    this.SendPropertyChanged("Magnification");
                }
            }
        }

        [Column(Storage = "_AutoFocus", DbType = "SmallInt")]
        public short? AutoFocus
        {
            get
            {
                return this._AutoFocus;
            }
            set
            {
                if (this._AutoFocus != value)
                {
                    this.SendPropertyChanging();
                    this._AutoFocus = value;
                    this.SendPropertyChanged("AutoFocus");
                }
            }
        }

        [Column(Storage = "_FocalDistance", DbType = "Float")]
        public double? FocalDistance
        {
            get
            {
                return this._FocalDistance;
            }
            set
            {
                if (this._FocalDistance != value)
                {
                    this.SendPropertyChanging();
                    this._FocalDistance = value;
                    this.SendPropertyChanged("FocalDistance");
                }
            }
        }

        [Column(Storage = "_AutoCutting", DbType = "SmallInt")]
        public short? AutoCutting
        {
            get
            {
                return this._AutoCutting;
            }
            set
            {
                if (this._AutoCutting != value)
                {
                    this.SendPropertyChanging();
                    this._AutoCutting = value;
                    this.SendPropertyChanged("AutoCutting");
                }
            }
        }

        [Column(Storage = "_CutX", DbType = "Int")]
        public int? CutX
        {
            get
            {
                return this._CutX;
            }
            set
            {
                if (this._CutX != value)
                {
                    this.SendPropertyChanging();
                    this._CutX = value;
                    this.SendPropertyChanged("CutX");
                }
            }
        }

        [Column(Storage = "_CutY", DbType = "Int")]
        public int? CutY
        {
            get
            {
                return this._CutY;
            }
            set
            {
                if (this._CutY != value)
                {
                    this.SendPropertyChanging();
                    this._CutY = value;
                    this.SendPropertyChanged("CutY");
                }
            }
        }

        [Column(Storage = "_RelativeCutSize", DbType = "Float")]
        public double? RelativeCutSize
        {
            get
            {
                return this._RelativeCutSize;
            }
            set
            {
                if (this._RelativeCutSize != value)
                {
                    this.SendPropertyChanging();
                    this._RelativeCutSize = value;
                    this.SendPropertyChanged("RelativeCutSize");
                }
            }
        }

        [Association(Name = "FK_PIPhaseMatrix_PIReconstructs", Storage = "_PIPhaseMatrixes", ThisKey = "ReconstructID", OtherKey = "ReconstructID", DeleteRule = "NO ACTION")]
        public EntitySet<PIPhaseMatrix> PIPhaseMatrixes
        {
            get
            {
                return this._PIPhaseMatrixes;
            }
            set
            {
                // Assign replaces the set's contents with the given matrices, so each removed one
                // goes through the detach callback and each added one through the attach callback.
                this._PIPhaseMatrixes.Assign(value);
            }
        }

        [Association(Name = "FK_PIReconstructs_PIHolograms", Storage = "_PIHologram", ThisKey = "HologramID", OtherKey = "HologramID", IsForeignKey = true)]
        public PIHologram PIHologram
        {
            get
            {
                return this._PIHologram.Entity;
            }
            set
            {
                PIHologram previousValue = this._PIHologram.Entity;
                // Runs on a real change, and also on the first assignment even of the same value
                // (such as null), so that the reference becomes marked as assigned.
                if (previousValue != value || !this._PIHologram.HasLoadedOrAssignedValue)
                {
                    this.SendPropertyChanging();
                    if (previousValue != null)
                    {
                        // The reference is cleared before this object leaves the old hologram's
                        // collection, so if that removal calls back into this setter with null,
                        // the guard above finds no change and stops.
                        this._PIHologram.Entity = null;
                        previousValue.PIReconstructs.Remove(this);
                    }
                    // Stored before joining the new hologram's collection for the same reason: a
                    // callback that assigns this same hologram again is a no-op.
                    this._PIHologram.Entity = value;
                    if (value != null)
                    {
                        value.PIReconstructs.Add(this);
                        // Written to the field rather than through the HologramID property,
                        // because that setter would now throw since the reference is assigned; for
                        // a hologram with ID 9 the key becomes 9.
                        this._HologramID = value.HologramID;
                    }
                    else
                    {
                        // Detaching leaves the foreign key null, so the row is saved with no
                        // hologram.
                        this._HologramID = null;
                    }
                    this.SendPropertyChanged("PIHologram");
                }
            }
        }

        public event PropertyChangingEventHandler PropertyChanging;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// PropertyChanging carries no property name, so one shared args object serves every call;
        /// it fires before the field changes so a tracker can record the original value first.
        /// </summary>
        protected virtual void SendPropertyChanging()
        {
            if (this.PropertyChanging != null)
            {
                this.PropertyChanging(this, emptyChangingEventArgs);
            }
        }

        protected virtual void SendPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Called by the set when a matrix is added: this object raises PropertyChanging, and the
        /// matrix's PIReconstruct reference is pointed here.
        /// </summary>
        private void attach_PIPhaseMatrixes(PIPhaseMatrix entity)
        {
            this.SendPropertyChanging();
            entity.PIReconstruct = this;
        }

        /// <summary>
        /// Called by the set when a matrix is removed; the matrix's reference to this reconstruct
        /// is cleared.
        /// </summary>
        private void detach_PIPhaseMatrixes(PIPhaseMatrix entity)
        {
            this.SendPropertyChanging();
            entity.PIReconstruct = null;
        }

        private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(string.Empty);
    }
}
