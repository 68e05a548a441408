#pragma warning disable 1591

namespace RENRIVAN.ImageDatabase
{
	using System.Data.Linq;
	using System.Data.Linq.Mapping;
	using System.Data;
	using System.Collections.Generic;
	using System.Linq.Expressions;
	using System.ComponentModel;
	using System;

	[global::System.Data.Linq.Mapping.TableAttribute(Name="PISegmentations")]
	public partial class PISegmentation : INotifyPropertyChanging, INotifyPropertyChanged
	{
		
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);
		
		private int _SegmentationID;
		
		private System.Nullable<int> _PhaseMatrixID;
		
		private System.Nullable<int> _Revision;
		
		private System.Nullable<int> _ThresholdMethod;
		
		private System.Nullable<int> _ThresholdMethodAdaptiveGaussian;
		
		private System.Nullable<int> _ThresholdLevel;
		
		private System.Nullable<int> _MinObjectSize;
		
		private System.Nullable<int> _MaxObjectSize;
		
		private System.Nullable<int> _CloseMarkers;
		
		private System.Nullable<int> _PreSmooth;
		
		private byte[] _ManualSteps;
		
		private System.Nullable<double> _Threshold;
		
		private System.Nullable<double> _Offset;
		
		private System.Nullable<double> _CoreHeight;
		
		private System.Nullable<int> _MinCellSize;
		
		private System.Nullable<int> _MinCoreSize;
		
		private string _Description;
		
		private System.Nullable<int> _BorderGaussianSize;
		
		private System.Nullable<double> _BorderGaussianSigma;
		
		private System.Nullable<int> _BorderOpenSize;
		
		private System.Nullable<int> _BorderRecOpenSize;
		
		private System.Nullable<double> _BorderLowerThreshold;
		
		private System.Nullable<int> _CoreGaussianSize;
		
		private System.Nullable<double> _CoreGaussianSigma;
		
		private System.Nullable<int> _MergeBigCore;
		
		private System.Nullable<int> _MergeNoCore;
		
		private System.Nullable<int> _MergeSmall;
		
		private System.Nullable<double> _MaxCoreRatio;
		
		private EntityRef<PIPhaseMatrix> _PIPhaseMatrix;
		
		private EntityRef<PISegmentationResult> _PISegmentationResult;
		
    #region Extensibility Method Definitions
    partial void OnCreated();
    partial void OnSegmentationIDChanging(int value);
    partial void OnSegmentationIDChanged();
    partial void OnPhaseMatrixIDChanging(System.Nullable<int> value);
    partial void OnPhaseMatrixIDChanged();
    partial void OnRevisionChanging(System.Nullable<int> value);
    partial void OnRevisionChanged();
    partial void OnThresholdMethodChanging(System.Nullable<int> value);
    partial void OnThresholdMethodChanged();
    partial void OnThresholdMethodAdaptiveGaussianChanging(System.Nullable<int> value);
    partial void OnThresholdMethodAdaptiveGaussianChanged();
    partial void OnThresholdLevelChanging(System.Nullable<int> value);
    partial void OnThresholdLevelChanged();
    partial void OnMinObjectSizeChanging(System.Nullable<int> value);
    partial void OnMinObjectSizeChanged();
    partial void OnMaxObjectSizeChanging(System.Nullable<int> value);
    partial void OnMaxObjectSizeChanged();
    partial void OnCloseMarkersChanging(System.Nullable<int> value);
    partial void OnCloseMarkersChanged();
    partial void OnPreSmoothChanging(System.Nullable<int> value);
    partial void OnPreSmoothChanged();
    partial void OnManualStepsChanging(byte[] value);
    partial void OnManualStepsChanged();
    partial void OnThresholdChanging(System.Nullable<double> value);
    partial void OnThresholdChanged();
    partial void OnOffsetChanging(System.Nullable<double> value);
    partial void OnOffsetChanged();
    partial void OnCoreHeightChanging(System.Nullable<double> value);
    partial void OnCoreHeightChanged();
    partial void OnMinCellSizeChanging(System.Nullable<int> value);
    partial void OnMinCellSizeChanged();
    partial void OnMinCoreSizeChanging(System.Nullable<int> value);
    partial void OnMinCoreSizeChanged();
    partial void OnDescriptionChanging(string value);
    partial void OnDescriptionChanged();
    partial void OnBorderGaussianSizeChanging(System.Nullable<int> value);
    partial void OnBorderGaussianSizeChanged();
    partial void OnBorderGaussianSigmaChanging(System.Nullable<double> value);
    partial void OnBorderGaussianSigmaChanged();
    partial void OnBorderOpenSizeChanging(System.Nullable<int> value);
    partial void OnBorderOpenSizeChanged();
    partial void OnBorderRecOpenSizeChanging(System.Nullable<int> value);
    partial void OnBorderRecOpenSizeChanged();
    partial void OnBorderLowerThresholdChanging(System.Nullable<double> value);
    partial void OnBorderLowerThresholdChanged();
    partial void OnCoreGaussianSizeChanging(System.Nullable<int> value);
    partial void OnCoreGaussianSizeChanged();
    partial void OnCoreGaussianSigmaChanging(System.Nullable<double> value);
    partial void OnCoreGaussianSigmaChanged();
    partial void OnMergeBigCoreChanging(System.Nullable<int> value);
    partial void OnMergeBigCoreChanged();
    partial void OnMergeNoCoreChanging(System.Nullable<int> value);
    partial void OnMergeNoCoreChanged();
    partial void OnMergeSmallChanging(System.Nullable<int> value);
    partial void OnMergeSmallChanged();
    partial void OnMaxCoreRatioChanging(System.Nullable<double> value);
    partial void OnMaxCoreRatioChanged();
    #endregion
		
