// Stand-in for OfficeOpenXml.Drawing.Chart.ChartEx (EPPlus 5 and newer): the box-and-whisker chart.
// EPPlus 4.5.3.3 cannot write ChartEx parts, so the chart keeps its title, size, position and
// series as given and adds nothing to the workbook; the data it would show stays in the sheets.
using System.Collections.Generic;

namespace OfficeOpenXml.Drawing.Chart.ChartEx
{
    public class ExcelBoxWhiskerChart
    {
        public ExcelBoxWhiskerChart(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public ExcelChartExTitle Title { get; } = new ExcelChartExTitle();
        public ExcelBoxWhiskerChartSerieCollection Series { get; } = new ExcelBoxWhiskerChartSerieCollection();
        public int Width { get; private set; }
        public int Height { get; private set; }
        public int Top { get; private set; }
        public int Left { get; private set; }

        public void SetSize(int pixelWidth, int pixelHeight)
        {
            Width = pixelWidth;
            Height = pixelHeight;
        }

        public void SetPosition(int pixelTop, int pixelLeft)
        {
            Top = pixelTop;
            Left = pixelLeft;
        }
    }

    public class ExcelChartExTitle
    {
        public string Text { get; set; }
    }

    public class ExcelBoxWhiskerChartSerie
    {
        public ExcelRangeBase Serie { get; set; }
        public ExcelRangeBase XSerie { get; set; }
        public bool ShowOutliers { get; set; } = true;
    }

    public class ExcelBoxWhiskerChartSerieCollection : List<ExcelBoxWhiskerChartSerie>
    {
        public ExcelBoxWhiskerChartSerie Add(ExcelRangeBase serie, ExcelRangeBase xSerie)
        {
            var added = new ExcelBoxWhiskerChartSerie { Serie = serie, XSerie = xSerie };
            Add(added);
            return added;
        }
    }

    public static class ExcelDrawingsChartExExtensions
    {
        public static ExcelBoxWhiskerChart AddBoxWhiskerChart(this ExcelDrawings drawings, string name)
        {
            return new ExcelBoxWhiskerChart(name);
        }
    }
}
