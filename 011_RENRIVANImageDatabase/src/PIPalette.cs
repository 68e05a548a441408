/*
 * Maps rows of the PIPalettes table to change-tracked LINQ to SQL objects. A palette exposes its
 * items and reconstructed images as child collections. It also has a one-to-one link to another
 * palette that joins PaletteID to PaletteID. Every setter first compares the new value, and only
 * when it differs raises PropertyChanging before the write and PropertyChanged after it, which is
 * how a DataContext sees what to save. The two self-reference properties call each other's setters
 * to keep both ends paired. The child collections call back into each child on add and remove so
 * its back-reference follows membership.
 */
namespace RENRIVAN.ImageDatabase
{
    using System;
    using System.ComponentModel;
    using System.Data;
    using System.Data.Linq;
    using System.Data.Linq.Mapping;

    [global::System.Data.Linq.Mapping.TableAttribute(Name="PIPalettes")]
    public class PIPalette : INotifyPropertyChanging, INotifyPropertyChanged
    {
        
        /// <summary>
        /// One shared argument object with an empty property name, reused by every PropertyChanging
        /// notification on every palette instead of allocating a new one; listeners learn only that
        /// something on the object is about to change, not what.
        /// </summary>
        private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);
        
        private int _PaletteID;

        private System.Nullable<short> _Common;

        private string _Name;

        /// <summary>
        /// Child items whose PaletteID matches this palette; adding to or removing from this set
        /// runs attach_PIPaletteItems or detach_PIPaletteItems.
        /// </summary>
        private EntitySet<PIPaletteItem> _PIPaletteItems;

        /// <summary>
        /// Holds the palette that PaletteID points at; whether it has been loaded or assigned
        /// decides if PaletteID may still be set directly.
        /// </summary>
        private EntityRef<PIPalette> _Palette;

        private EntityRef<PIPalette> _PIPalettes_PIPalette;

        private EntitySet<PIReconstructedImage> _PIReconstructedImages;
        
        public PIPalette()
        {
            // Both sets get add and remove callbacks, so putting a child into a set or taking it
            // out also rewrites the child's own reference; the two EntityRef fields start empty
            // and not yet loaded.
            this._PIPaletteItems = new EntitySet<PIPaletteItem>(new Action<PIPaletteItem>(this.attach_PIPaletteItems), new Action<PIPaletteItem>(this.detach_PIPaletteItems));
            this._Palette = default(EntityRef<PIPalette>);
            this._PIPalettes_PIPalette = default(EntityRef<PIPalette>);
            this._PIReconstructedImages = new EntitySet<PIReconstructedImage>(new Action<PIReconstructedImage>(this.attach_PIReconstructedImages), new Action<PIReconstructedImage>(this.detach_PIReconstructedImages));
        }
        
        /// <summary>
        /// Primary key filled by the database identity column and read back after insert because of
        /// AutoSync.OnInsert, so a new palette reads 0 until it has been submitted.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_PaletteID", AutoSync=AutoSync.OnInsert, DbType="Int NOT NULL IDENTITY", IsPrimaryKey=true, IsDbGenerated=true)]
        public int PaletteID
        {
            get
            {
                return this._PaletteID;
            }
            set
            {
                if ((this._PaletteID != value))
                {
                    // PaletteID is also the key of the Palette association, so once that reference
                    // is loaded or assigned, a differing number throws instead of letting key and
                    // reference drift apart; assigning the same value never reaches this check.
                    if (this._Palette.HasLoadedOrAssignedValue)
                    {
                        throw new System.Data.Linq.ForeignKeyReferenceAlreadyHasValueException();
                    }
                    this.SendPropertyChanging();
                    this._PaletteID = value;
                    this.SendPropertyChanged("PaletteID");
                }
            }
        }
        
        /// <summary>
        /// Nullable small integer, so null or any value from -32768 to 32767 fits; assigning null
        /// over null raises no event because the lifted != treats two nulls as equal.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Common", DbType="SmallInt")]
        public System.Nullable<short> Common
        {
            get
            {
                return this._Common;
            }
            set
            {
                if ((this._Common != value))
                {
                    this.SendPropertyChanging();
                    this._Common = value;
                    this.SendPropertyChanged("Common");
                }
            }
        }
        
        /// <summary>
        /// Compared with the string != operator, which is case-sensitive value equality: changing
        /// "Blue" to "blue" raises both events, while assigning an equal copy raises none.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Name", DbType="NVarChar(50)")]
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
        
        /// <summary>
        /// Items whose PaletteID equals this palette's key; NO ACTION means the database rejects
        /// deleting a palette row while items still refer to it.
        /// </summary>
        [global::System.Data.Linq.Mapping.AssociationAttribute(Name="FK_PIPaletteItem_PIPalettes", Storage="_PIPaletteItems", ThisKey="PaletteID", OtherKey="PaletteID", DeleteRule="NO ACTION")]
        public EntitySet<PIPaletteItem> PIPaletteItems
        {
            get
            {
                return this._PIPaletteItems;
            }
            set
            {
                // Assign loads the given entities into the existing set instead of replacing the
                // field, so the callbacks wired in the constructor stay attached.
                this._PIPaletteItems.Assign(value);
            }
        }
        
