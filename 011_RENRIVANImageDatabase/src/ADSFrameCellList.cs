/*
 * Maps one database row per frame and setting pair and packs that frame's cells into the
 * compressed Data column. SaveCells turns Cells into bytes through WriteFrameCells and LoadCells
 * rebuilds Cells from Data through ParseFrameCells, so Cells must be saved before the row is
 * stored and loaded after it is read. The layout is a version byte of 2, a cell count, then per
 * cell 41 floats, a perimeter point count and, above two points, a start point with delta-coded
 * steps, all gzip-compressed.
 */
using PetaPoco;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace RENRIVAN.ImageDatabase
{
    /// <summary>
    /// ExplicitColumns maps only the members marked Column, so the Cells field is never read or
    /// written by the database layer.
    /// </summary>
    [TableName("ADSFrameCellLists")]
    [PrimaryKey("ID")]
    [ExplicitColumns]
    public class ADSFrameCellList
    {
        [Column] public int ID { get; set; }
        [Column] public Guid Frame { get; set; }
        [Column] public Guid Setting { get; set; }
        [Column] public DateTime TimeStamp { get; set; }

        [Column] public byte[] Data { get; set; }


        public ADSCell[] Cells;

        /// <summary>
        /// Parses a copy of Data; when Data is null the current Cells stay as they are, but empty
        /// or unreadable Data sets Cells to null.
        /// </summary>
        public void LoadCells()
        {
            if (Data != null)
            {
                Cells = ParseFrameCells(Data.ToArray());
            }
        }
        /// <summary>
        /// Does nothing when Cells is null, so the previous Data is kept.
        /// </summary>
        public void SaveCells()
        {
            if (Cells != null)
            {
                Data = WriteFrameCells(Cells);
            }
        }

        #region private static: Write and Parse

        private static byte[] WriteFrameCells(ADSCell[] cells)
        {
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            MemoryStream outp = new MemoryStream(0x8000);
            // The writer leaves outp open so its Position and buffer can still be read after the
            // writer is disposed.
            using (BinaryWriter writer = new BinaryWriter(outp, Encoding.Default, true))
            {
                writer.Write((Byte)2);

                writer.Write((uint)cells.Length);

                foreach (ADSCell cell in cells)
                {
                    foreach (float value in cell.mProperties)
                    {
                        writer.Write(value);
                    }

                    // The point count is half the array length, stored as a ushort; with two or
                    // fewer points only the count is written, and the cell reads back with a null
                    // Perimeter.
                    ushort perimPoints = (ushort)(cell.Perimeter == null ? 0 : cell.Perimeter.Length / 2);
                    writer.Write(perimPoints);

                    if (perimPoints > 2)
                    {
                        writer.Write(cell.Perimeter[0]);
                        writer.Write(cell.Perimeter[1]);
                        // A first pass checks whether every step fits in a signed byte; one
                        // outlying step switches all steps of this cell to shorts. Example: points
                        // (10,20),(12,19),(300,19) give steps (2,-1) and (288,0), so 288 forces
                        // shorts and the perimeter takes 4+4+1+2*2*2 = 17 bytes instead of 13.
                        bool needI16 = false;
                        for (int i = 1; i < perimPoints; i++)
                        {
                            var dx = cell.Perimeter[i * 2 + 0] - cell.Perimeter[i * 2 - 2];
                            var dy = cell.Perimeter[i * 2 + 1] - cell.Perimeter[i * 2 - 1];
                            if (dx < -128 || dx > 127 || dy < -128 || dy > 127)
                            {
                                needI16 = true;
                                break;
                            }
                        }
                        writer.Write(needI16);
                        if (needI16)
                        {
                            for (int i = 1; i < perimPoints; i++)
                            {
                                var dx = cell.Perimeter[i * 2 + 0] - cell.Perimeter[i * 2 - 2];
                                var dy = cell.Perimeter[i * 2 + 1] - cell.Perimeter[i * 2 - 1];
                                writer.Write((short)dx);
                                writer.Write((short)dy);
                            }
                        }
                        else
                        {
                            for (int i = 1; i < perimPoints; i++)
                            {
                                var dx = cell.Perimeter[i * 2 + 0] - cell.Perimeter[i * 2 - 2];
                                var dy = cell.Perimeter[i * 2 + 1] - cell.Perimeter[i * 2 - 1];
                                writer.Write((sbyte)dx);
                                writer.Write((sbyte)dy);
                            }
                        }
                    }
                }
            }

            // GetBuffer returns the whole backing array, which can be longer than the data, so
            // only the bytes up to Position are compressed.
            int saveLen = (int)outp.Position;
            MemoryStream comp = new MemoryStream(saveLen);
            using (GZipStream gzipper = new GZipStream(comp, CompressionMode.Compress))
            {
                gzipper.Write(outp.GetBuffer(), 0, saveLen);
            }

            // Disposing the gzip stream flushes its final block, so the bytes are taken only after
            // the using block.
            return comp.ToArray();
        }

        private static unsafe ADSCell[] ParseFrameCells(byte[] datas)
        {
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            // Empty input, corrupt gzip, an unknown version and truncated data each return null
            // rather than throwing.
            if (datas == null || !datas.Any())
                return null;

            var outp = new MemoryStream(0x8000);
            try
            {
                using (GZipStream gzipper = new GZipStream(new MemoryStream(datas), CompressionMode.Decompress))
                    gzipper.CopyTo(outp);
            }
            catch
            {
                return null;
            }

            var buffer = outp.GetBuffer();
            int length = (int)outp.Position;


            var version = buffer[0];
            if (version != 2)
                return null;

            if (version == 2)
            {
                if (length < 5)
                    return null;

                fixed (byte* start = buffer)
                {
                    byte* end = start + length;
                    byte* pB = start + 1;
                    uint cnt = *(uint*)pB; pB += 4;

                    var res = new ADSCell[cnt];
                    for (int i = 0; i < cnt; i++)
                    {
                        // Each cell needs 164 bytes of floats plus the 2-byte point count before
                        // anything is read.
                        if (end - pB < 166)  // 41 * 4 + 2
                            return null;

                        res[i] = new ADSCell();
                        Marshal.Copy(new IntPtr(pB), res[i].mProperties, 0, ADSCell.NoOfProperties); pB += 164;

                        int pcnt = *(ushort*)pB; pB += 2;
                        // A delta-coded perimeter needs at least 9 bytes, two ints for the start
                        // point and one flag byte; the delta bytes are then checked against the
                        // flag's width before the loop reads them.
                        if (pcnt > 2 && end - pB < 9)
                            return null;
                        if (pcnt > 2)
                        {
                            res[i].Perimeter = new int[pcnt * 2];
                            int x = *(int*)pB; pB += 4;
                            int y = *(int*)pB; pB += 4;
                            bool dI16 = *pB++ != 0;
                            if (end - pB < (pcnt - 1) * 2 * (dI16 ? 2 : 1))
                                return null;
                            res[i].Perimeter[0] = x;
                            res[i].Perimeter[1] = y;
                            if (dI16)
                            {
                                for (int j = 1; j < pcnt; j++)
                                {
                                    // Each step adds to the running point, rebuilding the absolute
                                    // coordinates the writer subtracted.
                                    x += *(short*)pB; pB += 2;
                                    y += *(short*)pB; pB += 2;
                                    res[i].Perimeter[j * 2 + 0] = x;
                                    res[i].Perimeter[j * 2 + 1] = y;
                                }
                            }
                            else
                            {
                                for (int j = 1; j < pcnt; j++)
                                {
                                    x += *(sbyte*)pB++;
                                    y += *(sbyte*)pB++;
                                    res[i].Perimeter[j * 2 + 0] = x;
                                    res[i].Perimeter[j * 2 + 1] = y;
                                }
                            }
                        }
                    }
                    return res;
                }

            }
            return null;
        }
        #endregion
    }
}
