/*
 * Maps one row of PISegmentationResults for LINQ to SQL, holding counts and measures keyed by
 * SegmentationID. That key is also the foreign key to a PISegmentation and, through a one-to-one
 * association of the table with itself, to another PISegmentationResult. Setters follow the
 * compare, PropertyChanging, store, PropertyChanged pattern. The two foreign-key reference
 * setters, Segmentation and PISegmentation, each write SegmentationID directly, so whichever is
 * assigned last decides the key. Segmentation and PISegmentationResults_PISegmentationResult are
 * the two ends of one link, and each setter updates the other end, relying on the unchanged-value
 * guard to end the mutual calls.
 */
using RENRIVAN.Common;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Data.SqlServerCe;
using System.Windows.Forms;

namespace RENRIVAN.ImageDatabase
{
    [Table(Name = "PISegmentationResults")]
    public class PISegmentationResult : INotifyPropertyChanging, INotifyPropertyChanged
    {
        private int _SegmentationID;

        private int? _NumberOfCells;

        private double? _Confluency;

        private double? _TotPhaseShift;

        private int? _NbrOfEdgeCells;

        /// <summary>
        /// Reference for the foreign-key end of the self association; its target's SegmentationID
        /// becomes this row's key.
        /// </summary>
        private EntityRef<PISegmentationResult> _Segmentation;

        /// <summary>
        /// Reference for the other end of that same association, marked unique, so at most one
        /// result points back here; this end holds no key of its own.
        /// </summary>
        private EntityRef<PISegmentationResult> _PISegmentationResults_PISegmentationResult;

        /// <summary>
        /// Reference to the owning segmentation, also joined on SegmentationID.
        /// </summary>
        private EntityRef<PISegmentation> _PISegmentation;

        public PISegmentationResult()
        {
            this._Segmentation = default(EntityRef<PISegmentationResult>);
            this._PISegmentationResults_PISegmentationResult = default(EntityRef<PISegmentationResult>);
            this._PISegmentation = default(EntityRef<PISegmentation>);
        }

        /// <summary>
        /// Not generated by the database: the key comes from whatever this is set to, or from an
        /// assigned Segmentation or PISegmentation.
        /// </summary>
        [Column(Storage = "_SegmentationID", DbType = "Int NOT NULL", IsPrimaryKey = true)]
        public int SegmentationID
        {
            get
            {
                return this._SegmentationID;
            }
            set
            {
                if (this._SegmentationID != value)
                {
                    // The key is shared by two references, so it may be edited directly only while
                    // neither has been loaded or assigned; otherwise the key and a reference could
                    // name different segmentations.
                    if (this._Segmentation.HasLoadedOrAssignedValue || this._PISegmentation.HasLoadedOrAssignedValue)
                    {
                        throw new ForeignKeyReferenceAlreadyHasValueException();
                    }
                    this.SendPropertyChanging();
                    this._SegmentationID = value;
                    this.SendPropertyChanged("SegmentationID");
                }
            }
        }

        [Column(Storage = "_NumberOfCells", DbType = "Int")]
        public int? NumberOfCells
        {
            get
            {
                return this._NumberOfCells;
            }
            set
            {
                if (this._NumberOfCells != value)
                {
                    this.SendPropertyChanging();
                    this._NumberOfCells = value;
                    this.SendPropertyChanged("NumberOfCells");
                }
            }
        }

        [Column(Storage = "_Confluency", DbType = "Float")]
        public double? Confluency
        {
            get
            {
                return this._Confluency;
            }
            set
            {
                if (this._Confluency != value)
                {
                    this.SendPropertyChanging();
                    this._Confluency = value;
                    this.SendPropertyChanged("Confluency");
                }
            }
        }

        [Column(Storage = "_TotPhaseShift", DbType = "Float")]
        public double? TotPhaseShift
        {
            get
            {
                return this._TotPhaseShift;
            }
            set
            {
                if (this._TotPhaseShift != value)
                {
                    this.SendPropertyChanging();
                    this._TotPhaseShift = value;
                    this.SendPropertyChanged("TotPhaseShift");
                }
            }
        }

        [Column(Storage = "_NbrOfEdgeCells", DbType = "Int")]
        public int? NbrOfEdgeCells
        {
            get
            {
                return this._NbrOfEdgeCells;
            }
            set
            {
                if (this._NbrOfEdgeCells != value)
                {
                    this.SendPropertyChanging();
                    this._NbrOfEdgeCells = value;
                    this.SendPropertyChanged("NbrOfEdgeCells");
                }
            }
        }