        /// <summary>
        /// Foreign-key side of the self-association; it sets PaletteID from the palette it points
        /// at.
        /// </summary>
        [global::System.Data.Linq.Mapping.AssociationAttribute(Name="FK_PIPalettes_PIPalettes", Storage="_Palette", ThisKey="PaletteID", OtherKey="PaletteID", IsForeignKey=true)]
        public PIPalette Palette
        {
            get
            {
                return this._Palette.Entity;
            }
            set
            {
                PIPalette previousValue = this._Palette.Entity;
                // The write runs when the target differs or when the reference has never been
                // loaded or assigned, so even a first assignment of null marks the reference as
                // assigned.
                if (((previousValue != value) 
                            || (this._Palette.HasLoadedOrAssignedValue == false)))
                {
                    this.SendPropertyChanging();
                    if ((previousValue != null))
                    {
                        // Clearing the field before telling the old partner ends the mutual calls:
                        // the partner's PIPalettes_PIPalette setter calls back Palette = null,
                        // finds the previous value already null and the reference assigned, and
                        // does nothing.
                        this._Palette.Entity = null;
                        previousValue.PIPalettes_PIPalette = null;
                    }
                    // The new target is stored before its reverse side is set. Example: a.Palette
                    // = b stores b and then runs b.PIPalettes_PIPalette = a. That setter calls
                    // a.Palette = b, which now matches and stops.
                    this._Palette.Entity = value;
                    if ((value != null))
                    {
                        value.PIPalettes_PIPalette = this;
                        // The key field is written directly, bypassing the guard in the PaletteID
                        // setter; a null target resets it to 0.
                        this._PaletteID = value.PaletteID;
                    }
                    else
                    {
                        this._PaletteID = default(int);
                    }
                    this.SendPropertyChanged("Palette");
                }
            }
        }
        
        /// <summary>
        /// Reverse, unique side of the same self-association: it points at the palette whose
        /// Palette refers back here and holds no key of its own.
        /// </summary>
        [global::System.Data.Linq.Mapping.AssociationAttribute(Name="FK_PIPalettes_PIPalettes", Storage="_PIPalettes_PIPalette", ThisKey="PaletteID", OtherKey="PaletteID", IsUnique=true, IsForeignKey=false, DeleteRule="NO ACTION")]
        public PIPalette PIPalettes_PIPalette
        {
            get
            {
                return this._PIPalettes_PIPalette.Entity;
            }
            set
            {
                PIPalette previousValue = this._PIPalettes_PIPalette.Entity;
                if (((previousValue != value)
                            || (this._PIPalettes_PIPalette.HasLoadedOrAssignedValue == false)))
                {
                    this.SendPropertyChanging();
                    // Mirrors the Palette setter: clearing before notifying the old partner, and
                    // storing before calling value.Palette, keep the calls between the two setters
                    // to one round trip; no key is copied because this side has none.
                    if ((previousValue != null))
                    {
                        this._PIPalettes_PIPalette.Entity = null;
                        previousValue.Palette = null;
                    }
                    this._PIPalettes_PIPalette.Entity = value;
                    if ((value != null))
                    {
                        value.Palette = this;
                    }
                    this.SendPropertyChanged("PIPalettes_PIPalette");
                }
            }
        }
        
        [global::System.Data.Linq.Mapping.AssociationAttribute(Name="FK_PIReconstructedImages_PIPalettes", Storage="_PIReconstructedImages", ThisKey="PaletteID", OtherKey="PaletteID", DeleteRule="NO ACTION")]
        public EntitySet<PIReconstructedImage> PIReconstructedImages
        {
            get
            {
                return this._PIReconstructedImages;
            }
            set
            {
                this._PIReconstructedImages.Assign(value);
            }
        }
        
        public event PropertyChangingEventHandler PropertyChanging;
        
        public event PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// Does nothing when no listener is subscribed.
        /// </summary>
        protected virtual void SendPropertyChanging()
        {
            if ((this.PropertyChanging != null))
            {
                this.PropertyChanging(this, emptyChangingEventArgs);
            }
        }
        
        /// <summary>
        /// Raised after the field is written, with the property name in a fresh argument object
        /// each time.
        /// </summary>
        protected virtual void SendPropertyChanged(String propertyName)
        {
            if ((this.PropertyChanged != null))
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        
        /// <summary>
        /// Runs when an item is added to PIPaletteItems: the palette raises PropertyChanging, then
        /// the item's PIPalette is pointed at this palette.
        /// </summary>
        private void attach_PIPaletteItems(PIPaletteItem entity)
        {
            this.SendPropertyChanging();
            entity.PIPalette = this;
        }
        
        /// <summary>
        /// Runs when an item leaves the set; the item's PIPalette is set to null.
        /// </summary>
        private void detach_PIPaletteItems(PIPaletteItem entity)
        {
            this.SendPropertyChanging();
            entity.PIPalette = null;
        }
        
        /// <summary>
        /// Same pairing for reconstructed images: an image's PIPalette follows it into and out of
        /// this palette's set.
        /// </summary>
        private void attach_PIReconstructedImages(PIReconstructedImage entity)
        {
            this.SendPropertyChanging();
            entity.PIPalette = this;
        }
        
        private void detach_PIReconstructedImages(PIReconstructedImage entity)
        {
            this.SendPropertyChanging();
            entity.PIPalette = null;
        }
    }
}