		public PISegmentation()
		{
			this._PIPhaseMatrix = default(EntityRef<PIPhaseMatrix>);
			this._PISegmentationResult = default(EntityRef<PISegmentationResult>);
			OnCreated();
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_SegmentationID", AutoSync=AutoSync.OnInsert, DbType="Int NOT NULL IDENTITY", IsPrimaryKey=true, IsDbGenerated=true)]
		public int SegmentationID
		{
			get
			{
				return this._SegmentationID;
			}
			set
			{
				if ((this._SegmentationID != value))
				{
					this.OnSegmentationIDChanging(value);
					this.SendPropertyChanging();
					this._SegmentationID = value;
					this.SendPropertyChanged("SegmentationID");
					this.OnSegmentationIDChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_PhaseMatrixID", DbType="Int")]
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
					if (this._PIPhaseMatrix.HasLoadedOrAssignedValue)
					{
						throw new System.Data.Linq.ForeignKeyReferenceAlreadyHasValueException();
					}
					this.OnPhaseMatrixIDChanging(value);
					this.SendPropertyChanging();
					this._PhaseMatrixID = value;
					this.SendPropertyChanged("PhaseMatrixID");
					this.OnPhaseMatrixIDChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Revision", DbType="Int")]
		public System.Nullable<int> Revision
		{
			get
			{
				return this._Revision;
			}
			set
			{
				if ((this._Revision != value))
				{
					this.OnRevisionChanging(value);
					this.SendPropertyChanging();
					this._Revision = value;
					this.SendPropertyChanged("Revision");
					this.OnRevisionChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_ThresholdMethod", DbType="Int")]
		public System.Nullable<int> ThresholdMethod
		{
			get
			{
				return this._ThresholdMethod;
			}
			set
			{
				if ((this._ThresholdMethod != value))
				{
					this.OnThresholdMethodChanging(value);
					this.SendPropertyChanging();
					this._ThresholdMethod = value;
					this.SendPropertyChanged("ThresholdMethod");
					this.OnThresholdMethodChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_ThresholdMethodAdaptiveGaussian", DbType="Int")]
		public System.Nullable<int> ThresholdMethodAdaptiveGaussian
		{
			get
			{
				return this._ThresholdMethodAdaptiveGaussian;
			}
			set
			{
				if ((this._ThresholdMethodAdaptiveGaussian != value))
				{
					this.OnThresholdMethodAdaptiveGaussianChanging(value);
					this.SendPropertyChanging();
					this._ThresholdMethodAdaptiveGaussian = value;
					this.SendPropertyChanged("ThresholdMethodAdaptiveGaussian");
					this.OnThresholdMethodAdaptiveGaussianChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_ThresholdLevel", DbType="Int")]
		public System.Nullable<int> ThresholdLevel
		{
			get
			{
				return this._ThresholdLevel;
			}
			set
			{
				if ((this._ThresholdLevel != value))
				{
					this.OnThresholdLevelChanging(value);
					this.SendPropertyChanging();
					this._ThresholdLevel = value;
					this.SendPropertyChanged("ThresholdLevel");
					this.OnThresholdLevelChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_MinObjectSize", DbType="Int")]
		public System.Nullable<int> MinObjectSize
		{
			get
			{
				return this._MinObjectSize;
			}
			set
			{
				if ((this._MinObjectSize != value))
				{
					this.OnMinObjectSizeChanging(value);
					this.SendPropertyChanging();
					this._MinObjectSize = value;
					this.SendPropertyChanged("MinObjectSize");
					this.OnMinObjectSizeChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_MaxObjectSize", DbType="Int")]
		public System.Nullable<int> MaxObjectSize
		{
			get
			{
				return this._MaxObjectSize;
			}
			set
			{
				if ((this._MaxObjectSize != value))
				{
					this.OnMaxObjectSizeChanging(value);
					this.SendPropertyChanging();
					this._MaxObjectSize = value;
					this.SendPropertyChanged("MaxObjectSize");
					this.OnMaxObjectSizeChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_CloseMarkers", DbType="Int")]
		public System.Nullable<int> CloseMarkers
		{
			get
			{
				return this._CloseMarkers;
			}
			set
			{
				if ((this._CloseMarkers != value))
				{
					this.OnCloseMarkersChanging(value);
					this.SendPropertyChanging();
					this._CloseMarkers = value;
					this.SendPropertyChanged("CloseMarkers");
					this.OnCloseMarkersChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_PreSmooth", DbType="Int")]
		public System.Nullable<int> PreSmooth
		{
			get
			{
				return this._PreSmooth;
			}
			set
			{
				if ((this._PreSmooth != value))
				{
					this.OnPreSmoothChanging(value);
					this.SendPropertyChanging();
					this._PreSmooth = value;
					this.SendPropertyChanged("PreSmooth");
					this.OnPreSmoothChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_ManualSteps", DbType="Image", CanBeNull=true, UpdateCheck=UpdateCheck.Never)]
		public byte[] ManualSteps
		{
			get
			{
				return this._ManualSteps;
			}
			set
			{
				if ((this._ManualSteps != value))
				{
					this.OnManualStepsChanging(value);
					this.SendPropertyChanging();
					this._ManualSteps = value;
					this.SendPropertyChanged("ManualSteps");
					this.OnManualStepsChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Threshold", DbType="Float")]
		public System.Nullable<double> Threshold
		{
			get
			{
				return this._Threshold;
			}
			set
			{
				if ((this._Threshold != value))
				{
					this.OnThresholdChanging(value);
					this.SendPropertyChanging();
					this._Threshold = value;
					this.SendPropertyChanged("Threshold");
					this.OnThresholdChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Offset", DbType="Float")]
		public System.Nullable<double> Offset
		{
			get
			{
				return this._Offset;
			}
			set
			{
				if ((this._Offset != value))
				{
					this.OnOffsetChanging(value);
					this.SendPropertyChanging();
					this._Offset = value;
					this.SendPropertyChanged("Offset");
					this.OnOffsetChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_CoreHeight", DbType="Float")]
		public System.Nullable<double> CoreHeight
		{
			get
			{
				return this._CoreHeight;
			}
			set
			{
				if ((this._CoreHeight != value))
				{
					this.OnCoreHeightChanging(value);
					this.SendPropertyChanging();
					this._CoreHeight = value;
					this.SendPropertyChanged("CoreHeight");
					this.OnCoreHeightChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_MinCellSize", DbType="Int")]
		public System.Nullable<int> MinCellSize
		{
			get
			{
				return this._MinCellSize;
			}
			set
			{
				if ((this._MinCellSize != value))
				{
					this.OnMinCellSizeChanging(value);
					this.SendPropertyChanging();
					this._MinCellSize = value;
					this.SendPropertyChanged("MinCellSize");
					this.OnMinCellSizeChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_MinCoreSize", DbType="Int")]
		public System.Nullable<int> MinCoreSize
		{
			get
			{
				return this._MinCoreSize;
			}
			set
			{
				if ((this._MinCoreSize != value))
				{
					this.OnMinCoreSizeChanging(value);
					this.SendPropertyChanging();
					this._MinCoreSize = value;
					this.SendPropertyChanged("MinCoreSize");
					this.OnMinCoreSizeChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Description", DbType="NVarChar(50)")]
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
					this.OnDescriptionChanging(value);
					this.SendPropertyChanging();
					this._Description = value;
					this.SendPropertyChanged("Description");
					this.OnDescriptionChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_BorderGaussianSize", DbType="Int")]
		public System.Nullable<int> BorderGaussianSize
		{
			get
			{
				return this._BorderGaussianSize;
			}
			set
			{
				if ((this._BorderGaussianSize != value))
				{
					this.OnBorderGaussianSizeChanging(value);
					this.SendPropertyChanging();
					this._BorderGaussianSize = value;
					this.SendPropertyChanged("BorderGaussianSize");
					this.OnBorderGaussianSizeChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_BorderGaussianSigma", DbType="Float")]
		public System.Nullable<double> BorderGaussianSigma
		{
			get
			{
				return this._BorderGaussianSigma;
			}
			set
			{
				if ((this._BorderGaussianSigma != value))
				{
					this.OnBorderGaussianSigmaChanging(value);
					this.SendPropertyChanging();
					this._BorderGaussianSigma = value;
					this.SendPropertyChanged("BorderGaussianSigma");
					this.OnBorderGaussianSigmaChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_BorderOpenSize", DbType="Int")]
		public System.Nullable<int> BorderOpenSize
		{
			get
			{
				return this._BorderOpenSize;
			}
			set
			{
				if ((this._BorderOpenSize != value))
				{
					this.OnBorderOpenSizeChanging(value);
					this.SendPropertyChanging();
					this._BorderOpenSize = value;
					this.SendPropertyChanged("BorderOpenSize");
					this.OnBorderOpenSizeChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_BorderRecOpenSize", DbType="Int")]
		public System.Nullable<int> BorderRecOpenSize
		{
			get
			{
				return this._BorderRecOpenSize;
			}
			set
			{
				if ((this._BorderRecOpenSize != value))
				{
					this.OnBorderRecOpenSizeChanging(value);
					this.SendPropertyChanging();
					this._BorderRecOpenSize = value;
					this.SendPropertyChanged("BorderRecOpenSize");
					this.OnBorderRecOpenSizeChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_BorderLowerThreshold", DbType="Float")]
		public System.Nullable<double> BorderLowerThreshold
		{
			get
			{
				return this._BorderLowerThreshold;
			}
			set
			{
				if ((this._BorderLowerThreshold != value))
				{
					this.OnBorderLowerThresholdChanging(value);
					this.SendPropertyChanging();
					this._BorderLowerThreshold = value;
					this.SendPropertyChanged("BorderLowerThreshold");
					this.OnBorderLowerThresholdChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_CoreGaussianSize", DbType="Int")]
		public System.Nullable<int> CoreGaussianSize
		{
			get
			{
				return this._CoreGaussianSize;
			}
			set
			{
				if ((this._CoreGaussianSize != value))
				{
					this.OnCoreGaussianSizeChanging(value);
					this.SendPropertyChanging();
					this._CoreGaussianSize = value;
					this.SendPropertyChanged("CoreGaussianSize");
					this.OnCoreGaussianSizeChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_CoreGaussianSigma", DbType="Float")]
		public System.Nullable<double> CoreGaussianSigma
		{
			get
			{
				return this._CoreGaussianSigma;
			}
			set
			{
				if ((this._CoreGaussianSigma != value))
				{
					this.OnCoreGaussianSigmaChanging(value);
					this.SendPropertyChanging();
					this._CoreGaussianSigma = value;
					this.SendPropertyChanged("CoreGaussianSigma");
					this.OnCoreGaussianSigmaChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_MergeBigCore", DbType="Int")]
		public System.Nullable<int> MergeBigCore
		{
			get
			{
				return this._MergeBigCore;
			}
			set
			{
				if ((this._MergeBigCore != value))
				{
					this.OnMergeBigCoreChanging(value);
					this.SendPropertyChanging();
					this._MergeBigCore = value;
					this.SendPropertyChanged("MergeBigCore");
					this.OnMergeBigCoreChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_MergeNoCore", DbType="Int")]
		public System.Nullable<int> MergeNoCore
		{
			get
			{
				return this._MergeNoCore;
			}
			set
			{
				if ((this._MergeNoCore != value))
				{
					this.OnMergeNoCoreChanging(value);
					this.SendPropertyChanging();
					this._MergeNoCore = value;
					this.SendPropertyChanged("MergeNoCore");
					this.OnMergeNoCoreChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_MergeSmall", DbType="Int")]
		public System.Nullable<int> MergeSmall
		{
			get
			{
				return this._MergeSmall;
			}
			set
			{
				if ((this._MergeSmall != value))
				{
					this.OnMergeSmallChanging(value);
					this.SendPropertyChanging();
					this._MergeSmall = value;
					this.SendPropertyChanged("MergeSmall");
					this.OnMergeSmallChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_MaxCoreRatio", DbType="Float")]
		public System.Nullable<double> MaxCoreRatio
		{
			get
			{
				return this._MaxCoreRatio;
			}
			set
			{
				if ((this._MaxCoreRatio != value))
				{
					this.OnMaxCoreRatioChanging(value);
					this.SendPropertyChanging();
					this._MaxCoreRatio = value;
					this.SendPropertyChanged("MaxCoreRatio");
					this.OnMaxCoreRatioChanged();
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="FK_PISegmentations_PIPhaseMatrix", Storage="_PIPhaseMatrix", ThisKey="PhaseMatrixID", OtherKey="PhaseMatrixID", IsForeignKey=true)]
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
						this._PIPhaseMatrix.Entity = null;
						previousValue.PISegmentations.Remove(this);
					}
					this._PIPhaseMatrix.Entity = value;
					if ((value != null))
					{
						value.PISegmentations.Add(this);
						this._PhaseMatrixID = value.PhaseMatrixID;
					}
					else
					{
						this._PhaseMatrixID = default(Nullable<int>);
					}
					this.SendPropertyChanged("PIPhaseMatrix");
				}
			}
		}
		
		[global::System.Data.Linq.Mapping.AssociationAttribute(Name="FK_SegmentationResults_PISegmentations", Storage="_PISegmentationResult", ThisKey="SegmentationID", OtherKey="SegmentationID", IsUnique=true, IsForeignKey=false, DeleteRule="NO ACTION")]
		public PISegmentationResult PISegmentationResult
		{
			get
			{
				return this._PISegmentationResult.Entity;
			}
			set
			{
				PISegmentationResult previousValue = this._PISegmentationResult.Entity;
				if (((previousValue != value) 
							|| (this._PISegmentationResult.HasLoadedOrAssignedValue == false)))
				{
					this.SendPropertyChanging();
					if ((previousValue != null))
					{
						this._PISegmentationResult.Entity = null;
						previousValue.PISegmentation = null;
					}
					this._PISegmentationResult.Entity = value;
					if ((value != null))
					{
						value.PISegmentation = this;
					}
					this.SendPropertyChanged("PISegmentationResult");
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
