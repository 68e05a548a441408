/*
 * Maps one row of the PIFrames table for LINQ to SQL and links it into a parent/child graph. Each
 * frame belongs to one PIGroup through the GroupID foreign key and owns a set of PIPanorama rows
 * matched on FrameID. Plain column properties use the compare, raise PropertyChanging, write,
 * raise PropertyChanged pattern. The PIGroup reference here and the group's PIFrames set keep each
 * other in step: setting PIGroup removes the frame from the old group's set and adds it to the new
 * one, while adding to or removing from a group's set calls back into PIGroup here. Once the
 * reference is loaded or assigned, GroupID can only change through PIGroup.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.ComponentModel;

namespace RENRIVAN.ImageDatabase
{
	[global::System.Data.Linq.Mapping.TableAttribute(Name="PIFrames")]
	public class PIFrame : INotifyPropertyChanging, INotifyPropertyChanged
	{
		/// <summary>
		/// One shared empty-name instance is passed on every PropertyChanging, so that event never
		/// says which property is changing.
		/// </summary>
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);

		/// <summary>
		/// default(EntityRef) starts the reference with nothing loaded or assigned, which the
		/// PIGroup setter and the GroupID guard both test. The EntitySet is wired to
		/// attach_PIPanoramas and detach_PIPanoramas, so adding or removing a panorama also sets
		/// its PIFrame back-reference.
		/// </summary>
		public PIFrame()
		{
			this._PIGroup = default(EntityRef<PIGroup>);
			this._PIPanoramas = new EntitySet<PIPanorama>(new Action<PIPanorama>(this.attach_PIPanoramas), new Action<PIPanorama>(this.detach_PIPanoramas));
		}

		private int _FrameID;

		private int _GroupID;

		private System.Nullable<int> _HologramID;

		private System.Nullable<int> _PhContrastImageID;

		private System.Nullable<System.DateTime> _CreateDateTime;

		private System.Nullable<int> _FrameNumber;

		private string _Description;

		private System.Nullable<byte> _Status;

		private System.Nullable<int> _Collection;

		private System.Nullable<int> _Type;

		private System.Nullable<System.Guid> _Take;

		private System.Nullable<System.Guid> _GUID;

		private string _VesselName;

		private System.Nullable<int> _WellID;

		private string _Product;

		private string _Software;

		private System.Nullable<int> _Serial;

		private System.Nullable<int> _StageSerial;
	
		private System.Nullable<double> _PosX;

		private System.Nullable<double> _PosY;

		private System.Nullable<double> _PosZ;

		private System.Nullable<int> _WellPositionIndex;

		private System.DateTime _ChangeTime;

		private System.Nullable<int> _QualityValue;

		private System.Nullable<int> _ObjectSizeValue;

		private System.Nullable<int> _FlsChannelAID;

		private System.Nullable<int> _FlsChannelBID;

		/// <summary>
		/// Holds the parent group; its HasLoadedOrAssignedValue flag decides whether GroupID may
		/// still be written directly.
		/// </summary>
		private EntityRef<PIGroup> _PIGroup;

		private EntitySet<PIPanorama> _PIPanoramas;

		/// <summary>
		/// Server-assigned identity key, copied back into _FrameID after insert because of
		/// AutoSync.OnInsert; until then a new frame reads 0.
		/// </summary>
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_FrameID", AutoSync=AutoSync.OnInsert, DbType="Int NOT NULL IDENTITY", IsPrimaryKey=true, IsDbGenerated=true)]
		public int FrameID
		{
			get
			{
				return this._FrameID;
			}
			set
			{
				if ((this._FrameID != value))
				{
					this.SendPropertyChanging();
					this._FrameID = value;
					this.SendPropertyChanged("FrameID");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_GroupID", DbType="Int NOT NULL")]
		public int GroupID
		{
			get
			{
				return this._GroupID;
			}
			set
			{
				if ((this._GroupID != value))
				{
					// Once the PIGroup reference has been loaded or assigned, writing the key
					// directly would let key and reference disagree, so the setter throws
					// ForeignKeyReferenceAlreadyHasValueException. Change the group through
					// PIGroup instead, which updates _GroupID itself. Assigning the same value
					// still passes, because the equality check comes first.
					if (this._PIGroup.HasLoadedOrAssignedValue)
					{
						throw new System.Data.Linq.ForeignKeyReferenceAlreadyHasValueException();
					}
					this.SendPropertyChanging();
					this._GroupID = value;
					this.SendPropertyChanged("GroupID");
				}
			}
		}
		
		/// <summary>
		/// A plain nullable int column with no association declared in this class, so assigning it
		/// neither loads nor checks another row.
		/// </summary>
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_HologramID", DbType="Int")]
		public System.Nullable<int> HologramID
		{
			get
			{
				return this._HologramID;
			}
			set
			{
				if ((this._HologramID != value))
				{
					this.SendPropertyChanging();
					this._HologramID = value;
					this.SendPropertyChanged("HologramID");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_PhContrastImageID", DbType="Int")]
		public System.Nullable<int> PhContrastImageID
		{
			get
			{
				return this._PhContrastImageID;
			}
			set
			{
				if ((this._PhContrastImageID != value))
				{
					this.SendPropertyChanging();
					this._PhContrastImageID = value;
					this.SendPropertyChanged("PhContrastImageID");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_CreateDateTime", DbType="DateTime")]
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
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_FrameNumber", DbType="Int")]
		public System.Nullable<int> FrameNumber
		{
			get
			{
				return this._FrameNumber;
			}
			set
			{
				if ((this._FrameNumber != value))
				{
					this.SendPropertyChanging();
					this._FrameNumber = value;
					this.SendPropertyChanged("FrameNumber");
				}
			}
		}
		
		/// <summary>
		/// Strings compare by value with !=, so assigning an equal string is silent, while null and
		/// an empty string count as different. The NVarChar(200) length is not enforced by this
		/// setter.
		/// </summary>
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Description", DbType="NVarChar(200)")]
		public string Description
		{
			get
			{
				return this._Description;
			}
			set
			{
				if ((this._Description != value))
				{
					this.SendPropertyChanging();
					this._Description = value;
					this.SendPropertyChanged("Description");
				}
			}
		}
		
		/// <summary>
		/// TinyInt maps to a nullable byte, so the value is null or lies between 0 and 255.
		/// </summary>
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Status", DbType="TinyInt")]
		public System.Nullable<byte> Status
		{
			get
			{
				return this._Status;
			}
			set
			{
				if ((this._Status != value))
				{
					this.SendPropertyChanging();
					this._Status = value;
					this.SendPropertyChanged("Status");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Collection", DbType="Int")]
		public System.Nullable<int> Collection
		{
			get
			{
				return this._Collection;
			}
			set
			{
				if ((this._Collection != value))
				{
					this.SendPropertyChanging();
					this._Collection = value;
					this.SendPropertyChanged("Collection");
				}
			}
		}
		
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
		/// A nullable Guid column; null and any Guid value count as different, so moving between
		/// them raises both events.
		/// </summary>
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Take", DbType="UniqueIdentifier")]
		public System.Nullable<System.Guid> Take
		{
			get
			{
				return this._Take;
			}
			set
			{
				if ((this._Take != value))
				{
					this.SendPropertyChanging();
					this._Take = value;
					this.SendPropertyChanged("Take");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_GUID", DbType="UniqueIdentifier")]
		public System.Nullable<System.Guid> GUID
		{
			get
			{
				return this._GUID;
			}
			set
			{
				if ((this._GUID != value))
				{
					this.SendPropertyChanging();
					this._GUID = value;
					this.SendPropertyChanged("GUID");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_VesselName", DbType="NVarChar(200)")]
		public string VesselName
		{
			get
			{
				return this._VesselName;
			}
			set
			{
				if ((this._VesselName != value))
				{
					this.SendPropertyChanging();
					this._VesselName = value;
					this.SendPropertyChanged("VesselName");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_WellID", DbType="Int")]
		public System.Nullable<int> WellID
		{
			get
			{
				return this._WellID;
			}
			set
			{
				if ((this._WellID != value))
				{
					this.SendPropertyChanging();
					this._WellID = value;
					this.SendPropertyChanged("WellID");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Product", DbType="NVarChar(50)")]
		public string Product
		{
			get
			{
				return this._Product;
			}
			set
			{
				if ((this._Product != value))
				{
					this.SendPropertyChanging();
					this._Product = value;
					this.SendPropertyChanged("Product");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Software", DbType="NVarChar(50)")]
		public string Software
		{
			get
			{
				return this._Software;
			}
			set
			{
				if ((this._Software != value))
				{
					this.SendPropertyChanging();
					this._Software = value;
					this.SendPropertyChanged("Software");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Serial", DbType="Int")]
		public System.Nullable<int> Serial
		{
			get
			{
				return this._Serial;
			}
			set
			{
				if ((this._Serial != value))
				{
					this.SendPropertyChanging();
					this._Serial = value;
					this.SendPropertyChanged("Serial");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_StageSerial", DbType="Int")]
		public System.Nullable<int> StageSerial
		{
			get
			{
				return this._StageSerial;
			}
			set
			{
				if ((this._StageSerial != value))
				{
					this.SendPropertyChanging();
					this._StageSerial = value;
					this.SendPropertyChanged("StageSerial");
				}
			}
		}
			
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_PosX", DbType="Float")]
		public System.Nullable<double> PosX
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
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_PosY", DbType="Float")]
		public System.Nullable<double> PosY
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
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_PosZ", DbType="Float")]
		public System.Nullable<double> PosZ
		{
			get
			{
				return this._PosZ;
			}
			set
			{
				if ((this._PosZ != value))
				{
					this.SendPropertyChanging();
					this._PosZ = value;
					this.SendPropertyChanged("PosZ");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_WellPositionIndex", DbType="Int")]
		public System.Nullable<int> WellPositionIndex
		{
			get
			{
				return this._WellPositionIndex;
			}
			set
			{
				if ((this._WellPositionIndex != value))
				{
					this.SendPropertyChanging();
					this._WellPositionIndex = value;
					this.SendPropertyChanged("WellPositionIndex");
				}
			}
		}

		/// <summary>
		/// Unlike the other value columns, this one is NOT NULL and non-nullable, so a frame that
		/// never sets it carries default(DateTime) into an insert.
		/// </summary>
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_ChangeTime", DbType="DateTime NOT NULL")]
		public System.DateTime ChangeTime
		{
			get
			{
				return this._ChangeTime;
			}
			set
			{
				if ((this._ChangeTime != value))
				{
					this.SendPropertyChanging();
					this._ChangeTime = value;
					this.SendPropertyChanged("ChangeTime");
				}
			}
		}

		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_QualityValue", DbType="Int")]
		public System.Nullable<int> QualityValue
		{
			get
			{
				return this._QualityValue;
			}
			set
			{
				if ((this._QualityValue != value))
				{
					this.SendPropertyChanging();
					this._QualityValue = value;
					this.SendPropertyChanged("QualityValue");
				}
			}
		}

		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_ObjectSizeValue", DbType="Int")]
		public System.Nullable<int> ObjectSizeValue
		{
			get
			{
				return this._ObjectSizeValue;
			}
			set
			{
				if ((this._ObjectSizeValue != value))
				{
					this.SendPropertyChanging();
					this._ObjectSizeValue = value;
					this.SendPropertyChanged("ObjectSizeValue");
				}
			}
		}

		/// <summary>
		/// Like FlsChannelBID, this is a plain nullable int with no association declared here, so
		/// this mapping does not tie it to any PIFlsImage row.
		/// </summary>
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_FlsChannelAID", DbType="Int")]
		public System.Nullable<int> FlsChannelAID
		{
			get
			{
				return this._FlsChannelAID;
			}
			set
			{
				if ((this._FlsChannelAID != value))
				{
					this.SendPropertyChanging();
					this._FlsChannelAID = value;
					this.SendPropertyChanged("FlsChannelAID");
				}
			}
		}

		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_FlsChannelBID", DbType="Int")]
		public System.Nullable<int> FlsChannelBID
		{
			get
			{
				return this._FlsChannelBID;
			}
			set
			{
				if ((this._FlsChannelBID != value))
				{
					this.SendPropertyChanging();
					this._FlsChannelBID = value;
					this.SendPropertyChanged("FlsChannelBID");
				}
			}
		}

		/// <summary>
		/// The name FK_Frames_Groups matches the association on PIGroup.PIFrames, which pairs the
		/// two ends; IsForeignKey marks this as the end that holds GroupID.
		/// </summary>
		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="FK_Frames_Groups", Storage="_PIGroup", ThisKey="GroupID", OtherKey="GroupID", IsForeignKey=true)]
		public PIGroup PIGroup
		{
			get
			{
				return this._PIGroup.Entity;
			}
			set
			{
				PIGroup previousValue = this._PIGroup.Entity;
				// The second test lets the first assignment run even when value equals the
				// unloaded default of null, so the reference still becomes marked as assigned.
				if (((previousValue != value) 
							|| (this._PIGroup.HasLoadedOrAssignedValue == false)))
				{
					this.SendPropertyChanging();
					if ((previousValue != null))
					{
						// The reference is cleared before Remove because Remove calls
						// PIGroup.detach_PIFrames, which sets this property to null again. With
						// _PIGroup.Entity already null and assigned, that nested call finds
						// nothing to change and returns instead of recursing.
						this._PIGroup.Entity = null;
						previousValue.PIFrames.Remove(this);
					}
					this._PIGroup.Entity = value;
					if ((value != null))
					{
						// Entity was set to value first, so the attach_PIFrames callback from Add,
						// which sets PIGroup = this, sees the same group and does nothing.
						// _GroupID is then copied from the group's key directly, skipping the
						// GroupID setter, which would now throw because the reference is assigned.
						value.PIFrames.Add(this);
						this._GroupID = value.GroupID;
					}
					else
					{
						// Clearing the group resets the key to 0 rather than null, because GroupID
						// is a NOT NULL int.
						this._GroupID = default(int);
					}
					this.SendPropertyChanged("PIGroup");
				}
			}
		}
	
		/// <summary>
		/// One frame maps to many PIPanorama rows matched on FrameID; DeleteRule NO ACTION records
		/// that deleting a frame does not cascade to its panoramas.
		/// </summary>
		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="FK_PIPanoramas_PIFrames", Storage="_PIPanoramas", ThisKey="FrameID", OtherKey="FrameID", DeleteRule="NO ACTION")]
		public EntitySet<PIPanorama> PIPanoramas
		{
			get
			{
				return this._PIPanoramas;
			}
			set
			{
				// Assign replaces the set's contents with the given sequence rather than swapping
				// the set object, so each removed or added item passes through detach_PIPanoramas
				// or attach_PIPanoramas.
				this._PIPanoramas.Assign(value);
			}
		}
	
		public event PropertyChangingEventHandler PropertyChanging;
	
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Raised before any write so a change tracker can capture the original values; skipped
		/// when nobody has subscribed.
		/// </summary>
		protected virtual void SendPropertyChanging()
		{
			if ((this.PropertyChanging != null))
			{
				this.PropertyChanging(this, emptyChangingEventArgs);
			}
		}
		
		/// <summary>
		/// Raised after the write, carrying the name of the property that changed.
		/// </summary>
		protected virtual void SendPropertyChanged(String propertyName)
		{
			if ((this.PropertyChanged != null))
			{
				this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
		
		/// <summary>
		/// Raises PropertyChanging on this frame, then points the added panorama's PIFrame at it,
		/// so the child's reference matches set membership.
		/// </summary>
		private void attach_PIPanoramas(PIPanorama entity)
		{
			this.SendPropertyChanging();
			entity.PIFrame = this;
		}
		
		/// <summary>
		/// The inverse of attach: on removal, the panorama's PIFrame is set to null.
		/// </summary>
		private void detach_PIPanoramas(PIPanorama entity)
		{
			this.SendPropertyChanging();
			entity.PIFrame = null;
		}
	}
}
