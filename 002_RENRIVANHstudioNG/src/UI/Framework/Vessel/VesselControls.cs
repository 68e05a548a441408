/*
 * Draws a vessel outline, its wells and its capture positions from whatever data context is set.
 * It reads Vessel, SelectedWells, AvailableWells and ExperimentFramePositions or Positions by
 * reflection, so any view model with those property names works. Each subclass supplies only the
 * coloured well groups. OnRender rebuilds the list of drawn well geometries that
 * OnMouseLeftButtonUp hit-tests, so clicks act on the last rendered layout. Property changes of
 * the data context queue a redraw.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using RENRIVAN.Capture.Vessel;
using RENRIVAN.HstudioNG.Models.Vessel;
using RENRIVAN.HstudioNG.UI.Functions.Experiments;

namespace RENRIVAN.HstudioNG.UI.Framework.Controls
{
    /// <summary>
    /// Draws the Vessel (a VMVesselConfiguration) of its data context with coloured wells and the
    /// capture positions (ExperimentFramePositions). Where the data context has AvailableWells and
    /// SelectedWells, clicking an available well toggles its selection.
    /// </summary>
    public abstract class VesselControlBase : FrameworkElement
    {
        private static readonly Brush OutlineBrush = Brushes.DimGray;
        private static readonly Brush AvailableBrush = new SolidColorBrush(Color.FromRgb(235, 235, 235));
        private static readonly Brush SelectedBrush = new SolidColorBrush(Color.FromRgb(0, 170, 255));

        private INotifyPropertyChanged mSource;
        /// <summary>
        /// Well geometries in drawing order and in control coordinates; OnRender fills this list
        /// and hit testing reads it.
        /// </summary>
        private readonly List<(VMWell Well, Geometry Geometry)> mWellGeometries = new List<(VMWell, Geometry)>();

        protected VesselControlBase()
        {
            MinHeight = 120;
            // Moves the PropertyChanged subscription from the old data context to the new one, so
            // only the current source triggers redraws.
            DataContextChanged += (s, e) =>
            {
                if (mSource != null) mSource.PropertyChanged -= HandleSourcePropertyChanged;
                mSource = e.NewValue as INotifyPropertyChanged;
                if (mSource != null) mSource.PropertyChanged += HandleSourcePropertyChanged;
                InvalidateVisual();
            };
        }

        /// <summary>
        /// The wells to fill and their colours; later groups are drawn over earlier ones.
        /// </summary>
        protected abstract IEnumerable<(IEnumerable<VMWell> Wells, Color Color)> GetColoredWells(object source);

        /// <summary>
        /// Reads a public property by name through reflection; the result is null when the source
        /// is null, the property does not exist, or its value is not a T.
        /// </summary>
        protected static T Get<T>(object source, string property) where T : class
        {
            return source?.GetType().GetProperty(property)?.GetValue(source) as T;
        }

        protected override void OnRender(DrawingContext dc)
        {
            // The list is cleared before the early return, so clicks on a control with no vessel
            // or no size hit nothing.
            mWellGeometries.Clear();
            var vessel = Get<VMVesselConfiguration>(DataContext, "Vessel");
            if (vessel == null || ActualWidth <= 0 || ActualHeight <= 0)
            {
                return;
            }

            var full = VesselDrawing.GetFullGeometry(vessel.Model, 1.0, true, false, false, false);
            var bounds = full.Bounds;
            // A uniform scale fits the vessel bounds into the control: bounds of 100 by 50 in a
            // 300 by 100 control give min(3, 2) = 2.
            double scale = Math.Min(ActualWidth / bounds.Width, ActualHeight / bounds.Height);
            // Matrix.Scale appends the scaling after the geometry's own transform, so the wells
            // get the same mapping as the outline drawn below.
            var matrix = full.Transform.Value;
            matrix.Scale(scale, scale);
            var transform = new MatrixTransform(matrix);

            // A missing SelectedWells counts as none selected; a missing AvailableWells stays null
            // and turns off the available fill.
            var selected = Get<IEnumerable<VMWell>>(DataContext, "SelectedWells")?.Select(w => w.ID).ToList() ?? new List<int>();
            var available = Get<IEnumerable<VMWell>>(DataContext, "AvailableWells")?.Select(w => w.ID).ToList();
            var colors = new Dictionary<int, Color>();
            // Keying by well ID lets a later group overwrite an earlier one for the same well.
            foreach (var group in GetColoredWells(DataContext))
            {
                foreach (var well in group.Wells ?? new VMWell[0])
                {
                    colors[well.ID] = group.Color;
                }
            }

            dc.DrawGeometry(null, new Pen(OutlineBrush, 1), Transformed(full, new ScaleTransform(scale, scale)));
            foreach (var well in vessel.Wells)
            {
                var w = well.Model;
                // Each well outline is moved by the vessel centre plus the well centre, then
                // mapped by the vessel transform and scale.
                var geometry = Transformed(w.Description.Outline, new TranslateTransform(w.ParentVessel.Center.X + w.Center.X, w.ParentVessel.Center.Y + w.Center.Y), transform);
                mWellGeometries.Add((well, geometry));
                Brush fill = null;
                // Fill precedence is selected, then a coloured group, then available; otherwise
                // the well is unfilled.
                if (selected.Contains(well.ID)) fill = SelectedBrush;
                else if (colors.TryGetValue(well.ID, out Color color)) fill = new SolidColorBrush(color);
                else if (available != null && available.Contains(well.ID)) fill = AvailableBrush;
                dc.DrawGeometry(fill, new Pen(well.IsHighlighted ? Brushes.Black : OutlineBrush, well.IsHighlighted ? 2 : 1), geometry);
            }

            // ExperimentFramePositions is preferred, and Positions is the fallback.
            var positions = Get<IEnumerable<VMFramePosition>>(DataContext, "ExperimentFramePositions") ?? Get<IEnumerable<VMFramePosition>>(DataContext, "Positions");
            foreach (var position in positions ?? new VMFramePosition[0])
            {
                var well = vessel.GetWell(position.WellID)?.Model;
                // Positions whose well ID is not in the vessel are skipped.
                if (well == null) continue;
                // The offset within the well is converted to holder coordinates, then mapped by
                // the same transform as the wells.
                Point3D holder = well.WellOffsetToHolderPosition(new Point3D(position.Model.OffsetX, position.Model.OffsetY, 0));
                var point = transform.Transform(new Point(holder.X, holder.Y));
                dc.DrawEllipse(position.IsSelected ? Brushes.Red : Brushes.Black, null, point, position.IsHighlighted ? 3 : 1.5, position.IsHighlighted ? 3 : 1.5);
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            // Toggling needs a writable SelectedWells property and a non-null AvailableWells;
            // otherwise the click is ignored.
            var property = DataContext?.GetType().GetProperty("SelectedWells");
            var available = Get<IEnumerable<VMWell>>(DataContext, "AvailableWells");
            if (property == null || !property.CanWrite || available == null)
            {
                return;
            }
            var point = e.GetPosition(this);
            // When no geometry contains the point, FirstOrDefault yields a default tuple whose
            // Well is null. Where shapes overlap, the earliest drawn well is taken.
            var hit = mWellGeometries.FirstOrDefault(g => g.Geometry.FillContains(point)).Well;
            if (hit == null || !available.Any(w => w.ID == hit.ID))
            {
                return;
            }
            // The selection is rebuilt as a new List, matched by ID; the property's type must
            // accept a List of VMWell, or SetValue throws.
            var selected = (Get<IEnumerable<VMWell>>(DataContext, "SelectedWells") ?? new VMWell[0]).ToList();
            if (selected.Any(w => w.ID == hit.ID)) selected.RemoveAll(w => w.ID == hit.ID);
            else selected.Add(hit);
            property.SetValue(DataContext, selected);
            InvalidateVisual();
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // In unbounded space the control asks for 300 by 200 instead of infinity.
            return new Size(double.IsInfinity(availableSize.Width) ? 300 : availableSize.Width, double.IsInfinity(availableSize.Height) ? 200 : availableSize.Height);
        }

        private void HandleSourcePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // BeginInvoke queues the redraw on the control's dispatcher, so changes raised off the
            // UI thread still redraw.
            Dispatcher.BeginInvoke(new Action(InvalidateVisual));
        }

        private static Geometry Transformed(Geometry geometry, params Transform[] transforms)
        {
            var group = new TransformGroup();
            foreach (var t in transforms) group.Children.Add(t);
            var copy = geometry.Clone();
            // An existing non-identity transform is kept and applied before the added ones, which
            // the TransformGroup applies in the given order.
            copy.Transform = copy.Transform == null || copy.Transform.Value.IsIdentity ? group : new TransformGroup { Children = { copy.Transform, group } };
            return copy;
        }
    }

    /// <summary>
    /// Selects the wells of a control (data context VMManageControlPage), in the control's colour.
    /// </summary>
    public class VesselControlControl : VesselControlBase
    {
        /// <summary>
        /// Yields one group, the control's wells in its colour, and only for a VMManageControlPage
        /// context.
        /// </summary>
        protected override IEnumerable<(IEnumerable<VMWell>, Color)> GetColoredWells(object source)
        {
            if (source is VMManageControlPage page)
            {
                yield return (page.Control.Wells, page.Control.Color);
            }
        }
    }

    /// <summary>
    /// Selects the wells of a new dose (data context VMManageConditionPage); the doses are shown
    /// in the condition's colour.
    /// </summary>
    public class VesselDoseControl : VesselControlBase
    {
        protected override IEnumerable<(IEnumerable<VMWell>, Color)> GetColoredWells(object source)
        {
            if (source is VMManageConditionPage page)
            {
                // The wells of all doses are flattened into one group in the condition's colour.
                yield return (page.DoseList.SelectMany(d => d.Wells), page.Condition.Color);
            }
        }
    }

    /// <summary>
    /// Shows the treatments (data context VMTreatmentSetup) and selects wells for them.
    /// </summary>
    public class VesselTreatmentControl : VesselControlBase
    {
        protected override IEnumerable<(IEnumerable<VMWell>, Color)> GetColoredWells(object source)
        {
            // Accepts the setup itself or a context that exposes it as TreatmentSetup; each
            // treatment becomes its own group.
            var setup = source as VMTreatmentSetup ?? Get<VMTreatmentSetup>(source, "TreatmentSetup");
            foreach (var treatment in setup?.Treatments ?? Enumerable.Empty<VMTreatment>())
            {
                yield return (treatment.Wells, treatment.Color);
            }
        }
    }

    /// <summary>
    /// Shows the controls and conditions (data context VMConditionsDosesSetup).
    /// </summary>
    public class VesselConditionControl : VesselControlBase
    {
        protected override IEnumerable<(IEnumerable<VMWell>, Color)> GetColoredWells(object source)
        {
            var setup = source as VMConditionsDosesSetup ?? Get<VMConditionsDosesSetup>(source, "ConditionsSetup");
            // Controls are yielded before conditions, so a condition's colour wins for a well that
            // is in both.
            foreach (var control in setup?.ConditionsAndDoses.Controls ?? Enumerable.Empty<VMControl>())
            {
                yield return (control.Wells, control.Color);
            }
            foreach (var condition in setup?.ConditionsAndDoses.Conditions ?? Enumerable.Empty<VMCondition>())
            {
                yield return (condition.Wells, condition.Color);
            }
        }
    }

    /// <summary>
    /// Shows the vessel with the wells and positions of its data context, for choosing among them.
    /// </summary>
    public class VesselSelectionControl : VesselControlBase
    {
        protected override IEnumerable<(IEnumerable<VMWell>, Color)> GetColoredWells(object source)
        {
            // There are no coloured groups; only selection, availability, highlights and positions
            // are shown.
            yield break;
        }
    }
}
