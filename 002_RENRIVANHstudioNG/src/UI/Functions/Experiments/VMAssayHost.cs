/*
 * Turns a chosen assay type into an assay page. StartAssayAsync finds the first connected M4
 * instrument, asks the application to begin the assay, builds the view model that matches the
 * assay type and shows it among the assay pages. Any failure while starting is logged and reported
 * in a message box, and an assay that was already begun is disposed. RegisterWindows is called
 * separately and maps each assay and dialog view model type to its window class.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using RENRIVAN.Capture.Instrument;
using RENRIVAN.HstudioNG.Main;
using RENRIVAN.HstudioNG.Models.Assay;
using RENRIVAN.HstudioNG.Services;
using RENRIVAN.HstudioNG.UI.Framework;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Functions.Experiments
{
    /// <summary>
    /// Starts assays: after the experiment selection it begins the assay on the instrument and
    /// shows the set-up page of its type.
    /// </summary>
    public class VMAssayHost
    {
        private readonly IApplication mApplication;
        private readonly IInstrumentList mInstruments;
        private readonly IUIServices mUIServices;

        public VMAssayHost(IApplication application, IInstrumentList instruments, IUIServices uiServices)
        {
            mApplication = application;
            mInstruments = instruments;
            mUIServices = uiServices;
        }

        /// <summary>
        /// Begins an assay on the first M4 instrument. A base experiment gives its set-up to the
        /// new experiment; without one a new experiment is set up from the defaults.
        /// </summary>
        public Task StartAssayAsync(AssayType type, VMExperiment baseExperiment, bool regeneratePositions)
        {
            // Only instruments that implement IHoloMonitorM4 qualify; when there are several, the
            // first in list order is taken and the rest are ignored.
            var instrument = mInstruments.Instruments.OfType<IHoloMonitorM4>().FirstOrDefault();
            if (instrument == null)
            {
                mUIServices.MessageBoxes.Show("Start assay", "No instrument is connected.", null, MessageIcon.Warning);
                return Task.CompletedTask;
            }

            // Declared outside the try so the catch can dispose an assay that BeginAssay returned
            // before a later step threw; it stays null when BeginAssay itself fails, and the
            // dispose is skipped.
            Assay assay = null;
            try
            {
                assay = mApplication.BeginAssay(type, instrument, baseExperiment?.Model);
                // A NotSupportedException from an unmapped assay type lands in the catch below,
                // like any other start failure.
                var vm = CreateAssayViewModel(assay, new VMHoloMonitorM4(instrument), regeneratePositions);
                mApplication.AssayPages.Show(vm);
            }
            catch (Exception ex)
            {
                assay?.Dispose();
                App.LogException(ex);
                mUIServices.MessageBoxes.Show("Start assay", "The assay could not be started.", ex.Message, MessageIcon.Error);
            }
            // All work above runs synchronously, so the returned task is already complete, on
            // success and on failure alike.
            return Task.CompletedTask;
        }

        private VMAssay CreateAssayViewModel(Assay assay, VMHoloMonitorM4 instrument, bool regeneratePositions)
        {
            // Seven types have view models of their own; proliferation, motility, cell QC and
            // general capture share VMGeneralAssay, which tells them apart by Assay.Type.
            switch (assay.Type)
            {
                case AssayType.CellCount:
                    return new VMCellCountAssay(assay, instrument, mUIServices, mApplication, regeneratePositions);
                case AssayType.DoseResponse:
                    return new VMDoseResponseAssay(assay, instrument, mUIServices, mApplication, regeneratePositions);
                case AssayType.FluorescenceCapture:
                    return new VMFluorescenceCaptureAssay(assay, instrument, mUIServices, mApplication, regeneratePositions);
                case AssayType.ImmuneCellActivation:
                    return new VMImmuneCellActivationAssay(assay, instrument, mUIServices, mApplication, regeneratePositions);
                case AssayType.Morphology:
                    return new VMMorphologyAssay(assay, instrument, mUIServices, mApplication, regeneratePositions);
                case AssayType.Tracking:
                    return new VMTrackingAssay(assay, instrument, mUIServices, mApplication, regeneratePositions);
                case AssayType.WoundHealing:
                    return new VMWoundHealingAssay(assay, instrument, mUIServices, mApplication, regeneratePositions);
                case AssayType.Proliferation:
                case AssayType.Motility:
                case AssayType.CellQC:
                case AssayType.GeneralCapture:
                    return new VMGeneralAssay(assay, instrument, mUIServices, mApplication, regeneratePositions);
                default:
                    throw new NotSupportedException("Unsupported assay type " + assay.Type);
            }
        }

        /// <summary>
        /// Registers the windows of the assay, set-up and instrument wizard view models.
        /// </summary>
        public static void RegisterWindows(IWindowService windows)
        {
            // Every assay view model opens in the same AssayWindow; a new assay type must be added
            // both here and in CreateAssayViewModel before it can be started and shown.
            foreach (var type in new[] { typeof(VMCellCountAssay), typeof(VMDoseResponseAssay), typeof(VMFluorescenceCaptureAssay), typeof(VMImmuneCellActivationAssay),
                typeof(VMMorphologyAssay), typeof(VMTrackingAssay), typeof(VMWoundHealingAssay), typeof(VMGeneralAssay) })
            {
                windows.RegisterWindow(type, typeof(AssayWindow));
            }
            windows.RegisterWindow(typeof(VMManageConditionPage), typeof(ManageConditionWindow));
            windows.RegisterWindow(typeof(VMManageControlPage), typeof(ManageControlWindow));
            windows.RegisterWindow(typeof(VMChangeDatabase), typeof(ChangeDatabaseDialog));
            // The three wizard view models share one WizardWindow class.
            windows.RegisterWindow(typeof(CalibrationWizard.VMCalibrationWizard), typeof(CalibrationWizard.WizardWindow));
            windows.RegisterWindow(typeof(CalibrationWizard.VMLaserCalibrationWizard), typeof(CalibrationWizard.WizardWindow));
            windows.RegisterWindow(typeof(CalibrationWizard.VMObjectiveCleaningWizard), typeof(CalibrationWizard.WizardWindow));
        }
    }
}
