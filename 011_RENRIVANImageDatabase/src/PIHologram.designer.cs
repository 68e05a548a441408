namespace RENRIVAN.ImageDatabase
{
	using System.Data.Linq;
	using System.Data.Linq.Mapping;
	using System.Data;
	using System.Linq.Expressions;
	using System.ComponentModel;
	using System;

	/// <summary>
	/// PIHologram
	/// </summary>
	[global::System.Data.Linq.Mapping.TableAttribute(Name="PIHolograms")]
	public partial class PIHologram : INotifyPropertyChanging, INotifyPropertyChanged
	{
		
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);
		
		private int _HologramID;
		
		private System.Nullable<System.DateTime> _CreateDateTime;
		
		private System.Nullable<short> _LaserWaveLength;
		
		private System.Nullable<short> _Lens;
		
		private System.Nullable<double> _ExposureTime;
		
		private System.Nullable<double> _Gain;
		
		private System.Nullable<double> _QualityMean;
		
		private System.Nullable<double> _QualitySD;
		
		private System.Nullable<double> _RefIndexObject;
		
		private System.Nullable<double> _RefIndexMedium;
		
		private System.Nullable<double> _CameraPixelSize;
		
		private System.Nullable<double> _RelativeImagePlacementCenterX;
		
		private System.Nullable<double> _RelativeImagePlacementCenterY;
		
		private System.Nullable<short> _MicroscopeType;
		
		private System.Nullable<double> _XYScaleFactor;
		
		private System.Nullable<double> _RelativeImageSizeK;
		
		private System.Nullable<double> _RelativeImageSizeM;
		
		private System.Nullable<double> _RelativeAFCenterX;
		
		private System.Nullable<double> _RelativeAFCenterY;
		
		private System.Nullable<double> _RelativeAFSizeK;
		
		private System.Nullable<double> _RelativeAFSizeM;
		
		private System.Nullable<int> _NoObjectHologramID;
		
		private System.Nullable<double> _ReconstructionFocalLength;
		
		private System.Nullable<int> _ImageWidth;
		
		private System.Nullable<int> _ImageHeight;
		
		private System.Nullable<double> _ImageMinSizeFocalDistance;
		
		private System.Nullable<double> _ImageMaxSizeFocalDistance;
		
		private System.Nullable<double> _UmPerPixel;
		
		private System.Nullable<int> _Quadrant;
		
		private System.Nullable<int> _ReferenceHologramID;
		
		private System.Nullable<double> _ExposureTimeMs;
		
		private string _LaserType;
		
		private System.Nullable<double> _LensNA;
		
		private System.Nullable<int> _QuadrantRotation;
		
		private System.Nullable<double> _WaveLengthMatching;
		
		private EntitySet<PIPanoramaHologram> _PIPanoramaHolograms;
		
		private EntitySet<PIReconstruct> _PIReconstructs;

    #region Extensibility Method Definitions
    partial void OnCreated();
    partial void OnHologramIDChanging(int value);
    partial void OnHologramIDChanged();
    partial void OnCreateDateTimeChanging(System.Nullable<System.DateTime> value);
    partial void OnCreateDateTimeChanged();
    partial void OnLaserWaveLengthChanging(System.Nullable<short> value);
    partial void OnLaserWaveLengthChanged();
    partial void OnLensChanging(System.Nullable<short> value);
    partial void OnLensChanged();
    partial void OnExposureTimeChanging(System.Nullable<double> value);
    partial void OnExposureTimeChanged();
    partial void OnGainChanging(System.Nullable<double> value);
    partial void OnGainChanged();
    partial void OnQualityMeanChanging(System.Nullable<double> value);
    partial void OnQualityMeanChanged();
    partial void OnQualitySDChanging(System.Nullable<double> value);
    partial void OnQualitySDChanged();
    partial void OnRefIndexObjectChanging(System.Nullable<double> value);
    partial void OnRefIndexObjectChanged();
    partial void OnRefIndexMediumChanging(System.Nullable<double> value);
    partial void OnRefIndexMediumChanged();
    partial void OnCameraPixelSizeChanging(System.Nullable<double> value);
    partial void OnCameraPixelSizeChanged();
    partial void OnRelativeImagePlacementCenterXChanging(System.Nullable<double> value);
    partial void OnRelativeImagePlacementCenterXChanged();
    partial void OnRelativeImagePlacementCenterYChanging(System.Nullable<double> value);
    partial void OnRelativeImagePlacementCenterYChanged();
    partial void OnMicroscopeTypeChanging(System.Nullable<short> value);
    partial void OnMicroscopeTypeChanged();
    partial void OnXYScaleFactorChanging(System.Nullable<double> value);
    partial void OnXYScaleFactorChanged();
    partial void OnRelativeImageSizeKChanging(System.Nullable<double> value);
    partial void OnRelativeImageSizeKChanged();
    partial void OnRelativeImageSizeMChanging(System.Nullable<double> value);
    partial void OnRelativeImageSizeMChanged();
    partial void OnRelativeAFCenterXChanging(System.Nullable<double> value);
    partial void OnRelativeAFCenterXChanged();
    partial void OnRelativeAFCenterYChanging(System.Nullable<double> value);
    partial void OnRelativeAFCenterYChanged();
    partial void OnRelativeAFSizeKChanging(System.Nullable<double> value);
    partial void OnRelativeAFSizeKChanged();
    partial void OnRelativeAFSizeMChanging(System.Nullable<double> value);
    partial void OnRelativeAFSizeMChanged();
    partial void OnNoObjectHologramIDChanging(System.Nullable<int> value);
    partial void OnNoObjectHologramIDChanged();
    partial void OnReconstructionFocalLengthChanging(System.Nullable<double> value);
    partial void OnReconstructionFocalLengthChanged();
    partial void OnImageWidthChanging(System.Nullable<int> value);
    partial void OnImageWidthChanged();
    partial void OnImageHeightChanging(System.Nullable<int> value);
    partial void OnImageHeightChanged();
    partial void OnImageMinSizeFocalDistanceChanging(System.Nullable<double> value);
    partial void OnImageMinSizeFocalDistanceChanged();
    partial void OnImageMaxSizeFocalDistanceChanging(System.Nullable<double> value);
    partial void OnImageMaxSizeFocalDistanceChanged();
    partial void OnUmPerPixelChanging(System.Nullable<double> value);
    partial void OnUmPerPixelChanged();
    partial void OnQuadrantChanging(System.Nullable<int> value);
    partial void OnQuadrantChanged();
    partial void OnReferenceHologramIDChanging(System.Nullable<int> value);
    partial void OnReferenceHologramIDChanged();
    #endregion
		
		public PIHologram()
		{
			this._PIPanoramaHolograms = new EntitySet<PIPanoramaHologram>(new Action<PIPanoramaHologram>(this.attach_PIPanoramaHolograms), new Action<PIPanoramaHologram>(this.detach_PIPanoramaHolograms));
			this._PIReconstructs = new EntitySet<PIReconstruct>(new Action<PIReconstruct>(this.attach_PIReconstructs), new Action<PIReconstruct>(this.detach_PIReconstructs));
			OnCreated();
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_HologramID", AutoSync=AutoSync.OnInsert, DbType="Int NOT NULL IDENTITY", IsPrimaryKey=true, IsDbGenerated=true)]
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
					this.OnHologramIDChanging(value);
					this.SendPropertyChanging();
					this._HologramID = value;
					this.SendPropertyChanged("HologramID");
					this.OnHologramIDChanged();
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
					this.OnCreateDateTimeChanging(value);
					this.SendPropertyChanging();
					this._CreateDateTime = value;
					this.SendPropertyChanged("CreateDateTime");
					this.OnCreateDateTimeChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_LaserWaveLength", DbType="SmallInt")]
		public System.Nullable<short> LaserWaveLength
		{
			get
			{
				return this._LaserWaveLength;
			}
			set
			{
				if ((this._LaserWaveLength != value))
				{
					this.OnLaserWaveLengthChanging(value);
					this.SendPropertyChanging();
					this._LaserWaveLength = value;
					this.SendPropertyChanged("LaserWaveLength");
					this.OnLaserWaveLengthChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Lens", DbType="SmallInt")]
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
					this.OnLensChanging(value);
					this.SendPropertyChanging();
					this._Lens = value;
					this.SendPropertyChanged("Lens");
					this.OnLensChanged();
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
				if ((this._ExposureTime != value))
				{
					this.OnExposureTimeChanging(value);
					this.SendPropertyChanging();
					this._ExposureTime = value;
					this.SendPropertyChanged("ExposureTime");
					this.OnExposureTimeChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Gain", DbType="Float")]
		public System.Nullable<double> Gain
		{
			get
			{
				return this._Gain;
			}
			set
			{
				if ((this._Gain != value))
				{
					this.OnGainChanging(value);
					this.SendPropertyChanging();
					this._Gain = value;
					this.SendPropertyChanged("Gain");
					this.OnGainChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_QualityMean", DbType="Float")]
		public System.Nullable<double> QualityMean
		{
			get
			{
				return this._QualityMean;
			}
			set
			{
				if ((this._QualityMean != value))
				{
					this.OnQualityMeanChanging(value);
					this.SendPropertyChanging();
					this._QualityMean = value;
					this.SendPropertyChanged("QualityMean");
					this.OnQualityMeanChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_QualitySD", DbType="Float")]
		public System.Nullable<double> QualitySD
		{
			get
			{
				return this._QualitySD;
			}
			set
			{
				if ((this._QualitySD != value))
				{
					this.OnQualitySDChanging(value);
					this.SendPropertyChanging();
					this._QualitySD = value;
					this.SendPropertyChanged("QualitySD");
					this.OnQualitySDChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_RefIndexObject", DbType="Float")]
		public System.Nullable<double> RefIndexObject
		{
			get
			{
				return this._RefIndexObject;
			}
			set
			{
				if ((this._RefIndexObject != value))
				{
					this.OnRefIndexObjectChanging(value);
					this.SendPropertyChanging();
					this._RefIndexObject = value;
					this.SendPropertyChanged("RefIndexObject");
					this.OnRefIndexObjectChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_RefIndexMedium", DbType="Float")]
		public System.Nullable<double> RefIndexMedium
		{
			get
			{
				return this._RefIndexMedium;
			}
			set
			{
				if ((this._RefIndexMedium != value))
				{
					this.OnRefIndexMediumChanging(value);
					this.SendPropertyChanging();
					this._RefIndexMedium = value;
					this.SendPropertyChanged("RefIndexMedium");
					this.OnRefIndexMediumChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_CameraPixelSize", DbType="Float")]
		public System.Nullable<double> CameraPixelSize
		{
			get
			{
				return this._CameraPixelSize;
			}
			set
			{
				if ((this._CameraPixelSize != value))
				{
					this.OnCameraPixelSizeChanging(value);
					this.SendPropertyChanging();
					this._CameraPixelSize = value;
					this.SendPropertyChanged("CameraPixelSize");
					this.OnCameraPixelSizeChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_RelativeImagePlacementCenterX", DbType="Float")]
		public System.Nullable<double> RelativeImagePlacementCenterX
		{
			get
			{
				return this._RelativeImagePlacementCenterX;
			}
			set
			{
				if ((this._RelativeImagePlacementCenterX != value))
				{
					this.OnRelativeImagePlacementCenterXChanging(value);
					this.SendPropertyChanging();
					this._RelativeImagePlacementCenterX = value;
					this.SendPropertyChanged("RelativeImagePlacementCenterX");
					this.OnRelativeImagePlacementCenterXChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_RelativeImagePlacementCenterY", DbType="Float")]
		public System.Nullable<double> RelativeImagePlacementCenterY
		{
			get
			{
				return this._RelativeImagePlacementCenterY;
			}
			set
			{
				if ((this._RelativeImagePlacementCenterY != value))
				{
					this.OnRelativeImagePlacementCenterYChanging(value);
					this.SendPropertyChanging();
					this._RelativeImagePlacementCenterY = value;
					this.SendPropertyChanged("RelativeImagePlacementCenterY");
					this.OnRelativeImagePlacementCenterYChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_MicroscopeType", DbType="SmallInt")]
		public System.Nullable<short> MicroscopeType
		{
			get
			{
				return this._MicroscopeType;
			}
			set
			{
				if ((this._MicroscopeType != value))
				{
					this.OnMicroscopeTypeChanging(value);
					this.SendPropertyChanging();
					this._MicroscopeType = value;
					this.SendPropertyChanged("MicroscopeType");
					this.OnMicroscopeTypeChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_XYScaleFactor", DbType="Float")]
		public System.Nullable<double> XYScaleFactor
		{
			get
			{
				return this._XYScaleFactor;
			}
			set
			{
				if ((this._XYScaleFactor != value))
				{
					this.OnXYScaleFactorChanging(value);
					this.SendPropertyChanging();
					this._XYScaleFactor = value;
					this.SendPropertyChanged("XYScaleFactor");
					this.OnXYScaleFactorChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_RelativeImageSizeK", DbType="Float")]
		public System.Nullable<double> RelativeImageSizeK
		{
			get
			{
				return this._RelativeImageSizeK;
			}
			set
			{
				if ((this._RelativeImageSizeK != value))
				{
					this.OnRelativeImageSizeKChanging(value);
					this.SendPropertyChanging();
					this._RelativeImageSizeK = value;
					this.SendPropertyChanged("RelativeImageSizeK");
					this.OnRelativeImageSizeKChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_RelativeImageSizeM", DbType="Float")]
		public System.Nullable<double> RelativeImageSizeM
		{
			get
			{
				return this._RelativeImageSizeM;
			}
			set
			{
				if ((this._RelativeImageSizeM != value))
				{
					this.OnRelativeImageSizeMChanging(value);
					this.SendPropertyChanging();
					this._RelativeImageSizeM = value;
					this.SendPropertyChanged("RelativeImageSizeM");
					this.OnRelativeImageSizeMChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_RelativeAFCenterX", DbType="Float")]
		public System.Nullable<double> RelativeAFCenterX
		{
			get
			{
				return this._RelativeAFCenterX;
			}
			set
			{
				if ((this._RelativeAFCenterX != value))
				{
					this.OnRelativeAFCenterXChanging(value);
					this.SendPropertyChanging();
					this._RelativeAFCenterX = value;
					this.SendPropertyChanged("RelativeAFCenterX");
					this.OnRelativeAFCenterXChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_RelativeAFCenterY", DbType="Float")]
		public System.Nullable<double> RelativeAFCenterY
		{
			get
			{
				return this._RelativeAFCenterY;
			}
			set
			{
				if ((this._RelativeAFCenterY != value))
				{
					this.OnRelativeAFCenterYChanging(value);
					this.SendPropertyChanging();
					this._RelativeAFCenterY = value;
					this.SendPropertyChanged("RelativeAFCenterY");
					this.OnRelativeAFCenterYChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_RelativeAFSizeK", DbType="Float")]
		public System.Nullable<double> RelativeAFSizeK
		{
			get
			{
				return this._RelativeAFSizeK;
			}
			set
			{
				if ((this._RelativeAFSizeK != value))
				{
					this.OnRelativeAFSizeKChanging(value);
					this.SendPropertyChanging();
					this._RelativeAFSizeK = value;
					this.SendPropertyChanged("RelativeAFSizeK");
					this.OnRelativeAFSizeKChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_RelativeAFSizeM", DbType="Float")]
		public System.Nullable<double> RelativeAFSizeM
		{
			get
			{
				return this._RelativeAFSizeM;
			}
			set
			{
				if ((this._RelativeAFSizeM != value))
				{
					this.OnRelativeAFSizeMChanging(value);
					this.SendPropertyChanging();
					this._RelativeAFSizeM = value;
					this.SendPropertyChanged("RelativeAFSizeM");
					this.OnRelativeAFSizeMChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_NoObjectHologramID", DbType="Int")]
		public System.Nullable<int> NoObjectHologramID
		{
			get
			{
				return this._NoObjectHologramID;
			}
			set
			{
				if ((this._NoObjectHologramID != value))
				{
					this.OnNoObjectHologramIDChanging(value);
					this.SendPropertyChanging();
					this._NoObjectHologramID = value;
					this.SendPropertyChanged("NoObjectHologramID");
					this.OnNoObjectHologramIDChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_ReconstructionFocalLength", DbType="Float")]
		public System.Nullable<double> ReconstructionFocalLength
		{
			get
			{
				return this._ReconstructionFocalLength;
			}
			set
			{
				if ((this._ReconstructionFocalLength != value))
				{
					this.OnReconstructionFocalLengthChanging(value);
					this.SendPropertyChanging();
					this._ReconstructionFocalLength = value;
					this.SendPropertyChanged("ReconstructionFocalLength");
					this.OnReconstructionFocalLengthChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_ImageWidth", DbType="Int")]
		public System.Nullable<int> ImageWidth
		{
			get
			{
				return this._ImageWidth;
			}
			set
			{
				if ((this._ImageWidth != value))
				{
					this.OnImageWidthChanging(value);
					this.SendPropertyChanging();
					this._ImageWidth = value;
					this.SendPropertyChanged("ImageWidth");
					this.OnImageWidthChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_ImageHeight", DbType="Int")]
		public System.Nullable<int> ImageHeight
		{
			get
			{
				return this._ImageHeight;
			}
			set
			{
				if ((this._ImageHeight != value))
				{
					this.OnImageHeightChanging(value);
					this.SendPropertyChanging();
					this._ImageHeight = value;
					this.SendPropertyChanged("ImageHeight");
					this.OnImageHeightChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_ImageMinSizeFocalDistance", DbType="Float")]
		public System.Nullable<double> ImageMinSizeFocalDistance
		{
			get
			{
				return this._ImageMinSizeFocalDistance;
			}
			set
			{
				if ((this._ImageMinSizeFocalDistance != value))
				{
					this.OnImageMinSizeFocalDistanceChanging(value);
					this.SendPropertyChanging();
					this._ImageMinSizeFocalDistance = value;
					this.SendPropertyChanged("ImageMinSizeFocalDistance");
					this.OnImageMinSizeFocalDistanceChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_ImageMaxSizeFocalDistance", DbType="Float")]
		public System.Nullable<double> ImageMaxSizeFocalDistance
		{
			get
			{
				return this._ImageMaxSizeFocalDistance;
			}
			set
			{
				if ((this._ImageMaxSizeFocalDistance != value))
				{
					this.OnImageMaxSizeFocalDistanceChanging(value);
					this.SendPropertyChanging();
					this._ImageMaxSizeFocalDistance = value;
					this.SendPropertyChanged("ImageMaxSizeFocalDistance");
					this.OnImageMaxSizeFocalDistanceChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_UmPerPixel", DbType="Float")]
		public System.Nullable<double> UmPerPixel
		{
			get
			{
				return this._UmPerPixel;
			}
			set
			{
				if ((this._UmPerPixel != value))
				{
					this.OnUmPerPixelChanging(value);
					this.SendPropertyChanging();
					this._UmPerPixel = value;
					this.SendPropertyChanged("UmPerPixel");
					this.OnUmPerPixelChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Quadrant", DbType="Int")]
		public System.Nullable<int> Quadrant
		{
			get
			{
				return this._Quadrant;
			}
			set
			{
				if ((this._Quadrant != value))
				{
					this.OnQuadrantChanging(value);
					this.SendPropertyChanging();
					this._Quadrant = value;
					this.SendPropertyChanged("Quadrant");
					this.OnQuadrantChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_ReferenceHologramID", DbType="Int")]
		public System.Nullable<int> ReferenceHologramID
		{
			get
			{
				return this._ReferenceHologramID;
			}
			set
			{
				if ((this._ReferenceHologramID != value))
				{
					this.OnReferenceHologramIDChanging(value);
					this.SendPropertyChanging();
					this._ReferenceHologramID = value;
					this.SendPropertyChanged("ReferenceHologramID");
					this.OnReferenceHologramIDChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_ExposureTimeMs", DbType="Float")]
		public System.Nullable<double> ExposureTimeMs
		{
			get
			{
				return this._ExposureTimeMs;
			}
			set
			{
				if ((this._ExposureTimeMs != value))
				{
					this.SendPropertyChanging();
					this._ExposureTimeMs = value;
					this.SendPropertyChanged("ExposureTimeMs");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_LaserType", DbType="NVarChar(50)")]
		public string LaserType
		{
			get
			{
				return this._LaserType;
			}
			set
			{
				if ((this._LaserType != value))
				{
					this.SendPropertyChanging();
					this._LaserType = value;
					this.SendPropertyChanged("LaserType");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_LensNA", DbType="Float")]
		public System.Nullable<double> LensNA
		{
			get
			{
				return this._LensNA;
			}
			set
			{
				if ((this._LensNA != value))
				{
					this.SendPropertyChanging();
					this._LensNA = value;
					this.SendPropertyChanged("LensNA");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_QuadrantRotation", DbType="Int")]
		public System.Nullable<int> QuadrantRotation
		{
			get
			{
				return this._QuadrantRotation;
			}
			set
			{
				if ((this._QuadrantRotation != value))
				{
					this.SendPropertyChanging();
					this._QuadrantRotation = value;
					this.SendPropertyChanged("QuadrantRotation");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_WaveLengthMatching", DbType="Float")]
		public System.Nullable<double> WaveLengthMatching
		{
			get
			{
				return this._WaveLengthMatching;
			}
			set
			{
				if ((this._WaveLengthMatching != value))
				{
					this.SendPropertyChanging();
					this._WaveLengthMatching = value;
					this.SendPropertyChanged("WaveLengthMatching");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="FK_PIPanoramaHolograms_PIHolograms", Storage="_PIPanoramaHolograms", ThisKey="HologramID", OtherKey="HologramID", DeleteRule="NO ACTION")]
		public EntitySet<PIPanoramaHologram> PIPanoramaHolograms
		{
			get
			{
				return this._PIPanoramaHolograms;
			}
			set
			{
				this._PIPanoramaHolograms.Assign(value);
			}
		}
		
		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="FK_PIReconstructs_PIHolograms", Storage="_PIReconstructs", ThisKey="HologramID", OtherKey="HologramID", DeleteRule="NO ACTION")]
		public EntitySet<PIReconstruct> PIReconstructs
		{
			get
			{
				return this._PIReconstructs;
			}
			set
			{
				this._PIReconstructs.Assign(value);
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
		
		private void attach_PIPanoramaHolograms(PIPanoramaHologram entity)
		{
			this.SendPropertyChanging();
			entity.PIHologram = this;
		}
		
		private void detach_PIPanoramaHolograms(PIPanoramaHologram entity)
		{
			this.SendPropertyChanging();
			entity.PIHologram = null;
		}
		
		private void attach_PIReconstructs(PIReconstruct entity)
		{
			this.SendPropertyChanging();
			entity.PIHologram = this;
		}
		
		private void detach_PIReconstructs(PIReconstruct entity)
		{
			this.SendPropertyChanging();
			entity.PIHologram = null;
		}
	}
}
#pragma warning restore 1591
