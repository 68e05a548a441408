/*
 * Keeps an observable list of the experiments found in a changing set of image databases. Refresh
 * first matches the tracked wrappers to the supplied database collection, then opens each
 * database, lists its experiments, loads the new ones and drops the ones no longer listed. Between
 * refreshes, a nested wrapper per database forwards availability changes and experiment create and
 * delete events to the store's handlers. The internal list is guarded by mExperimentsLock. The
 * public collection and PropertyChanged are only changed through posts to the events context, so
 * clients see updates on that context after the locked work has finished.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

using Contract = System.Diagnostics.Contracts.Contract;

using RENRIVAN.Common;
using RENRIVAN.ImageDatabase;

using RENRIVAN.HstudioNG.Models.Experiments;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.HstudioNG.Services;

namespace RENRIVAN.HstudioNG.Main
{
  /// <summary>
  /// Implements IExperimentStore to track experiments in the database.
  /// </summary>
  internal sealed class ExperimentStore : IExperimentStore, INotifyPropertyChanged
  {
    #region Fields

    /// <summary>
    /// Source of the databases that should be tracked; SynchronizeDatabaseList reconciles
    /// mDatabaseList against its Databases collection.
    /// </summary>
    private IDatabases mDatabases;
    /// <summary>
    /// Every change to mExperiments and every PropertyChanged raise is posted here instead of
    /// running on the calling thread.
    /// </summary>
    private SynchronizationContext mEventsContext;

    #endregion

    #region Events and related properties

    public event PropertyChangedEventHandler PropertyChanged;

    #endregion

    #region Observables

    /// <summary>
    /// Read-only view over mExperiments, so it can lag behind mExperimentsInternal until the posted
    /// adds and removes run.
    /// </summary>
    public ReadOnlyObservableCollection<Experiment> Experiments { get; }

    /// <summary>
    /// Starts true, is set true when the database collection changes or a database comes back
    /// online, and is cleared only when Refresh completes.
    /// </summary>
    public bool NeedRefresh
    {
      get { return mNeedRefresh; }
      private set { SetProperty(ref mNeedRefresh, value); }
    }

    #endregion

    #region Internal data

    /// <summary>
    /// One wrapper per tracked database; only SynchronizeDatabaseList changes it, and it does so
    /// without taking a lock.
    /// </summary>
    private List<MonitoredDB> mDatabaseList = new List<MonitoredDB>();
    /// <summary>
    /// Authoritative list of loaded experiments, read and written only under mExperimentsLock;
    /// mExperiments mirrors it asynchronously.
    /// </summary>
    private List<Experiment> mExperimentsInternal = new List<Experiment>();
    private ObservableCollection<Experiment> mExperiments = new ObservableCollection<Experiment>();
    private object mExperimentsLock = new object();

    private bool mNeedRefresh = true;

    #endregion

    public ExperimentStore(DatabaseList databases, SynchronizationContext eventContext)
    {
      mDatabases = databases;
      // Falls back from the given context to the caller's current one, and then to a base
      // SynchronizationContext, whose Post queues work to the thread pool.
      mEventsContext = eventContext ?? SynchronizationContext.Current ?? new SynchronizationContext();

      Experiments = new ReadOnlyObservableCollection<Experiment>(mExperiments);

      // The handler only marks the store stale; the new or removed databases are picked up by the
      // next Refresh.
      databases.Databases.CollectionChanged += (s, e) => { NeedRefresh = true; };
    }

    /// <summary>
    /// Returns every experiment listed by a reachable database in this pass, including ones already
    /// known and ones that failed to load. On cancellation the exception propagates and NeedRefresh
    /// stays true, even though the database list has already been synchronized.
    /// </summary>
    public List<Experiment> Refresh(CancellationToken cancel)
    {
      Console.WriteLine("ExperimentStore: Refreshing list.");

      var experiments = new List<Experiment>();

      SynchronizeDatabaseList();

      foreach (var db in mDatabaseList)
      {
        cancel.ThrowIfCancellationRequested();
        experiments.AddRange(SynchronizeExperiments(db, cancel));
      }

      NeedRefresh = false;

      return experiments.ToList();
    }

    #region Synchronization

    private void SynchronizeDatabaseList()
    {
      // First, check for new databases.
      foreach (var db in mDatabases.Databases)
      {
        // New wrappers subscribe to database events at construction, so events can arrive before
        // the first SynchronizeExperiments for that database.
        if (!mDatabaseList.Any(d => d.Database == db))
          mDatabaseList.Add(new MonitoredDB(db, this));
      }

      // Next, check for removed databases.
      for (int i = mDatabaseList.Count - 1; i >= 0; i--)
      {
        var monitored = mDatabaseList[i];

        // Iterating backwards lets RemoveAt(i) run without skipping the next entry; the inner loop
        // over experiments does the same.
        if (!mDatabases.Databases.Contains(monitored.Database))
        {
          lock (mExperimentsLock)
          {
            for (int k = mExperimentsInternal.Count - 1; k >= 0; k--)
            {
              var experiment = mExperimentsInternal[k];
              if (experiment.Storage.Database == monitored.Database)
              {
                mExperimentsInternal.RemoveAt(k);
                HideExperiment(experiment);
              }
            }
          }

          // Unsubscribes the wrapper and releases any handle it held while the database was
          // inaccessible, before the wrapper is dropped.
          monitored.Dispose();
          mDatabaseList.RemoveAt(i);
        }
      }
    }

    private List<Experiment> SynchronizeExperiments(MonitoredDB db, CancellationToken cancel)
    {
      var result = new List<Experiment>();

      // Starts at -1, so if Open throws, the finally block still calls Close, passing -1.
      int handle = -1;

      try
      {
        handle = db.Database.Open(true);

        // A negative handle or an offline database yields an empty result, but the finally block
        // still closes the handle.
        if (handle < 0 || !db.Database.IsOnline)
        {
          Console.WriteLine("ExperimentStore: Failed to open database " + db.Database.RootPath);
          return result;
        }

        var experiments = ModelDatabaseLister.ListerForDatabase(db.Database).GetExperiments();

        foreach (var e in experiments)
        {
          cancel.ThrowIfCancellationRequested();

          lock (mExperimentsLock)
          {
            if (!mExperimentsInternal.Contains(e))
            {
              // A failed load leaves the experiment out of the store but still in the returned
              // list, and the next refresh tries loading it again.
              if (LoadExperimentFromStorage(e))
              {
                mExperimentsInternal.Add(e);
                ShowExperiment(e);
              }
            }
          }

          result.Add(e);
        }

        // Removes the experiments of this database that are missing from the fresh listing, such
        // as deletions whose event was missed.
        lock (mExperimentsLock)
        {
          for (int i = mExperimentsInternal.Count - 1; i >= 0; i--)
          {
            var experiment = mExperimentsInternal[i];
            if (experiment.Storage.Database == db.Database && !experiments.Contains(experiment))
            {
              mExperimentsInternal.RemoveAt(i);
              HideExperiment(experiment);
            }
          }
        }
      }
      finally
      {
        db.Database.Close(handle);
      }

      return result;
    }

    #endregion

    #region Database change handlers

    /// <summary>
    /// Hides the database's experiments but leaves its wrapper in place; HandleDatabaseReaccessible
    /// later requests a refresh to bring them back.
    /// </summary>
    private void HandleDatabaseInaccessible(MonitoredDB db)
    {
      lock (mExperimentsLock)
      {
        for (int i = mExperimentsInternal.Count - 1; i >= 0; i--)
        {
          var experiment = mExperimentsInternal[i];
          if (experiment.Storage.Database == db.Database)
          {
            mExperimentsInternal.RemoveAt(i);
            HideExperiment(experiment);
          }
        }
      }
    }

    private void HandleDatabaseReaccessible(MonitoredDB db)
    {
      // Simplest way to deal with this right now is to refresh the DB.
      NeedRefresh = true;
    }

    /// <summary>
    /// Runs from the accessor's event and opens its own handle, independent of any Refresh in
    /// progress.
    /// </summary>
    private void HandleExperimentCreated(MonitoredDB db, Guid guid)
    {
      // This is triggered when an experiment is created in the database. We open a database connection,
      // try to retrieve the experiment and add it if we don't have it yet.

      int handle = -1;

      try
      {
        handle = db.Database.Open(true);

        if (handle < 0 || !db.Database.IsOnline)
        {
          Console.WriteLine("ExperimentStore: Failed to open database " + db.Database.RootPath);
          return;
        }

        var experiment = ModelDatabaseLister.ListerForDatabase(db.Database).GetExperiment(guid);
        if (experiment != null)
        {
          lock (mExperimentsLock)
          {
            if (!mExperimentsInternal.Contains(experiment))
            {
              if (LoadExperimentFromStorage(experiment))
              {
                mExperimentsInternal.Add(experiment);
                ShowExperiment(experiment);
              }
            }
          }
        }
      }
      finally
      {
        db.Database.Close(handle);
      }
    }

    /// <summary>
    /// Matches by GUID across all tracked databases, not only the one that raised the event.
    /// </summary>
    private void HandleExperimentDeleted(MonitoredDB db, Guid guid)
    {
      lock (mExperimentsLock)
      {
        var experiment = mExperimentsInternal.FirstOrDefault(e => e.GUID == guid);
        if (experiment != null)
        {
          mExperimentsInternal.Remove(experiment);
          HideExperiment(experiment);
        }
      }
    }

    #endregion

    #region Help methods

    /// <summary>
    /// Adds an experiment to the observable set to make it visible to clients.
    /// </summary>
    private void ShowExperiment(Experiment experiment)
    {
      // The add runs later on the events context, outside mExperimentsLock.
      mEventsContext.Post(() => { mExperiments.Add(experiment); });
    }

    /// <summary>
    /// Removes an experiment from the observable set to hide it from clients.
    /// </summary>
    private void HideExperiment(Experiment experiment)
    {
      mEventsContext.Post(() => { mExperiments.Remove(experiment); });
    }

    /// <summary>
    /// Sets the property backing value and begins invoking OnPropertyChanged when a new value is assigned.
    /// </summary>
    private bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string name = null)
    {
      // object.Equals compares the values, so assigning an unchanged value raises no notification.
      if (Equals(storage, value))
      {
        return false;
      }

      storage = value;
      NotifyPropertyChanged(name);
      return true;
    }

    /// <summary>
    /// Raise PropertyChanged if anyone subscribed to it.
    /// </summary>
    private void NotifyPropertyChanged([CallerMemberName] string name = null)
    {
      // The property name travels as the post state and is cast back to string inside the
      // callback.
      var doNotify = new SendOrPostCallback((s) => { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(s as string)); });
      mEventsContext.Post(doNotify, name);
    }

    /// <summary>
    /// Any exception from loading is logged and turned into false, so one bad experiment does not
    /// stop a refresh.
    /// </summary>
    private static bool LoadExperimentFromStorage(Experiment experiment)
    {
      try
      {
        ExperimentUtils.LoadFromStorage(experiment);
      }
      catch (Exception e)
      {
        Console.WriteLine("ExperimentStore: Failed to load experiment: " + e.Message);
        return false;
      }

      return true;
    }

    #endregion

    /// <summary>
    /// Wraps a database in a acquired state and monitors it for changes.
    /// </summary>
    private class MonitoredDB
    {
      private ModelDatabaseLister mAccessor;
      private ExperimentStore mOwner;

      public ImageDB Database { get; }

      /// <summary>
      /// Handle kept open while the database is offline after an Inaccessible event; -1 means none
      /// is held.
      /// </summary>
      private int mInaccessibleDBHandle = -1;

      public MonitoredDB(ImageDB db, ExperimentStore owner)
      {
        Database = db;
        mOwner = owner;

        Database.Inaccessible += HandleDatabaseInaccessible;
        Database.PropertyChanged += HandleDatabasePropertyChanged;

        mAccessor = ModelDatabaseLister.ListerForDatabase(db);

        mAccessor.ExperimentCreated += HandleExperimentCreated;
        mAccessor.ExperimentDeleted += HandleExperimentDeleted;
      }

      public void Dispose()
      {
        mAccessor.ExperimentCreated -= HandleExperimentCreated;
        mAccessor.ExperimentDeleted -= HandleExperimentDeleted;

        Database.PropertyChanged -= HandleDatabasePropertyChanged;
        Database.Inaccessible -= HandleDatabaseInaccessible;

        if (mInaccessibleDBHandle >= 0)
        {
          Database.Close(mInaccessibleDBHandle);
          mInaccessibleDBHandle = -1;
        }
      }

      private void HandleDatabaseInaccessible(ImageDB db)
      {
        // Skips probing when a handle is already held, so repeated Inaccessible events do not open
        // more handles.
        if (mInaccessibleDBHandle < 0)
        {
          try
          {
            // If the database is still offline, the handle is kept and the owner hides its
            // experiments. Otherwise, or if the probe throws, execution falls through and the
            // handle is closed.
            mInaccessibleDBHandle = Database.Open(true);
            if (!Database.IsOnline)
            {
              mOwner.HandleDatabaseInaccessible(this);
              return;
            }
          }
          catch
          {
            ;
          }

          Database.Close(mInaccessibleDBHandle);
          mInaccessibleDBHandle = -1;
        }
      }

      private void HandleDatabasePropertyChanged(object sender, PropertyChangedEventArgs e)
      {
        if (e.PropertyName == nameof(Database.IsOnline))
        {
          // Acts only when IsOnline becomes true while a probe handle is held: it releases the
          // handle and asks the owner to refresh.
          if (Database.IsOnline && mInaccessibleDBHandle >= 0)
          {
            Database.Close(mInaccessibleDBHandle);
            mInaccessibleDBHandle = -1;

            mOwner.HandleDatabaseReaccessible(this);
          }
        }
      }

      /// <summary>
      /// Both experiment handlers only forward to the owner, adding this wrapper so the owner knows
      /// which database raised the event.
      /// </summary>
      private void HandleExperimentCreated(Guid guid)
      {
        mOwner.HandleExperimentCreated(this, guid);
      }

      private void HandleExperimentDeleted(Guid guid)
      {
        mOwner.HandleExperimentDeleted(this, guid);
      }
    }
  }
}
