/*
 * Checks two workspace computations against hand-worked numbers: the counts, edge count,
 * confluency and micrometre sizes that SegmentationResult derives from its cells, image size and
 * pixel size, and the panorama StitchingUtils.BuildPanorama assembles from tiles. For stitching,
 * two tiles are cropped at a known offset from one synthetic scene and wrapped in Tile, which owns
 * an unmanaged float buffer. The expected panorama size and a read-back pixel therefore follow
 * from the crop coordinates. Tiles cut from unrelated scenes must give no panorama at all.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.HstudioNG.UI.Functions.Hstudio;
using RENRIVAN.ImageApplications.Stitching;
using RENRIVAN.ImageProcessing;
using RENRIVAN.Tests.ImageApplications;
using Xunit;

namespace RENRIVAN.Tests.HstudioNG.Hstudio
{
    /// <summary>
    /// The workspace jobs whose logic runs without WPF and without a database: the counts a
    /// segmentation saves with its frame, and stitching frames into a panorama.
    /// </summary>
    public class HstudioWorkspaceTests
    {
        private sealed class Tile : IPInputImage
        {
            /// <summary>
            /// The base image gets a fresh unmanaged buffer of four bytes per float, and Dispose
            /// frees it, so each Tile must be disposed, as the using blocks here do.
            /// </summary>
            public Tile(float[] pixels, int w, int h) : base(w, h, DataFormat.Float, Marshal.AllocHGlobal(pixels.Length * 4), w)
            {
                Marshal.Copy(pixels, 0, Data, pixels.Length);
            }
            public override void Dispose() { Marshal.FreeHGlobal(Data); }
        }

        // A smooth random texture, as the stitching tests of 010 use.
        private static float[] Texture(int w, int h, int seed)
        {
            var random = new Random(seed);
            // One blob centre per 150 pixels, which is 160 for the 200 x 120 scene; the fixed seed
            // makes the scene the same on every run.
            var centres = Enumerable.Range(0, w * h / 150).Select(_ => (random.NextDouble() * w, random.NextDouble() * h)).ToArray();
            return SegmentationTests.Blobs(w, h, 3, centres);
        }

        private static float[] Crop(float[] img, int w, int x0, int y0, int cw, int ch)
        {
            var c = new float[cw * ch];
            for (int y = 0; y < ch; y++)
                for (int x = 0; x < cw; x++)
                    c[y * cw + x] = img[(y0 + y) * w + x0 + x];
            return c;
        }

        private static ModelCell Cell(float areaPxl, bool onEdge)
        {
            var cell = new ModelCell { OnEdge = onEdge };
            cell.Features[CellFeature.AREAPXL] = areaPxl;
            return cell;
        }

        [Fact]
        public void SegmentationResult_GivesTheCountsAndConfluencyTheFrameSaves()
        {
            // 100 x 50 pixels at 0.5 µm; three cells cover 500 + 300 + 200 of the 5000 pixels.
            var result = new SegmentationResult(null, null, new[] { Cell(500, false), Cell(300, true), Cell(200, false) }, 100, 50, 0.5);

            // Only the one cell marked OnEdge counts as an edge cell. Confluency is 1000 covered
            // pixels of 5000, the width is 100 px x 0.5 µm, and the area is 50 µm x 25 µm.
            Assert.Equal(3, result.NoOfCells);
            Assert.Equal(1, result.NoOfEdgeCells);
            Assert.Equal(20.0, result.ConfluencyPercent, 6);
            Assert.Equal(50.0, result.ImageWidthUm, 6);
            Assert.Equal(1250.0, result.ImageAreaUm2, 6);
            // An empty image has no confluency rather than a division by zero.
            Assert.Equal(0.0, new SegmentationResult(null, null, new ModelCell[0], 0, 0, 1).ConfluencyPercent);
        }

        [Fact]
        public void StitchFrames_ComposesOverlappingTilesAtTheirOffset()
        {
            float[] scene = Texture(200, 120, 1);
            // The left tile covers scene columns 0-99 and rows 10-99, the right one columns 70-169
            // and rows 16-105. They share 30 columns, and the right tile sits 70 px right and 6 px
            // down, which makes 170 x 96 in all.
            using (var left = new Tile(Crop(scene, 200, 0, 10, 100, 90), 100, 90))
            using (var right = new Tile(Crop(scene, 200, 70, 16, 100, 90), 100, 90))
            using (var builder = new PanoramaBuilder())
            {
                CompositeImage panorama = StitchingUtils.BuildPanorama(builder, new IPInputImage[] { left, right }, CancellationToken.None, null);

                Assert.NotNull(panorama);
                Assert.Equal((170, 96), (builder.PanoramaSize.width, builder.PanoramaSize.height));
                // The panorama shows the scene: a pixel only the right tile covers is read back.
                IntRect r = builder.GetInputImageRect(right);
                float[] pixel = new float[1];
                // Pinned so the native copy writes to a fixed address; freed even if the read
                // throws.
                GCHandle handle = GCHandle.Alloc(pixel, GCHandleType.Pinned);
                try
                {
                    // (99, 89) within the right tile's rectangle is its bottom-right pixel, scene
                    // column 169 and row 105, which lies beyond the left tile.
                    panorama.GetPartToBuffer(new IntRect(r.x + 99, r.y + 89, 1, 1), handle.AddrOfPinnedObject(), 1);
                }
                finally
                {
                    handle.Free();
                }
                Assert.Equal(scene[(16 + 89) * 200 + 70 + 99], pixel[0]);
            }
        }

        [Fact]
        public void StitchFrames_GivesNoPanoramaForTilesThatDoNotOverlap()
        {
            // Seeds 2 and 99 give two unrelated textures, so no offset matches them and
            // BuildPanorama returns null.
            using (var a = new Tile(Texture(100, 90, 2), 100, 90))
            using (var b = new Tile(Texture(100, 90, 99), 100, 90))
            using (var builder = new PanoramaBuilder())
            {
                Assert.Null(StitchingUtils.BuildPanorama(builder, new IPInputImage[] { a, b }, CancellationToken.None, null));
            }
        }
    }
}
