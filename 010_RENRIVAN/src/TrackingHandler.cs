/*
 * Defines plain score records for counting, migration, mitosis, apoptosis, appearance and
 * disappearance of tracked cells, and a settings record for scoring. It also defines a handler
 * that holds a tracking run's inputs and three native output buffers. Setup stores the frame
 * count, per-frame object counts, score lists and two score limits by reference.
 * DeleteTrackingOutput frees the native buffers and nulls each pointer, and Dispose, the finalizer
 * and FreeUnmanagedResources all reach it.
 */
using System;
using System.Collections.Generic;

public class CountScore
{
    public int trackFrameId;
    public int trackCellId;
    /// <summary>
    /// Every instance gets its own fixed array of ten scores.
    /// </summary>
    public double[] scores = new double[10];
};

/// <summary>
/// Pairs a no-migration and a migration score for one source and target cell in a frame, along with
/// both volumes.
/// </summary>
public class MigrationScore
{
    public int trackFrameId;
    public int sourceTrackCellId;
    public int targetTrackCellId;
    public double scoreNoMigration;
    public double scoreMigration;
    public double sourceVolume;
    public double targetVolume;
};

public class MitosisScore
{
    public int trackFrameId;
    public int parentTrackCellId;
    public int child1TrackCellId;
    public int child2TrackCellId;
    public double scoreNoMitosis;
    public double scoreMitosis;
};

public class ApoptosisScore
{
    public int trackFrameId;
    public int trackCellId;
    public double scoreNoApoptosis;
    public double scoreApoptosis;
};


public class AppearanceScore
{
    public int trackFrameId;
    public int trackCellId;
    public double scoreNoAppearance;
    public double scoreAppearance;
};


public class DisappearanceScore
{
    public int trackFrameId;
    public int trackCellId;
    public double scoreNoDisappearance;
    public double scoreDisappearance;
};

/// <summary>
/// Public fields with no initializers, so every numeric value is zero and includeEdgeCells is false
/// until a caller sets them.
/// </summary>
public class TrackingSettings
{
    // Count score settings
    public int count_maxNbrCellsPerObject;
    public double count_cells0Probabilities;
    public double count_cells1Probabilities;
    public double count_cells2Probabilities;
    public double count_decreaseProbabilityFactor;
    
    // Migration score settings
    public int migration_nbrneighbours;
    public double migration_speedstd;
    public int migration_imagewidth;
    public int migration_imageheight;
    public double migration_probability;
    public double migration_maxscore;


    // Mitosis score settings
    public double mitosis_maxscorediff;
    public double mitosis_probability;

    // Apoptosis score settings
    public double apoptosis_probability;
    public double apoptosis_trackdeathshift;

    // Disappearance score settings
    public double disappearance_probability;

    // Appearance score settings
    public double appearance_probability;

    // Setting to include low-prob. edge cells in tracking
    public double minProbability;

    // Minimum Tracking Scores (per Type)
    public double minscore_migration;
    public double minscore_mitosis;
    public double minscore_appearance;
    public double minscore_disappearance;
    public double minscore_swap;


    public bool includeEdgeCells;
}

public partial class TrackingHandler : IDisposable
{
    /// <summary>
    /// These fields stay at their defaults (zero or null) until Setup runs, because the constructor
    /// sets nothing.
    /// </summary>
    int mNFrames;
    /// <summary>
    /// Native buffers for track, mitosis and apoptosis output; a null pointer means no buffer is
    /// held.
    /// </summary>
    unsafe double* mCellTracks;
    unsafe double* mMitoses;
    unsafe double* mApoptoses;

    int mNCellTracks;

    double mMinSwapScore;

    // Dictionary that contains the number of objects in each frame
    Dictionary<int, int> mNObjectsPerFrame;

    List<CountScore> mCountScores;
    List<MigrationScore> mMigrationScores;
    List<MitosisScore> mMitosisScores;
    List<ApoptosisScore> mApoptosisScores;
    List<AppearanceScore> mAppearanceScores;
    List<DisappearanceScore> mDisappearanceScores;


    double mMaxMigScore;
    

    // NOLINTNEXTLINE
    public TrackingHandler()
    {
        
    }

    // NOLINTNEXTLINE
    private void FreeUnmanagedResources()
    {
        DeleteTrackingOutput();
    }


    // NOLINTNEXTLINE
    public void Setup(int nFrames, 
                      Dictionary<int, int> objectsPerFrame,
                      List<CountScore> countScores,
                      List<MigrationScore> migrationScores,
                      List<MitosisScore> mitosisScores,
                      List<ApoptosisScore> apoptosisScores,
                      List<AppearanceScore> appearanceScores,
                      List<DisappearanceScore> disappearanceScores,
                      double maxMigScore,
                      double minSwapScore)
    {
        mNFrames = nFrames;
        // The dictionary and lists are kept by reference, so later changes the caller makes to
        // them are visible here.
        mNObjectsPerFrame = objectsPerFrame;

        mCountScores = countScores;
        mMigrationScores = migrationScores;
        mMitosisScores = mitosisScores;
        mApoptosisScores = apoptosisScores;
        mAppearanceScores = appearanceScores;
        mDisappearanceScores = disappearanceScores;

        mMaxMigScore = maxMigScore;
        mMinSwapScore = minSwapScore;
    }


    // NOLINTNEXTLINE
    public unsafe void DeleteTrackingOutput()
    {
        // Each buffer is freed and nulled on its own, so a second call, or a call when only some
        // buffers exist, frees only what remains.
        if (mCellTracks != null)
        {
            CppInterface.my_free(mCellTracks);
            mCellTracks = null;
        }
        if (mMitoses != null)
        {
            CppInterface.my_free(mMitoses);
            mMitoses = null;
        }
        if (mApoptoses != null)
        {
            CppInterface.my_free(mApoptoses);
            mApoptoses = null;
        }
    }

    /// <summary>
    /// Dispose and the finalizer get the same cleanup here, since only native buffers are released.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        DeleteTrackingOutput();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        GC.KeepAlive(this);
    }

    ~TrackingHandler()
    {
        Dispose(false);
    }
}
