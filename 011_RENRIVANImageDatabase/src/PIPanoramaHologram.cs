/*
 * Maps rows of the PIPanoramaHolograms table. Each row links one panorama to one hologram through
 * two non-null integer keys beside its own identity key. Each side is an EntityRef whose setter
 * updates the reference, the other entity's PIPanoramaHolograms collection and the matching key
 * together. Once a reference has been loaded or assigned, its key can no longer be set directly.
 * Scalar setters raise the changing and changed events only on a real change.
 */
namespace RENRIVAN.ImageDatabase
{
    using System;
    using System.ComponentModel;
    using System.Data;
    using System.Data.Linq;
    using System.Data.Linq.Mapping;

    [global::System.Data.Linq.Mapping.TableAttribute(Name="PIPanoramaHolograms")]
    public class PIPanoramaHologram : INotifyPropertyChanging, INotifyPropertyChanged
    {
        /// <summary>
        /// One shared empty-name argument for every PropertyChanging notification.
        /// </summary>
        private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);

        /// <summary>
        /// Identity key assigned by the database and read back on insert.
        /// </summary>
        private int _PanoramaHologramID;

        /// <summary>
        /// Neither key is nullable, so a link not yet attached carries 0 in both.
        /// </summary>
        private int _PanoramaID;

        private int _HologramID;

        private EntityRef<PIHologram> _PIHologram;

        private EntityRef<PIPanorama> _PIPanorama;

        /// <summary>
        /// Both references start empty and unloaded, so their first assignment always goes through.
        /// </summary>
        public PIPanoramaHologram()
        {
            this._PIHologram = default(EntityRef<PIHologram>);
            this._PIPanorama = default(EntityRef<PIPanorama>);
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_PanoramaHologramID", AutoSync=AutoSync.OnInsert, DbType="Int NOT NULL IDENTITY", IsPrimaryKey=true, IsDbGenerated=true)]
        public int PanoramaHologramID
        {
            get
            {
                return this._PanoramaHologramID;
            }
            set
            {
                if ((this._PanoramaHologramID != value))
                {
                    this.SendPropertyChanging();
                    this._PanoramaHologramID = value;
                    this.SendPropertyChanged("PanoramaHologramID");
                }
            }
        }
        
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_PanoramaID", DbType="Int NOT NULL")]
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
                    // Once the panorama reference is loaded or assigned, a differing PanoramaID
                    // throws rather than leaving key and reference out of step.
                    if (this._PIPanorama.HasLoadedOrAssignedValue)
                    {
                        throw new System.Data.Linq.ForeignKeyReferenceAlreadyHasValueException();
                    }
                    this.SendPropertyChanging();
                    this._PanoramaID = value;
                    this.SendPropertyChanged("PanoramaID");
                }
            }
        }
        
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_HologramID", DbType="Int NOT NULL")]
        public int HologramID
        {
            get
            {
                return this._HologramID;
            }
            set
            {
                if ((this._HologramID != value))
                {
                    // Same guard for the hologram side: with PIHologram set, only the reference
                    // may change HologramID.
                    if (this._PIHologram.HasLoadedOrAssignedValue)
                    {
                        throw new System.Data.Linq.ForeignKeyReferenceAlreadyHasValueException();
                    }
                    this.SendPropertyChanging();
                    this._HologramID = value;
                    this.SendPropertyChanged("HologramID");
                }
            }
        }
        
        [global::System.Data.Linq.Mapping.AssociationAttribute(Name="FK_PIPanoramaHolograms_PIHolograms", Storage="_PIHologram", ThisKey="HologramID", OtherKey="HologramID", IsForeignKey=true)]
        public PIHologram PIHologram
        {
            get
            {
                return this._PIHologram.Entity;
            }
            set
            {
                PIHologram previousValue = this._PIHologram.Entity;
                // The update runs on a different hologram, or on the first assignment, even of
                // null, to an untouched reference.
                if (((previousValue != value) 
                            || (this._PIHologram.HasLoadedOrAssignedValue == false)))
                {
                    this.SendPropertyChanging();
                    if ((previousValue != null))
                    {
                        // Clearing the reference first means a call back into this setter with
                        // null, made while the old hologram's collection drops this link, finds
                        // nothing to do.
                        this._PIHologram.Entity = null;
                        previousValue.PIPanoramaHolograms.Remove(this);
                    }
                    this._PIHologram.Entity = value;
                    if ((value != null))
                    {
                        // The reference is already stored when the hologram's collection is told,
                        // then HologramID copies that hologram's key.
                        value.PIPanoramaHolograms.Add(this);
                        this._HologramID = value.HologramID;
                    }
                    else
                    {
                        // Detaching sets HologramID to 0, the int default, because the key cannot
                        // hold null.
                        this._HologramID = default(int);
                    }
                    this.SendPropertyChanged("PIHologram");
                }
            }
        }
        
        [global::System.Data.Linq.Mapping.AssociationAttribute(Name="FK_PIPanoramaHolograms_PIPanoramas", Storage="_PIPanorama", ThisKey="PanoramaID", OtherKey="PanoramaID", IsForeignKey=true)]
        public PIPanorama PIPanorama
        {
            get
            {
                return this._PIPanorama.Entity;
            }
            set
            {
                PIPanorama previousValue = this._PIPanorama.Entity;
                // Same sequence as PIHologram; both ends of this side, including PIPanorama's
                // collection callbacks, take part.
                if (((previousValue != value) 
                            || (this._PIPanorama.HasLoadedOrAssignedValue == false)))
                {
                    this.SendPropertyChanging();
                    if ((previousValue != null))
                    {
                        this._PIPanorama.Entity = null;
                        previousValue.PIPanoramaHolograms.Remove(this);
                    }
                    // Example: link.PIPanorama = p stores p, then p.PIPanoramaHolograms.Add(link)
                    // runs p's attach callback. That callback sets link.PIPanorama = p again,
                    // which now matches and stops. PanoramaID then copies p's key, say 12.
                    this._PIPanorama.Entity = value;
                    if ((value != null))
                    {
                        value.PIPanoramaHolograms.Add(this);
                        this._PanoramaID = value.PanoramaID;
                    }
                    else
                    {
                        // A null panorama resets PanoramaID to 0, since the key is a non-nullable
                        // int.
                        this._PanoramaID = default(int);
                    }
                    this.SendPropertyChanged("PIPanorama");
                }
            }
        }

        public event PropertyChangingEventHandler PropertyChanging;

        public event PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// Called before every write with the shared empty-name argument; skipped when nothing
        /// listens.
        /// </summary>
        protected virtual void SendPropertyChanging()
        {
            if ((this.PropertyChanging != null))
            {
                this.PropertyChanging(this, emptyChangingEventArgs);
            }
        }
        
        /// <summary>
        /// Called after the write with the property's name.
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
