namespace RENRIVAN.ImageDatabase
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using RENRIVAN.Common;
	using RENRIVAN.ImageApplications;

	/// <summary>
	/// Defines a image within a <see cref="ImageDBImage">ImageDBImage</see>.
	/// </summary>
	public class ImageDBFrameChannel
	{
		/// <summary>
		/// 
		/// </summary>
		public int HologramID = -1;


		/// <summary>
		/// 
		/// </summary>
		public int PhaseContrastID = -1;


		/// <summary>
		/// 
		/// </summary>
		public int PanoramaID = -1;


		/// <summary>
		/// 
		/// </summary>
		public int FlsChannelAID = -1;


		/// <summary>
		/// 
		/// </summary>
		public int FlsChannelBID = -1;


		/// <summary>
		/// Initializes a new instance of the <see cref="ImageDBFrameChannel">ImageDBFrameChannel</see> class.
		/// </summary>
		/// <param name="db">The <see cref="ImageDB">ImageDB</see> object instance to operate on.</param>
		/// <param name="frame">The <see cref="ImageDBFrame">ImageDBFrame</see> object this channel belongs to.</param>
		internal ImageDBFrameChannel(ImageDB db, ImageDBFrame frame)
		{
			this.mImageDB = db;
			this.Frame = frame;
		}


		/// <summary>
		/// 
		/// </summary>
		public ImageDB ImageDB
		{
			get
			{
				return this.mImageDB;
			}
		}


		/// <summary>
		/// 
		/// </summary>
		public ImageDBFrame Frame;


		/// <summary>
		/// 
		/// </summary>
		public Channels ChannelType;


		/// <summary>
		/// 
		/// </summary>
		public ChannelOptions ChannelOption;


		/// <summary>
		/// 
		/// </summary>
		public bool IsPanorama;


		/// <summary>
		/// 
		/// </summary>
		public short LensMagnification
		{
			// The lens is taken from the hologram first, then from the phase contrast image, and
			// defaults to 20.
			get
			{
				if (this.DBHologram != null)
				{
					if (this.DBHologram.Lens.HasValue == true)
					{
						return this.DBHologram.Lens.Value;
					}
				}

				if (this.DBPhaseContrastImage != null)
				{
					if (this.DBPhaseContrastImage.Lens.HasValue == true)
					{
						return this.DBPhaseContrastImage.Lens.Value;
					}
				}

				return 20;
			}
		}


		/// <summary>
		/// 
		/// </summary>
		public short WaveLengthNm
		{
			get
			{
				if (this.DBHologram != null)
				{
					if (this.DBHologram.LaserWaveLength.HasValue == true)
					{
						return this.DBHologram.LaserWaveLength.Value;
					}
				}

				// 633 nm is returned when no hologram wavelength is stored.
				return 633;
			}
		}


		/// <summary>
		/// 
		/// </summary>
		public double RefIndexObject
		{
			get
			{
				if (this.DBHologram != null)
				{
					if (this.DBHologram.RefIndexObject.HasValue == true)
					{
						return (double)this.DBHologram.RefIndexObject.Value;
					}
				}

				// The defaults are 1.0 for the object index and 0.0 for the medium index when no
				// hologram value exists.
				return 1.0;
			}
		}


		/// <summary>
		/// 
		/// </summary>
		public double RefIndexMedium
		{
			get
			{
				if (this.DBHologram != null)
				{
					if (this.DBHologram.RefIndexMedium.HasValue == true)
					{
						return (double)this.DBHologram.RefIndexMedium.Value;
					}
				}

				return 0.0;
			}
		}


		/// <summary>
		/// 
		/// </summary>
		public double UmPerPixel
		{
			get
			{
				if (this.DBPhaseMatrix != null)
				{
					if (this.DBPhaseMatrix.MicronsPerPixel.HasValue == true)
					{
						return (double)this.DBPhaseMatrix.MicronsPerPixel.Value;
					}
				}

				// Without a stored scale, one pixel counts as 1 micron.
				return 1.0;
			}
		}


		/// <summary>
		/// 
		/// </summary>
		/// <returns>
		/// Composed int thumb image id with property MSB 4  bits inside
		/// </returns>
		public int GetThumbImageID()
		{
			// Code 0 and ID 0 remain when the channel is neither a panorama, a hologram nor a
			// phase contrast image.
			int code = 0;
			int id = 0;

			// Panorama is checked first, so a panorama channel always gets code 1 whatever its
			// ChannelType.
			if (this.IsPanorama)
			{
				id = this.PanoramaID;
				code = 1;
			}
			else if (this.ChannelType == Channels.Hologram)
			{
				id = this.HologramID;
				code = 2;
			}
			else if (this.ChannelType == Channels.PhaseContrast)
			{
				id = this.PhaseContrastID;				
				code = 3;
			}

			// The thumb ID packs a source code into bits 28 to 30 and the record ID into the low
			// 28 bits. For example, hologram ID 42 gives (2 << 28) | 42 = 0x2000002A. IDs above
			// 0x0FFFFFFF lose their high bits, and a channel matching no branch yields 0.
			id = ( (code & 0x7) << 28) | (0xFFFFFFF & id);

			return id;
		}



		/// <summary>
		/// 
		/// </summary>
		/// <param name="refIndexCells"></param>
		/// <param name="refIndexMedium"></param>
		public void SaveRefIndexes(double refIndexCells, double refIndexMedium)
		{
			if (this.DBHologram != null)
			{
				this.DBHologram.RefIndexObject = refIndexCells;
				this.DBHologram.RefIndexMedium = refIndexMedium;
				// Refractive indexes can only be saved on a hologram. For other channels the call
				// does nothing.
				this.mImageDB.DB.PIHolograms.Update(this.DBHologram);
			}
		}


		/// <summary>
		/// 
		/// </summary>
		/// <param name="paletteItems"></param>
		/// <param name="max"></param>
		/// <param name="min"></param>
		public void SaveColoring(List<PaletteItem> paletteItems, float max, float min)
		{
			// Coloring is stored on a reconstructed image that hangs off a phase matrix. If both
			// are missing, the reconstruct objects are created for the hologram. This is only
			// possible when a hologram ID is set.
			if (this.DBReconstructedImage == null && this.DBPhaseMatrix == null)
			{
				// We need a DBPhaseMatrix object to save color settings
				if (this.HologramID > 0)
				{
					// Create (possibly) missing DBPhaseMatrix 
					PIReconstruct reconstruct;
					PIPhaseMatrix pm;
					this.mImageDB.GetReconstructDBObjects(this.HologramID, out reconstruct, out pm, true);
				}
			}

			// The getters are evaluated again here; because null is not cached, they now find a
			// phase matrix created above.
			if (this.DBReconstructedImage == null && this.DBPhaseMatrix == null)
			{
				// If this is still useless, throw exception
				throw new InvalidOperationException("IMAGEDB: Must have a DBPhaseMatrix to save coloring");
			}
			else if (this.DBReconstructedImage == null && this.DBPhaseMatrix != null)
			{
				// PhaseMatrix but no ReconstructedImage exists, create new
				this.DBReconstructedImage = new PIReconstructedImage();
				// The new reconstructed image is linked to the phase matrix ID and added before
				// the palette is written, so the update below has a stored row to change.
				this.mImageDB.DB.PIReconstructedImages.Add(this.DBPhaseMatrix.PhaseMatrixID, this.DBReconstructedImage);
			}

			if (this.DBReconstructedImage != null)
			{
				// We have a DBReconstructedImage to save coloring settings on

				int? paletteID = this.DBReconstructedImage.PaletteID;
				// A missing or stale palette ID gets a fresh palette row, so the items below
				// always belong to an existing palette.
				if (paletteID.HasValue == false || this.mImageDB.DB.PIPalettes.GetPaletteByPaletteID(paletteID.Value) == null)
				{
					// paletteID does not exists in data base, new palette and palette-items needed
					paletteID = this.mImageDB.DB.PIPalettes.Add(new PIPalette());
				}

				// Build PIPaletteItems
				List<PIPaletteItem> pil = new List<PIPaletteItem>();
				foreach (PaletteItem i in paletteItems)
				{
					PIPaletteItem pi = new PIPaletteItem();

					// PaletteItem components are cast to int for storage, and cast back to byte
					// when read.
					pi.R = (int)i.R;
					pi.G = (int)i.G;
					pi.B = (int)i.B;
					pi.Position = (int)i.Position;

					pil.Add(pi);
				}

				// The palette items are replaced as a whole list. The reconstructed image is
				// updated only after its palette holds the new items.
				this.mImageDB.DB.PIPaletteItems.SetListForPalette(paletteID.Value, pil);

				// Set PaletteID and save coloring settings
				this.DBReconstructedImage.PaletteID = paletteID;

				this.DBReconstructedImage.LowerBound = min;
				this.DBReconstructedImage.UpperBound = max;
				this.mImageDB.DB.PIReconstructedImages.Update(this.DBReconstructedImage);
			}
		}


		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public List<PaletteItem> GetColorPaletteItems()
		{
			int paletteID = 0;

			if (this.DBReconstructedImage != null)
			{
				// Without a reconstructed image or a palette ID, 0 is looked up. An empty result
				// falls back to black and white.
				paletteID = this.DBReconstructedImage.PaletteID.GetValueOrDefault(0);
			}

			IEnumerable<PIPaletteItem> pil = this.mImageDB.DB.PIPaletteItems.GetPaletteItemsByPaletteID(paletteID);

			if (pil != null && pil.Any())
			{
				List<PaletteItem> palette = new List<PaletteItem>();

				foreach (PIPaletteItem i in pil)
				{
					// Add palette item to return list
					palette.Add(new PaletteItem((byte)i.R.GetValueOrDefault(0), (byte)i.G.GetValueOrDefault(0), (byte)i.B.GetValueOrDefault(0), (byte)i.Position.GetValueOrDefault(0)));
				}

				// Ensure palette consists of at least two elements
				if (palette.Count >= 2)
				{
					// Stops are returned sorted by Position, whatever order they were stored in.
					return palette.OrderBy(i => i.Position).ToList();
				}
			}

			// Fallback on black and white
			return PaletteItem.BlackWhite;
		}


		/// <summary>
		/// 
		/// </summary>
		/// <param name="max"></param>
		/// <param name="min"></param>
		public void GetColorBounds(out float max, out float min)
		{
			// Without stored bounds the range defaults to 0 to 1.
			min = (float)(this.DBReconstructedImage != null ? this.DBReconstructedImage.LowerBound.GetValueOrDefault(0.0) : 0.0);
			max = (float)(this.DBReconstructedImage != null ? this.DBReconstructedImage.UpperBound.GetValueOrDefault(1.0) : 1.0);
		}


		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public int GetPhaseMatrixID()
		{
			if (this.DBPhaseMatrix == null)
			{
				// 0 signals that no phase matrix exists.
				return 0;
			}
			else
			{
				return this.DBPhaseMatrix.PhaseMatrixID;
			}
		}


		/// <summary>
		/// Create new <see cref="PISegmentation">PISegmentation</see> if not exsiting and
		/// cretea neccesarry db objects
		/// </summary>
		/// <param name="create"></param>
		/// <returns><see cref="PISegmentation">PISegmentation</see></returns>
		internal PISegmentation GetOrCreateDBSegmentation(bool create = false)
		{
			// Without create, only an existing segmentation is returned, or null.
			if (create == true)
			{
				// The phase matrix may have to be created first, because a segmentation is keyed
				// by the phase matrix ID.
				if (this.DBSegmentation == null && this.DBPhaseMatrix == null)
				{
					// We need a DBPhaseMatrix object to save segmentation settings
					if (this.HologramID > 0)
					{
						// Create (possibly) missing DBPhaseMatrix 
						PIReconstruct reconstruct;
						PIPhaseMatrix pm;
						this.mImageDB.GetReconstructDBObjects(this.HologramID, out reconstruct, out pm, true);
					}
				}

				if (this.DBSegmentation == null && this.DBPhaseMatrix != null)
				{
					// We have a DBPhaseMatrix object and no segmentation, create a new
					this.DBSegmentation = new PISegmentation();
					this.mImageDB.DB.PISegmentations.Add(this.DBPhaseMatrix.PhaseMatrixID, this.DBSegmentation);
				}
			}

			return this.DBSegmentation;
		}


		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		internal PISegmentationResult GetOrCreateDBSegmentationResult()
		{
			if (this.DBSegmentationResult == null)
			{
				// This call does not pass create, so a result is created only when a segmentation
				// already exists. Otherwise null is returned.
				this.GetOrCreateDBSegmentation();
				if (this.DBSegmentation != null)
				{
					this.DBSegmentationResult = new PISegmentationResult();
					this.mImageDB.DB.PISegmentationResults.Add(this.DBSegmentation.SegmentationID, this.DBSegmentationResult);
				}
			}

			return this.DBSegmentationResult;
		}


		/// <summary>
		/// 
		/// </summary>
		internal bool HasSegmentation
		{
			get
			{
				return this.DBSegmentationResult != null;
			}
		}


		/// <summary>
		/// 
		/// </summary>
		internal bool HasSegmentationSettings
		{
			get
			{
				return this.DBSegmentation != null;
			}
		}


		/// <summary>
		/// 
		/// </summary>
		internal int SegmentationResultNbrOfCells
		{
			get
			{
				if (this.DBSegmentationResult == null)
				{
					return 0;
				}
				else
				{
					return this.DBSegmentationResult.NumberOfCells.GetValueOrDefault();
				}
			}
		}


		/// <summary>
		/// 
		/// </summary>
		internal int SegmentationResultNbrOfEdgeCells
		{
			get
			{
				if (this.DBSegmentationResult == null)
				{
					return 0;
				}
				else
				{
					return this.DBSegmentationResult.NbrOfEdgeCells.GetValueOrDefault();
				}
			}
		}


		/// <summary>
		/// 
		/// </summary>
		internal double SegmentationResultConfluency
		{
			get
			{
				if (this.DBSegmentationResult == null)
				{
					return 0;
				}
				else
				{
					return this.DBSegmentationResult.Confluency.GetValueOrDefault();
				}
			}
		}


		/// <summary>
		/// DB object
		/// </summary>
		private PIHologram mDBHologram;


		/// <summary>
		/// DB object
		/// </summary>
		private PIReconstruct mDBReconstruct;


		/// <summary>
		/// DB object
		/// </summary>
		private PIPhaseMatrix mDBPhaseMatrix;


		/// <summary>
		/// DB object
		/// </summary>
		private PIReconstructedImage mDBReconstructedImage;


		/// <summary>
		/// DB object
		/// </summary>
		private PISegmentation mDBSegmentation;


		/// <summary>
		/// DB object
		/// </summary>
		private PISegmentationResult mDBSegmentationResult;


		/// <summary>
		/// DB object
		/// </summary>
		private PIPhContrastImage mDBPhaseContrastImage;


		/// <summary>
		/// DB object
		/// </summary>
		private PIPanorama mDBPanorama;


		/// <summary>
		/// 
		/// </summary>
		private ImageDB mImageDB;


		/// <summary>
		/// 
		/// </summary>
		private PIHologram DBHologram
		{
			get
			{
				// The lazy getters cache only non-null results, so while a record is missing every
				// access queries again. This is what lets a record created later be picked up
				// without clearing the cache. IDs of zero or below mean that no record is linked.
				if (this.mDBHologram == null && this.HologramID > 0)
				{
					this.mDBHologram = this.mImageDB.DB.PIHolograms.GetHologramByHologramID(this.HologramID);
				}

				return this.mDBHologram;
			}
			set
			{
				this.mDBHologram = value;
			}
		}


		/// <summary>
		/// 
		/// </summary>
		private PIReconstruct DBReconstruct
		{
			get
			{
				// The lookup chain runs hologram, then reconstruct, then phase matrix, then
				// reconstructed image or segmentation, then segmentation result. A missing link
				// makes everything after it null.
				if (this.mDBReconstruct == null && this.DBHologram != null)
				{
					this.mDBReconstruct = this.mImageDB.DB.PIReconstructs.GetFirstReconstructByHologramID(this.DBHologram.HologramID);
				}

				return this.mDBReconstruct;
			}
			set
			{
				this.mDBReconstruct = value;
			}
		}


		/// <summary>
		/// 
		/// </summary>
		private PIPhaseMatrix DBPhaseMatrix
		{
			get
			{
				if (this.mDBPhaseMatrix == null && this.DBReconstruct != null)
				{
					this.mDBPhaseMatrix = this.mImageDB.DB.PIPhaseMatrices.GetPhaseMatrixByReconstructID(this.DBReconstruct.ReconstructID);
				}

				return this.mDBPhaseMatrix;
			}
			set
			{
				this.mDBPhaseMatrix = value;
			}
		}


		/// <summary>
		/// 
		/// </summary>
		private PIReconstructedImage DBReconstructedImage
		{
			get
			{
				if (this.mDBReconstructedImage == null && this.DBPhaseMatrix != null)
				{
					this.mDBReconstructedImage = this.mImageDB.DB.PIReconstructedImages.GetReconstructedImageByPhaseMatrixID(this.DBPhaseMatrix.PhaseMatrixID);
				}

				return this.mDBReconstructedImage;
			}
			set
			{
				this.mDBReconstructedImage = value;
			}
		}


		/// <summary>
		/// 
		/// </summary>
		private PISegmentation DBSegmentation
		{
			get
			{
				if (this.mDBSegmentation == null && this.DBPhaseMatrix != null)
				{
					this.mDBSegmentation = this.mImageDB.DB.PISegmentations.GetSegmentationByPhaseMatrixID(this.DBPhaseMatrix.PhaseMatrixID);
				}

				return this.mDBSegmentation;
			}
			set
			{
				this.mDBSegmentation = value;
			}
		}


		/// <summary>
		/// 
		/// </summary>
		private PISegmentationResult DBSegmentationResult
		{
			get
			{
				if (this.mDBSegmentationResult == null && this.DBSegmentation != null)
				{
					this.mDBSegmentationResult = this.mImageDB.DB.PISegmentationResults.GetSegmentationResultBySegmentationID(this.DBSegmentation.SegmentationID);
				}

				return this.mDBSegmentationResult;
			}
			set
			{
				this.mDBSegmentationResult = value;
			}
		}


		/// <summary>
		/// 
		/// </summary>
		private PIPhContrastImage DBPhaseContrastImage
		{
			get
			{
				if (this.mDBPhaseContrastImage == null && this.PhaseContrastID > 0)
				{
					this.mDBPhaseContrastImage = this.mImageDB.DB.PIPhContrastImages.GetPhContrastImageByPhContrastImageID(this.PhaseContrastID);
				}

				return this.mDBPhaseContrastImage;
			}
			set
			{
				this.mDBPhaseContrastImage = value;
			}
		}


		/// <summary>
		/// 
		/// </summary>
		private PIPanorama DBPanorama
		{
			get
			{
				if (this.mDBPanorama == null && this.PanoramaID > 0)
				{
					this.mDBPanorama = this.mImageDB.DB.PIPanoramas.GetPanoramaByPanoramaID(this.PanoramaID);
				}

				return this.mDBPanorama;
			}
			set
			{
				this.mDBPanorama = value;
			}      
		}



		/// <summary>
		/// Clears the cached database objects so they are reloaded on next access.
		/// </summary>
		public void ClearCachedValues()
		{
			// All cached records are cleared together, so the whole chain is reloaded from the
			// same database state.
			this.mDBHologram = null;
			this.mDBReconstruct = null;
			this.mDBPhaseMatrix = null;
			this.mDBReconstructedImage = null;
			this.mDBSegmentation = null;
			this.mDBSegmentationResult = null;
			this.mDBPhaseContrastImage = null;
			this.mDBPanorama = null;
		}


		/// <summary>
		/// 
		/// </summary>
		public bool HasFluorescenceChanelA;

		/// <summary>
		/// 
		/// </summary>
		public bool HasFluorescenceChanelB;
	}
}
