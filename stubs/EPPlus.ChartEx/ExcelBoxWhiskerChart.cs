// Stand-in for OfficeOpenXml.Drawing.Chart.ChartEx (EPPlus 5 and newer): the box-and-whisker chart.
// EPPlus 4.5.3.3 cannot write ChartEx parts, so the chart keeps its title and series as given and
// adds nothing to the workbook; the data it would show stays in the sheets.
using System.Collections.Generic;

namespace OfficeOpenXml.Drawing.Chart.ChartEx
{
    public class ExcelBoxWhiskerChart
    {
        public ExcelChartExTitle Title { get; } = new ExcelChartExTitle();
        public ExcelBoxWhiskerChartSerieCollection Series { get; } = new ExcelBoxWhiskerChartSerieCollection();

        /// <summary>
        /// The chart is not drawn into the workbook, so it takes no size.
        /// </summary>
        public void SetSize(int pixelWidth, int pixelHeight)
        {
        }

        /// <summary>
        /// The chart is not drawn into the workbook, so it takes no place.
        /// </summary>
        public void SetPosition(int pixelTop, int pixelLeft)
        {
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
            return new ExcelBoxWhiskerChart();
        }
    }
}
