using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Models.Legacy;
using System;
using System.Linq;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
	public static class SingleFrameSegmentation
	{
		/// <summary>
		/// Runs a segmentation on the given frame according to given settings or frame settings if settings not provided.
		/// </summary>
		/// <param name="frame">Single frame data</param>
		/// <param name="settings">Settings for the analysis (otherwise frame settings are used)</param>
		public static SegmentationResult Run(ModelFrame frame, RENRIVAN.ImageApplications.Segmentation.SegmentationUserSettings settings = null)
		{
			// A frame without a holographic channel yields null, not an empty result.
			if (!frame.HasHolographic)
			{
				return null;
			}

			// Explicit settings take precedence over the frame's own settings.
			ImageApplications.Segmentation.SegmentationUserSettings actualSettings = settings ?? frame.SegmentationSettings;
			if (actualSettings == null)
			{
				return null;
			}

			// Create segmentation handler (segmentation will be run off-GUI thread)
			ImageApplications.Segmentation.SegmentationHandler segmentation = new ImageApplications.Segmentation.SegmentationHandler();

			ChannelImage holo = frame.Holographic.GetChannelImage();

			if (holo == null)
			{
				return null;
			}

			Common.ImageData segData =  holo.GetData();

			// Only Gray32Float data is accepted, because the IPImage below is created with that
			// format from the raw data.
			if(segData == null || !segData.ValidUnmanaged || segData.Format != System.Windows.Media.PixelFormats.Gray32Float)
			{
				// Frees the data acquired so far before returning null.
				if (segData != null)
				{
					segData.Dispose();
				}
				holo.Dispose();
				return null;
			}

			segmentation.SetImage(new ImageProcessing.IPImage(segData.Width, segData.Height, ImageProcessing.IPImage.DataFormat.Gray32Float, segData.Data, segData.DataRowStridePixels)
				{ Min = holo.MinValue, Max = holo.MaxValue } );

			ImageApplications.Segmentation.SegmentationSettings segSettings;

			// Settings that carry old-revision handler settings use those instead of
			// ToHandlerSettings.
			if (actualSettings.HasOldRevisionHandlerSettings())
			{
				segSettings = actualSettings.GetOldRevisionHandlerSettings();
			}
			else
			{
				segSettings = actualSettings.ToHandlerSettings();
			}

			// Run segmentation (sync)
			segmentation.Update(segSettings, ImageApplications.Segmentation.SegmentationHandler.UpdateMode.None, System.Threading.CancellationToken.None);


			SegmentationResult ret = new SegmentationResult(frame, actualSettings, segmentation.GetObjects().Select(o => new ModelCell(o, frame)), segData.Width, segData.Height, holo.XYscaleUmPerPixel);

			// Dispose unmanaged resources (frame holo, segementation)
			segmentation.Dispose();
			// segData and holo are kept until after the result is built, and are disposed here.
			segData.Dispose();
			holo.Dispose();

			return ret;
		}
	}
}
