/*
 * Bundles tracking output: int-keyed lists of int pairs for tracks, one int pair per mitosis key,
 * and a list of apoptosis ids.
 */
using System;
using System.Collections.Generic;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class TrackResult
    {
        public Dictionary<int, List<Tuple<int, int>>> Tracks { get; set; }
        public Dictionary<int, Tuple<int, int>> Mitoses { get; set; }
        public List<int> Apoptoses { get; set; }
    }
}
