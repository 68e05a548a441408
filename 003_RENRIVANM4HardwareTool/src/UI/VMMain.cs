/*
 * View model for the main window. It builds one instrument helper and gives that same instance to
 * the diagnostics and storage view models, so all three share one instrument connection. It also
 * exposes developer-mode flags taken from App, and commands to show the log or exit. Dispose
 * forwards to the helper, which cancels a running instrument search and closes the instrument.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Shell;
using RENRIVAN.M4HardwareTool.Models;
using RENRIVAN.M4HardwareTool.Services;
using RENRIVAN.M4HardwareTool.UI.AutomaticCalibration;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;
using MahApps.Metro.IconPacks;
using RENRIVAN.Hardware;
using RENRIVAN.Hardware.M4;
using RENRIVAN.HAL.M4;
using RENRIVAN.Common;
using RENRIVAN.HAL;

namespace RENRIVAN.M4HardwareTool.UI
{
  /// <summary>
  /// Model-View (Controller) for functional parts of the application
  /// </summary>
  public class VMMain : VMView, IDisposable
  {
    #region EVENTS

    /// <summary>
    /// Raised when a View needs to be closed.
    /// </summary>
    public event Action RequestCloseView;

    #endregion //EVENTS

    #region SETUP

    //Instrument helper object
    private VMInstrumentHelper mInstrumentHelper;

    public VMInstrumentHelper InstrumentHelper
    {
      get
      {
        return mInstrumentHelper;
      }
      set
      {
        SetProperty(ref mInstrumentHelper, value);
      }
    }

    public VMDiag Diag { get; }
    public VMStorageHandler StorageHandler { get; }

    #endregion //SETUP
    #region PROPERTIES

    /// <summary>
    /// Collapsed rather than Hidden, so developer-only controls take no layout space outside
    /// developer mode.
    /// </summary>
    public Visibility DeveloperModeOnly
    {
      get
      {
        return App.IsDeveloperMode ? Visibility.Visible : Visibility.Collapsed;
      }
    }
    public bool IsDeveloperMode
    {
      get
      {
        return App.IsDeveloperMode;
      }

    }
    public ICommand ShowLogCommand
    {
      get
      {
        // Each get returns a new command.
        return new RelayCommand
        (
        execute: (_) => mAppService.ShowApplicationLogView(),
        header: "Show log",
        icon: UIBase.Metro.Icons.Icon(PackIconMaterialKind.ApplicationParentheses),
        tooltip: "Show log console"
        );
      }
    }

    public ICommand ExitCommand
    {
      get
      {
        return new RelayCommand
        (
        execute: (_) => CloseView(false),
        header: "Exit",
        icon: UIBase.Metro.Icons.Icon(PackIconModernKind.DoorLeave),
        tooltip: "Exit application"
        );
      }
    }
    #endregion //PROPERTIES
    #region MEMBERS

    private ModelMain mModel;
    private IApplicationService mAppService;
    private IUIServices mUIServices;
    #endregion MEMBERS
    #region METHODS
    public VMMain(ModelMain model, IApplicationService appService, IUIServices uiServices)
    {
      mModel = model;
      mAppService = appService;
      mUIServices = uiServices;

      // The helper must exist before VMDiag and VMStorageHandler receive it; VMStorageHandler
      // subscribes to its PropertyChanged in its constructor. The helper starts its instrument
      // search from its own constructor, so the search may already be running at this point.
      InstrumentHelper = new VMInstrumentHelper();
      Diag = new VMDiag(InstrumentHelper);
      StorageHandler = new VMStorageHandler(InstrumentHelper);
    }

    /// <summary>
    /// mInstrumentHelper is always set in the constructor, so it is not null here.
    /// </summary>
    public void Dispose()
    {
      //Dispose the instrument if possible
      mInstrumentHelper.Dispose();
    }
    #endregion METHODS
  }
}
