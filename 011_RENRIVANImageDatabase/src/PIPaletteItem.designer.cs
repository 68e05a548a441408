namespace RENRIVAN.ImageDatabase
{
	using System.Data.Linq;
	using System.Data.Linq.Mapping;
	using System.Data;
	using System.Collections.Generic;
	using System.Linq.Expressions;
	using System.ComponentModel;
	using System;

	[global::System.Data.Linq.Mapping.TableAttribute()]
	public partial class PIPaletteItem : INotifyPropertyChanging, INotifyPropertyChanged
	{
		
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);
		
		private int _PaletteItemID;
		
		private System.Nullable<int> _Position;
		
		private System.Nullable<int> _R;
		
		private System.Nullable<int> _G;
		
		private System.Nullable<int> _B;
		
		private int _PaletteID;
		
		private System.Nullable<byte> _Width;
		
		private EntityRef<PIPalette> _PIPalette;

    #region Extensibility Method Definitions
    partial void OnCreated();
    partial void OnPaletteItemIDChanging(int value);
    partial void OnPaletteItemIDChanged();
    partial void OnPositionChanging(System.Nullable<int> value);
    partial void OnPositionChanged();
    partial void OnRChanging(System.Nullable<int> value);
    partial void OnRChanged();
    partial void OnGChanging(System.Nullable<int> value);
    partial void OnGChanged();
    partial void OnBChanging(System.Nullable<int> value);
    partial void OnBChanged();
    partial void OnPaletteIDChanging(int value);
    partial void OnPaletteIDChanged();
    partial void OnWidthChanging(System.Nullable<byte> value);
    partial void OnWidthChanged();
    #endregion
		
		public PIPaletteItem()
		{
			this._PIPalette = default(EntityRef<PIPalette>);
			OnCreated();
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_PaletteItemID", AutoSync=AutoSync.OnInsert, DbType="Int NOT NULL IDENTITY", IsPrimaryKey=true, IsDbGenerated=true)]
		public int PaletteItemID
		{
			get
			{
				return this._PaletteItemID;
			}
			set
			{
				if ((this._PaletteItemID != value))
				{
					this.OnPaletteItemIDChanging(value);
					this.SendPropertyChanging();
					this._PaletteItemID = value;
					this.SendPropertyChanged("PaletteItemID");
					this.OnPaletteItemIDChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Position", DbType="Int")]
		public System.Nullable<int> Position
		{
			get
			{
				return this._Position;
			}
			set
			{
				if ((this._Position != value))
				{
					this.OnPositionChanging(value);
					this.SendPropertyChanging();
					this._Position = value;
					this.SendPropertyChanged("Position");
					this.OnPositionChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_R", DbType="Int")]
		public System.Nullable<int> R
		{
			get
			{
				return this._R;
			}
			set
			{
				if ((this._R != value))
				{
					this.OnRChanging(value);
					this.SendPropertyChanging();
					this._R = value;
					this.SendPropertyChanged("R");
					this.OnRChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_G", DbType="Int")]
		public System.Nullable<int> G
		{
			get
			{
				return this._G;
			}
			set
			{
				if ((this._G != value))
				{
					this.OnGChanging(value);
					this.SendPropertyChanging();
					this._G = value;
					this.SendPropertyChanged("G");
					this.OnGChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_B", DbType="Int")]
		public System.Nullable<int> B
		{
			get
			{
				return this._B;
			}
			set
			{
				if ((this._B != value))
				{
					this.OnBChanging(value);
					this.SendPropertyChanging();
					this._B = value;
					this.SendPropertyChanged("B");
					this.OnBChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_PaletteID", DbType="Int NOT NULL")]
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
					if (this._PIPalette.HasLoadedOrAssignedValue)
					{
						throw new System.Data.Linq.ForeignKeyReferenceAlreadyHasValueException();
					}
					this.OnPaletteIDChanging(value);
					this.SendPropertyChanging();
					this._PaletteID = value;
					this.SendPropertyChanged("PaletteID");
					this.OnPaletteIDChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Width", DbType="TinyInt")]
		public System.Nullable<byte> Width
		{
			get
			{
				return this._Width;
			}
			set
			{
				if ((this._Width != value))
				{
					this.OnWidthChanging(value);
					this.SendPropertyChanging();
					this._Width = value;
					this.SendPropertyChanged("Width");
					this.OnWidthChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="FK_PIPaletteItem_PIPalettes", Storage="_PIPalette", ThisKey="PaletteID", OtherKey="PaletteID", IsForeignKey=true)]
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
						this._PIPalette.Entity = null;
						previousValue.PIPaletteItems.Remove(this);
					}
					this._PIPalette.Entity = value;
					if ((value != null))
					{
						value.PIPaletteItems.Add(this);
						this._PaletteID = value.PaletteID;
					}
					else
					{
						this._PaletteID = default(int);
					}
					this.SendPropertyChanged("PIPalette");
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
	}
}
#pragma warning restore 1591
