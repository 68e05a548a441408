using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Functions.Analyses
{
    /// <summary>
    /// The values of time series as a table: one block per group of series, one row per time, one
    /// column per series of the group.
    /// </summary>
    public class VMDataseriesGrid : VMBase
    {
        public class VMDataseriesGridRow
        {
            public string Time { get; set; }
            public List<string> Values { get; set; }
        }

        public class VMDataseriesGridGroup
        {
            public string Title { get; set; }
            public List<string> Columns { get; set; }
            public List<VMDataseriesGridRow> Rows { get; set; }
        }

        private readonly VMAnalysisView mAnalysisView;

        public ObservableCollection<VMDataseriesGridGroup> Groups { get; } = new ObservableCollection<VMDataseriesGridGroup>();

        public VMDataseriesGrid(VMAnalysisView analysisView)
        {
            mAnalysisView = analysisView;
        }

        public void Clear()
        {
            Groups.Clear();
        }

        /// <summary>
        /// The series share their x values, the ticks of the time passed. A series without a
        /// value at a time gets an empty cell.
        /// </summary>
        public void AddDataseriesGroup(List<VMDataseries> dataseries)
        {
            var times = dataseries.SelectMany(d => d.Values).Select(v => v.XValue).Distinct().OrderBy(x => x).ToList();
            Groups.Add(new VMDataseriesGridGroup
            {
                Title = dataseries.FirstOrDefault()?.Title,
                Columns = dataseries.Select(d => d.Title).ToList(),
                Rows = times.Select(t => new VMDataseriesGridRow
                {
                    Time = TimeSpan.FromTicks((long)t).TotalHours.ToString("0.0") + " h",
                    Values = dataseries.Select(d => d.Values.FirstOrDefault(v => v.XValue == t)?.YValue.ToString("0.#") ?? "").ToList()
                }).ToList()
            });
        }
    }
}
