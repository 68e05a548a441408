namespace RENRIVAN.ImageDatabase
{
	using System.Data.Linq;
	using System.Data.Linq.Mapping;
	using System.Data;
	using System.Linq.Expressions;
	
	[global::System.Data.Linq.Mapping.DatabaseAttribute(Name="C:\\Users\\devuser\\AppData\\Local\\Temp\\phidbdata.sdf")]
	public class DataClassesDataContext : System.Data.Linq.DataContext
	{
		private static System.Data.Linq.Mapping.MappingSource mappingSource = new AttributeMappingSource();
		
    public DataClassesDataContext(string connection) : 
				base(connection, mappingSource)
		{
		}
		
    public DataClassesDataContext(System.Data.IDbConnection connection) : 
				base(connection, mappingSource)
		{
		}
		
    public DataClassesDataContext(string connection, System.Data.Linq.Mapping.MappingSource mappingSource) : 
				base(connection, mappingSource)
		{
		}
		
    public DataClassesDataContext(System.Data.IDbConnection connection, System.Data.Linq.Mapping.MappingSource mappingSource) : 
				base(connection, mappingSource)
		{
		}
		
		public System.Data.Linq.Table<PIFlsImage> PIFlsImages
		{
			get
			{
				return this.GetTable<PIFlsImage>();
			}
		}
		
		public System.Data.Linq.Table<PIFrame> PIFrames
		{
			get
			{
				return this.GetTable<PIFrame>();
			}
		}
		
		public System.Data.Linq.Table<PIGroup> PIGroups
		{
			get
			{
				return this.GetTable<PIGroup>();
			}
		}
		
		public System.Data.Linq.Table<PIHologram> PIHolograms
		{
			get
			{
				return this.GetTable<PIHologram>();
			}
		}
		
		public System.Data.Linq.Table<PIPaletteItem> PIPaletteItems
		{
			get
			{
				return this.GetTable<PIPaletteItem>();
			}
		}
		
		public System.Data.Linq.Table<PIPalette> PIPalettes
		{
			get
			{
				return this.GetTable<PIPalette>();
			}
		}
		
		public System.Data.Linq.Table<PIPanoramaHologram> PIPanoramaHolograms
		{
			get
			{
				return this.GetTable<PIPanoramaHologram>();
			}
		}
		
		public System.Data.Linq.Table<PIPanorama> PIPanoramas
		{
			get
			{
				return this.GetTable<PIPanorama>();
			}
		}
		
		public System.Data.Linq.Table<PIPhaseMatrix> PIPhaseMatrixes
		{
			get
			{
				return this.GetTable<PIPhaseMatrix>();
			}
		}
		
		public System.Data.Linq.Table<PIPhContrastImage> PIPhContrastImages
		{
			get
			{
				return this.GetTable<PIPhContrastImage>();
			}
		}
		
		public System.Data.Linq.Table<PIProject> PIProjects
		{
			get
			{
				return this.GetTable<PIProject>();
			}
		}
		
		public System.Data.Linq.Table<PIReconstructedImage> PIReconstructedImages
		{
			get
			{
				return this.GetTable<PIReconstructedImage>();
			}
		}
		
		public System.Data.Linq.Table<PIReconstruct> PIReconstructs
		{
			get
			{
				return this.GetTable<PIReconstruct>();
			}
		}
		
		public System.Data.Linq.Table<PISegmentationResult> PISegmentationResults
		{
			get
			{
				return this.GetTable<PISegmentationResult>();
			}
		}
		
		public System.Data.Linq.Table<PISegmentation> PISegmentations
		{
			get
			{
				return this.GetTable<PISegmentation>();
			}
		}
	}
}
#pragma warning restore 1591
