/*
 * Maps one row of the PIFlsImages table onto an object for LINQ to SQL. The row holds a
 * database-generated key, a required channel number, and nullable Float columns for exposure time,
 * gain factor, excitation wavelength and six alignment values. Every setter follows one pattern:
 * compare with the stored field, and only if it differs raise PropertyChanging, write the field,
 * then raise PropertyChanged with the property name. A DataContext or UI listening to those two
 * events sees each edit both before and after it lands. The class declares no associations to
 * other tables.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.ComponentModel;

namespace RENRIVAN.ImageDatabase
{
	[global::System.Data.Linq.Mapping.TableAttribute(Name="PIFlsImages")]
	public class PIFlsImage : INotifyPropertyChanging, INotifyPropertyChanged
	{
		/// <summary>
		/// One shared instance with an empty property name is passed on every PropertyChanging, so
		/// listeners of that event learn that the object is about to change but not which property.
		/// </summary>
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);

		/// <summary>
		/// LINQ to SQL needs a parameterless constructor to build objects from rows; with no
		/// associations there are no EntityRef or EntitySet fields to set up.
		/// </summary>
		public PIFlsImage()
		{
		}

		private int _FlsImageID;

		private int _Channel;

		private System.Nullable<double> _ExposureTime;

		private System.Nullable<double> _GainFactor;

		private System.Nullable<double> _ExcitationWavelength;

		private System.Nullable<double> _AlignM11;

		private System.Nullable<double> _AlignM12;

		private System.Nullable<double> _AlignM21;

		private System.Nullable<double> _AlignM22;

		private System.Nullable<double> _AlignOffsetX;

		private System.Nullable<double> _AlignOffsetY;

		/// <summary>
		/// IDENTITY with IsDbGenerated means the server assigns the key on insert, and
		/// AutoSync.OnInsert has LINQ to SQL write that value back into _FlsImageID after
		/// SubmitChanges; a new object reads 0 until then.
		/// </summary>
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_FlsImageID", AutoSync=AutoSync.OnInsert, DbType="Int NOT NULL IDENTITY", IsPrimaryKey=true, IsDbGenerated=true)]
		public int FlsImageID
		{
			get
			{
				return this._FlsImageID;
			}
			set
			{
				// The equality check keeps a repeated assignment of the same value silent, so no
				// change events fire and the entity is not reported as edited.
				if ((this._FlsImageID != value))
				{
					this.SendPropertyChanging();
					this._FlsImageID = value;
					this.SendPropertyChanged("FlsImageID");
				}
			}
		}

		/// <summary>
		/// Int NOT NULL maps to a non-nullable int, so a new object has Channel 0 until it is set.
		/// </summary>
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Channel", DbType="Int NOT NULL")]
		public int Channel
		{
			get
			{
				return this._Channel;
			}
			set
			{
				if ((this._Channel != value))
				{
					this.SendPropertyChanging();
					this._Channel = value;
					this.SendPropertyChanged("Channel");
				}
			}
		}

		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_ExposureTime", DbType="Float")]
		public System.Nullable<double> ExposureTime
		{
			get
			{
				return this._ExposureTime;
			}
			set
			{
				// Lifted != on Nullable<double> treats null against a number as a change and null
				// against null as no change; NaN never equals itself, so assigning NaN raises both
				// events every time.
				if ((this._ExposureTime != value))
				{
					this.SendPropertyChanging();
					this._ExposureTime = value;
					this.SendPropertyChanged("ExposureTime");
				}
			}
		}

		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_GainFactor", DbType="Float")]
		public System.Nullable<double> GainFactor
		{
			get
			{
				return this._GainFactor;
			}
			set
			{
				if ((this._GainFactor != value))
				{
					this.SendPropertyChanging();
					this._GainFactor = value;
					this.SendPropertyChanged("GainFactor");
				}
			}
		}

		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_ExcitationWavelength", DbType="Float")]
		public System.Nullable<double> ExcitationWavelength
		{
			get
			{
				return this._ExcitationWavelength;
			}
			set
			{
				if ((this._ExcitationWavelength != value))
				{
					this.SendPropertyChanging();
					this._ExcitationWavelength = value;
					this.SendPropertyChanged("ExcitationWavelength");
				}
			}
		}

		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_AlignM11", DbType="Float")]
		public System.Nullable<double> AlignM11
		{
			get
			{
				return this._AlignM11;
			}
			set
			{
				if ((this._AlignM11 != value))
				{
					this.SendPropertyChanging();
					this._AlignM11 = value;
					this.SendPropertyChanged("AlignM11");
				}
			}
		}

		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_AlignM12", DbType="Float")]
		public System.Nullable<double> AlignM12
		{
			get
			{
				return this._AlignM12;
			}
			set
			{
				if ((this._AlignM12 != value))
				{
					this.SendPropertyChanging();
					this._AlignM12 = value;
					this.SendPropertyChanged("AlignM12");
				}
			}
		}

		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_AlignM21", DbType="Float")]
		public System.Nullable<double> AlignM21
		{
			get
			{
				return this._AlignM21;
			}
			set
			{
				if ((this._AlignM21 != value))
				{
					this.SendPropertyChanging();
					this._AlignM21 = value;
					this.SendPropertyChanged("AlignM21");
				}
			}
		}

		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_AlignM22", DbType="Float")]
		public System.Nullable<double> AlignM22
		{
			get
			{
				return this._AlignM22;
			}
			set
			{
				if ((this._AlignM22 != value))
				{
					this.SendPropertyChanging();
					this._AlignM22 = value;
					this.SendPropertyChanged("AlignM22");
				}
			}
		}

		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_AlignOffsetX", DbType="Float")]
		public System.Nullable<double> AlignOffsetX
		{
			get
			{
				return this._AlignOffsetX;
			}
			set
			{
				if ((this._AlignOffsetX != value))
				{
					this.SendPropertyChanging();
					this._AlignOffsetX = value;
					this.SendPropertyChanged("AlignOffsetX");
				}
			}
		}

		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_AlignOffsetY", DbType="Float")]
		public System.Nullable<double> AlignOffsetY
		{
			get
			{
				return this._AlignOffsetY;
			}
			set
			{
				if ((this._AlignOffsetY != value))
				{
					this.SendPropertyChanging();
					this._AlignOffsetY = value;
					this.SendPropertyChanged("AlignOffsetY");
				}
			}
		}

		public event PropertyChangingEventHandler PropertyChanging;

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Sent before the field is written so a change tracker can capture the original values
		/// first; the null check skips the raise when nobody has subscribed.
		/// </summary>
		protected virtual void SendPropertyChanging()
		{
			if ((this.PropertyChanging != null))
			{
				this.PropertyChanging(this, emptyChangingEventArgs);
			}
		}

		/// <summary>
		/// Sent after the write, with the name of the property that changed and new event args for
		/// each call; the setters only reach it when the value really differed.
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
