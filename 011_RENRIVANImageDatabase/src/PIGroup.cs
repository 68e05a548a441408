/*
 * Maps one row of the PIGroups table for LINQ to SQL. A group sits under one PIProject through
 * ProjectID and owns the PIFrames whose GroupID matches its own. Column setters raise
 * PropertyChanging and PropertyChanged only on a real change. The PIFrames set and PIFrame.PIGroup
 * keep each other in step through attach_PIFrames and detach_PIFrames. The PIProject reference
 * uses the same guarded pattern against PIProject.PIGroups that PIFrame.PIGroup uses here.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.ComponentModel;

namespace RENRIVAN.ImageDatabase
{
	[global::System.Data.Linq.Mapping.TableAttribute(Name="PIGroups")]
	public class PIGroup : INotifyPropertyChanging, INotifyPropertyChanged
	{
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);

		public PIGroup()
		{
			// Adding a frame to this set calls attach_PIFrames and removing one calls
			// detach_PIFrames; the PIProject reference starts neither loaded nor assigned.
			this._PIFrames = new EntitySet<PIFrame>(new Action<PIFrame>(this.attach_PIFrames), new Action<PIFrame>(this.detach_PIFrames));
			this._PIProject = default(EntityRef<PIProject>);
		}

		private int _GroupID;

		private int _ProjectID;

		private string _Name;

		private System.Nullable<System.DateTime> _CreateDateTime;

		private System.Nullable<short> _Type;

		private System.Nullable<int> _FrameNumberCounter;

		private EntitySet<PIFrame> _PIFrames;

		private EntityRef<PIProject> _PIProject;

		/// <summary>
		/// Server-generated key, read back after insert. Frames copy their GroupID from this value
		/// at the moment they are linked through PIFrame.PIGroup, so a group not yet inserted hands
		/// them 0.
		/// </summary>
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_GroupID", AutoSync=AutoSync.OnInsert, DbType="Int NOT NULL IDENTITY", IsPrimaryKey=true, IsDbGenerated=true)]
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
					this.SendPropertyChanging();
					this._GroupID = value;
					this.SendPropertyChanged("GroupID");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_ProjectID", DbType="Int NOT NULL")]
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
					// Throws once PIProject has been loaded or assigned; reassign the project
					// through PIProject, which writes _ProjectID itself.
					if (this._PIProject.HasLoadedOrAssignedValue)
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
		/// CanBeNull=false marks the column as required for LINQ to SQL, though this setter itself
		/// accepts null.
		/// </summary>
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Name", DbType="NVarChar(1024) NOT NULL", CanBeNull=false)]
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
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Type", DbType="SmallInt")]
		public System.Nullable<short> Type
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
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_FrameNumberCounter", DbType="Int")]
		public System.Nullable<int> FrameNumberCounter
		{
			get
			{
				return this._FrameNumberCounter;
			}
			set
			{
				if ((this._FrameNumberCounter != value))
				{
					this.SendPropertyChanging();
					this._FrameNumberCounter = value;
					this.SendPropertyChanged("FrameNumberCounter");
				}
			}
		}

		/// <summary>
		/// This association shares its name with PIFrame.PIGroup, pairing the two ends; this is the
		/// parent side, matching frames whose GroupID equals this group's key.
		/// </summary>
		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="FK_Frames_Groups", Storage="_PIFrames", ThisKey="GroupID", OtherKey="GroupID", DeleteRule="NO ACTION")]
		public EntitySet<PIFrame> PIFrames
		{
			get
			{
				return this._PIFrames;
			}
			set
			{
				// Assign replaces the contents rather than swapping the set object, so each change
				// is routed through attach_PIFrames or detach_PIFrames.
				this._PIFrames.Assign(value);
			}
		}
		
		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="FK_Groups_Projects", Storage="_PIProject", ThisKey="ProjectID", OtherKey="ProjectID", IsForeignKey=true)]
		public PIProject PIProject
		{
			get
			{
				return this._PIProject.Entity;
			}
			set
			{
				PIProject previousValue = this._PIProject.Entity;
				// As in PIFrame.PIGroup, the HasLoadedOrAssignedValue test lets the first
				// assignment run even when it is null.
				if (((previousValue != value) 
							|| (this._PIProject.HasLoadedOrAssignedValue == false)))
				{
					this.SendPropertyChanging();
					if ((previousValue != null))
					{
						// The reference is cleared before Remove, so any callback from
						// PIProject.PIGroups that sets this property back to null finds nothing
						// left to change.
						this._PIProject.Entity = null;
						previousValue.PIGroups.Remove(this);
					}
					this._PIProject.Entity = value;
					if ((value != null))
					{
						// Entity is already set before Add, and _ProjectID is written directly,
						// bypassing the ProjectID setter, which would now throw.
						value.PIGroups.Add(this);
						this._ProjectID = value.ProjectID;
					}
					else
					{
						this._ProjectID = default(int);
					}
					this.SendPropertyChanged("PIProject");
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
		/// Raises PropertyChanging on the group, then sets the frame's PIGroup to this, which also
		/// fills in the frame's GroupID from this group's key.
		/// </summary>
		private void attach_PIFrames(PIFrame entity)
		{
			this.SendPropertyChanging();
			entity.PIGroup = this;
		}
		
		/// <summary>
		/// On removal, the frame's PIGroup is set to null, which resets its GroupID to 0.
		/// </summary>
		private void detach_PIFrames(PIFrame entity)
		{
			this.SendPropertyChanging();
			entity.PIGroup = null;
		}
	}
}