        [Association(Name = "FK_PISegmentationResults_PISegmentationResults", Storage = "_Segmentation", ThisKey = "SegmentationID", OtherKey = "SegmentationID", IsForeignKey = true)]
        public PISegmentationResult Segmentation
        {
            get
            {
                return this._Segmentation.Entity;
            }
            set
            {
                PISegmentationResult previousValue = this._Segmentation.Entity;
                // Also runs when the value is the same but nothing was assigned yet, so the first
                // assignment marks the reference as assigned.
                if (previousValue != value || !this._Segmentation.HasLoadedOrAssignedValue)
                {
                    this.SendPropertyChanging();
                    if (previousValue != null)
                    {
                        this._Segmentation.Entity = null;
                        // Clearing the old target's inverse makes it call Segmentation = null on
                        // this object, which does nothing because the reference was emptied on the
                        // line before.
                        previousValue.PISegmentationResults_PISegmentationResult = null;
                    }
                    this._Segmentation.Entity = value;
                    if (value != null)
                    {
                        // Trace for A.Segmentation = B: A's reference becomes B, then B's inverse
                        // becomes A, and that setter calls A.Segmentation = B again, which finds
                        // no change and returns; after that, A's key takes B's SegmentationID.
                        value.PISegmentationResults_PISegmentationResult = this;
                        this._SegmentationID = value.SegmentationID;
                    }
                    else
                    {
                        // The key is a non-nullable int, so detaching resets it to 0 rather than
                        // null.
                        this._SegmentationID = 0;
                    }
                    this.SendPropertyChanged("Segmentation");
                }
            }
        }

        [Association(Name = "FK_PISegmentationResults_PISegmentationResults", Storage = "_PISegmentationResults_PISegmentationResult", ThisKey = "SegmentationID", OtherKey = "SegmentationID", IsUnique = true, IsForeignKey = false, DeleteRule = "NO ACTION")]
        public PISegmentationResult PISegmentationResults_PISegmentationResult
        {
            get
            {
                return this._PISegmentationResults_PISegmentationResult.Entity;
            }
            set
            {
                PISegmentationResult previousValue = this._PISegmentationResults_PISegmentationResult.Entity;
                if (previousValue != value || !this._PISegmentationResults_PISegmentationResult.HasLoadedOrAssignedValue)
                {
                    this.SendPropertyChanging();
                    if (previousValue != null)
                    {
                        this._PISegmentationResults_PISegmentationResult.Entity = null;
                        // The previous target's Segmentation setter then tries to clear this
                        // inverse again, which is a no-op because it is already null.
                        previousValue.Segmentation = null;
                    }
                    this._PISegmentationResults_PISegmentationResult.Entity = value;
                    if (value != null)
                    {
                        // Makes value the foreign-key end; that setter also copies this object's
                        // SegmentationID into value, so this side never changes its own key.
                        value.Segmentation = this;
                    }
                    this.SendPropertyChanged("PISegmentationResults_PISegmentationResult");
                }
            }
        }

        [Association(Name = "FK_SegmentationResults_PISegmentations", Storage = "_PISegmentation", ThisKey = "SegmentationID", OtherKey = "SegmentationID", IsForeignKey = true)]
        public PISegmentation PISegmentation
        {
            get
            {
                return this._PISegmentation.Entity;
            }
            set
            {
                PISegmentation previousValue = this._PISegmentation.Entity;
                if ((previousValue != value) || !this._PISegmentation.HasLoadedOrAssignedValue)
                {
                    this.SendPropertyChanging();
                    if (previousValue != null)
                    {
                        this._PISegmentation.Entity = null;
                        // Unlinks the old segmentation's one-to-one result before the new one is
                        // attached.
                        previousValue.PISegmentationResult = null;
                    }
                    this._PISegmentation.Entity = value;
                    if (value != null)
                    {
                        value.PISegmentationResult = this;
                        // Written to the field, bypassing the SegmentationID setter, which would
                        // throw now that a reference is assigned; this overwrites any key copied
                        // earlier from Segmentation.
                        this._SegmentationID = value.SegmentationID;
                    }
                    else
                    {
                        // As with Segmentation, clearing the reference leaves the key at 0.
                        this._SegmentationID = 0;
                    }
                    this.SendPropertyChanged("PISegmentation");
                }
            }
        }

        public event PropertyChangingEventHandler PropertyChanging;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised with the shared nameless args before any field changes, so listeners can still
        /// see the old values.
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
        /// One instance serves all objects, since its empty property name never varies.
        /// </summary>
        private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(string.Empty);
    }
}
