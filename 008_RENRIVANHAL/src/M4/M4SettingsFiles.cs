/*
 * Saves the M4 camera, stage, stage-to-body and fluorescence settings as XML files and loads them
 * back into an M4Settings object. Current-format files live in the NG subfolder of the storage
 * directory. Older camera and stage files sit directly in the storage directory and are read only
 * when the matching current file is missing. Saving writes all four current files, then always
 * rewrites the older stage file, then, if a backup directory was given, writes the four current
 * files again under a subfolder named by the serial passed in.
 */
using System;
using System.IO;
using System.Xml;
using RENRIVAN.Common.Xml;

namespace RENRIVAN.HAL.M4
{
    /// <summary>
    /// Holds only paths, and every call goes to disk, so presence checks and loads reflect the
    /// files as they are at the moment of the call.
    /// </summary>
    public sealed class M4SettingsFiles
    {
        /// <summary>
        /// Subfolder of the storage directory that holds the current-format files; the legacy files
        /// sit one level up, directly in the storage directory.
        /// </summary>
        private const string SettingsSubdir = "NG";

        /// <summary>
        /// These public names are used in both the settings folder and the backup folder, so both
        /// folders hold the same four file names.
        /// </summary>
        public const string CameraFileName = "Camera.xml";
        public const string StageFileName = "Stage.xml";
        public const string StageToBodyFileName = "StageToBody.xml";
        public const string FluorescenceFileName = "Fls.xml";

        /// <summary>
        /// Root folder for the legacy files and parent of the settings folder.
        /// </summary>
        private string mStorageDir;
        private string mSettingsDir;
        /// <summary>
        /// An empty string turns off the backup copy in SaveFromSettings.
        /// </summary>
        private string mBackupDir;

        /// <summary>
        /// Camera and stage count as present when either the current file or a legacy file exists,
        /// matching the fallback order in LoadToSettings.
        /// </summary>
        public bool CameraSettingsPresent => CameraSettingsFilePresent() || LegacyCameraSettingsFilePresent();
        public bool StageSettingsPresent => StageSettingsFilePresent() || LegacyStageSettingsFilePresent();
        /// <summary>
        /// Only the current file counts here, although loading a legacy stage file also fills the
        /// stage-to-body plate-centre values.
        /// </summary>
        public bool StageToBodySettingsPresent => StageToBodySettingsFilePresent();
        public bool FluorescenceSettingsPresent => FluorescenceSettingsFilePresent();

        /// <summary>
        /// Without a backup directory, settings are saved only under the storage directory.
        /// </summary>
        public M4SettingsFiles(string storageDir)
        {
            mStorageDir = storageDir;
            mSettingsDir = Path.Combine(mStorageDir, SettingsSubdir);
            mBackupDir = String.Empty;
        }

        /// <summary>
        /// The backup folder gets one subfolder per serial passed to SaveFromSettings.
        /// </summary>
        public M4SettingsFiles(string storageDir, string backupDir)
        {
            mStorageDir = storageDir;
            mSettingsDir = Path.Combine(mStorageDir, SettingsSubdir);
            mBackupDir = backupDir; // Copies of the settings will be made here when saving the settings. 
        }

        /// <summary>
        /// Each section loads on its own, so a missing file leaves that part of settings unchanged,
        /// and the current format wins when both formats exist.
        /// </summary>
        public void LoadToSettings(M4Settings settings)
        {
            if (CameraSettingsFilePresent())
                LoadToCameraSettings(settings.Camera);
            else if (LegacyCameraSettingsFilePresent())
                LegacyLoadToCameraSettings(settings.Camera);

            if (StageSettingsFilePresent())
                LoadToStageSettings(settings.Stage);
            else if (LegacyStageSettingsFilePresent())
                LegacyLoadToStageAndStageToBodySettings(settings.Stage, settings.StageToBody);

            // Because this runs after the stage block, values from a current StageToBody.xml
            // replace any plate-centre steps that a legacy stage file set above.
            if (StageToBodySettingsFilePresent())
                LoadToStageToBodySettings(settings.StageToBody);

            if (FluorescenceSettingsFilePresent())
                LoadToFluorescenceSettings(settings.Fluorescence);
        }

        /// <summary>
        /// Each call rewrites every file and replaces its earlier contents; m4Serial is used only
        /// to name the backup subfolder.
        /// </summary>
        public void SaveFromSettings(M4Settings settings, string m4Serial)
        {
            // CreateDirectory also creates a missing storage directory, which the legacy stage
            // file written below needs.
            if (!Directory.Exists(mSettingsDir))
            { 
                Directory.CreateDirectory(mSettingsDir);
            }

            SaveFromCameraSettings(settings.Camera, Path.Combine(mSettingsDir, CameraFileName));
            SaveFromStageSettings(settings.Stage, Path.Combine(mSettingsDir, StageFileName));
            SaveFromStageToBodySettings(settings.StageToBody, Path.Combine(mSettingsDir, StageToBodyFileName));
            SaveFromFluorescenceSettings(settings.Fluorescence, Path.Combine(mSettingsDir, FluorescenceFileName));

            // To preserve legacy backwards compatibility
            LegacySaveToStageAndStageToBodySettings(settings.Stage, settings.StageToBody);

            // If backup dir was specified, also save to there, 
            if (mBackupDir != String.Empty)
            {
                // For example, a backup directory B and serial S give B/S/Camera.xml and the other
                // three names; the legacy stage file is not copied there.
                var backupDir = Path.Combine(mBackupDir, m4Serial);

                if (!Directory.Exists(backupDir))
                {
                    Directory.CreateDirectory(backupDir);
                }

                SaveFromCameraSettings(settings.Camera, Path.Combine(backupDir, CameraFileName));
                SaveFromStageSettings(settings.Stage, Path.Combine(backupDir, StageFileName));
                SaveFromStageToBodySettings(settings.StageToBody, Path.Combine(backupDir, StageToBodyFileName));
                SaveFromFluorescenceSettings(settings.Fluorescence, Path.Combine(backupDir, FluorescenceFileName));
            }
        }

        private bool CameraSettingsFilePresent()
        {
            return File.Exists(Path.Combine(mSettingsDir, CameraFileName));
        }

        /// <summary>
        /// Writes one M4Camera root whose Name attribute is the only stored camera value; the using
        /// block flushes and closes the file.
        /// </summary>
        private void SaveFromCameraSettings(M4Settings.CameraSettings camera, string path)
        {
            using (var writer = XmlWriter.Create(path, new XmlWriterSettings { Indent = true }))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("M4Camera");
                writer.WriteAttribute("Name", camera.Name);
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
        }

        private void LoadToCameraSettings(M4Settings.CameraSettings camera)
        {
            using (var reader = XmlReader.Create(Path.Combine(mSettingsDir, CameraFileName)))
            {
                var document = new XmlDocument();
                document.Load(reader);
                var root = document.SelectSingleNode("M4Camera");
                // The current name is kept when the helper returns null.
                camera.Name = root.GetAttributeString("Name") ?? camera.Name;
            }
        }

        private bool StageSettingsFilePresent()
        {
            return File.Exists(Path.Combine(mSettingsDir, StageFileName));
        }

        /// <summary>
        /// The layout is M4Stage with X, Y and Z child elements, each wrapping one AxisSetting
        /// element whose attributes hold that axis's values.
        /// </summary>
        private void SaveFromStageSettings(M4Settings.StageSettings stage, string path)
        {
            var writer = XmlWriter.Create(path, new XmlWriterSettings { Indent = true });

            // This local function writes into the captured writer, so it has to be called while
            // the enclosing axis element is open.
            void SaveAxisSetting(M4Settings.StageSettings.AxisSetting s)
            {
                writer.WriteStartElement("AxisSetting");
                writer.WriteAttribute("MinStep", s.MinStep);
                writer.WriteAttribute("MaxStep", s.MaxStep);
                writer.WriteAttribute("StepsPerMm", s.StepsPerMm);
                writer.WriteAttribute("Reversed", s.Reversed);
                writer.WriteAttribute("HoldCurrent", s.HoldCurrent);
                writer.WriteAttribute("RunCurrent", s.RunCurrent);
                writer.WriteAttribute("BaseSpeed", s.BaseSpeed);
                writer.WriteEndElement();
                return;
            }

            // The finally block disposes the writer, which flushes and closes the file even when a
            // write throws, just as a using block would.
            try
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("M4Stage");

                writer.WriteStartElement("X");
                SaveAxisSetting(stage.X);
                writer.WriteEndElement();

                writer.WriteStartElement("Y");
                SaveAxisSetting(stage.Y);
                writer.WriteEndElement();

                writer.WriteStartElement("Z");
                SaveAxisSetting(stage.Z);
                writer.WriteEndElement();

                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
            finally
            {
                writer?.Dispose();
            }
        }

        /// <summary>
        /// Reads the layout written by SaveFromStageSettings and replaces X, Y and Z with newly
        /// built AxisSetting objects.
        /// </summary>
        private void LoadToStageSettings(M4Settings.StageSettings stage)
        {
            // Takes an axis element and steps into its AxisSetting child before reading the
            // attributes.
            M4Settings.StageSettings.AxisSetting LoadAxisSetting(XmlNode n)
            {
                // Starts from a fresh AxisSetting, so an attribute missing from the file falls
                // back to AxisSetting's own default, not to the value the stage held before the
                // load.
                var axis = new M4Settings.StageSettings.AxisSetting();
                n = n.SelectSingleNode("AxisSetting");
                axis.MinStep = n.GetAttributeInt("MinStep") ?? axis.MinStep;
                axis.MaxStep = n.GetAttributeInt("MaxStep") ?? axis.MaxStep;
                axis.StepsPerMm = n.GetAttributeDouble("StepsPerMm") ?? axis.StepsPerMm;
                axis.Reversed = n.GetAttributeBool("Reversed") ?? axis.Reversed;
                axis.HoldCurrent = n.GetAttributeInt("HoldCurrent") ?? axis.HoldCurrent;
                axis.RunCurrent = n.GetAttributeInt("RunCurrent") ?? axis.RunCurrent;
                axis.BaseSpeed = n.GetAttributeInt("BaseSpeed") ?? axis.BaseSpeed;
                return axis;
            }

            using (var reader = XmlReader.Create(Path.Combine(mSettingsDir, StageFileName)))
            {
                var document = new XmlDocument();
                document.Load(reader);
                var root = document.SelectSingleNode("M4Stage");
                stage.X = LoadAxisSetting(root.SelectSingleNode("X"));
                stage.Y = LoadAxisSetting(root.SelectSingleNode("Y"));
                stage.Z = LoadAxisSetting(root.SelectSingleNode("Z"));
            }
        }

        private bool StageToBodySettingsFilePresent()
        {
            return File.Exists(Path.Combine(mSettingsDir, StageToBodyFileName));
        }

        /// <summary>
        /// Stores the four stage-to-body integers as attributes of a single M4StageToBody element.
        /// </summary>
        private void SaveFromStageToBodySettings(M4Settings.StageToBodySettings stageToBody, string path)
        {
            using (var writer = XmlWriter.Create(path, new XmlWriterSettings { Indent = true }))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("M4StageToBody");
                writer.WriteAttribute("PlateCenterXStep", stageToBody.PlateCenterXStep);
                writer.WriteAttribute("PlateCenterYStep", stageToBody.PlateCenterYStep);
                writer.WriteAttribute("TableObjectiveLevelZStep", stageToBody.TableObjectiveLevelZStep);
                writer.WriteAttribute("CalibrationHolderRevision", stageToBody.CalibrationHolderRevision);
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
        }

        /// <summary>
        /// Mirrors the save layout, and each value keeps its current setting when the helper
        /// returns null.
        /// </summary>
        private void LoadToStageToBodySettings(M4Settings.StageToBodySettings stageToBody)
        {
            using (var reader = XmlReader.Create(Path.Combine(mSettingsDir, StageToBodyFileName)))
            {
                var document = new XmlDocument();
                document.Load(reader);
                var root = document.SelectSingleNode("M4StageToBody");
                stageToBody.PlateCenterXStep = root.GetAttributeInt("PlateCenterXStep") ?? stageToBody.PlateCenterXStep;
                stageToBody.PlateCenterYStep = root.GetAttributeInt("PlateCenterYStep") ?? stageToBody.PlateCenterYStep;
                stageToBody.TableObjectiveLevelZStep = root.GetAttributeInt("TableObjectiveLevelZStep") ?? stageToBody.TableObjectiveLevelZStep;
                stageToBody.CalibrationHolderRevision = root.GetAttributeInt("CalibrationHolderRevision") ?? stageToBody.CalibrationHolderRevision;
            }
        }

        private bool FluorescenceSettingsFilePresent()
        {
            return File.Exists(Path.Combine(mSettingsDir, FluorescenceFileName));
        }

        /// <summary>
        /// The float fields are widened to double for writing and narrowed back to float on load;
        /// the three Z values are written without a cast.
        /// </summary>
        private void SaveFromFluorescenceSettings(M4Settings.FluorescenceSettings fls, string path)
        {
            using (var writer = XmlWriter.Create(path, new XmlWriterSettings { Indent = true }))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("M4Fluorescence");
                writer.WriteAttribute("TransX", (double)fls.TransX);
                writer.WriteAttribute("TransY", (double)fls.TransY);
                writer.WriteAttribute("ScaleX", (double)fls.ScaleX);
                writer.WriteAttribute("ScaleY", (double)fls.ScaleY);
                writer.WriteAttribute("Rotation", (double)fls.Rotation);
                writer.WriteAttribute("InstallTransX", (double)fls.InstallTransX);
                writer.WriteAttribute("InstallTransY", (double)fls.InstallTransY);
                writer.WriteAttribute("InstallRotation", (double)fls.InstallRotation);
                writer.WriteAttribute("ZAxisOffsetMm", fls.ZAxisOffsetMm);
                writer.WriteAttribute("ZAxisSWFocusUm", fls.ZAxisSWFocusUm);
                writer.WriteAttribute("ZHolographicFocusMm", fls.ZHolographicFocusMm);
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
        }

        private void LoadToFluorescenceSettings(M4Settings.FluorescenceSettings fls)
        {
            using (var reader = XmlReader.Create(Path.Combine(mSettingsDir, FluorescenceFileName)))
            {
                var document = new XmlDocument();
                document.Load(reader);
                var root = document.SelectSingleNode("M4Fluorescence");
                // Each value is read as a double and cast to float, so any precision beyond float
                // is dropped.
                fls.TransX = (float)(root.GetAttributeDouble("TransX") ?? fls.TransX);
                fls.TransY = (float)(root.GetAttributeDouble("TransY") ?? fls.TransY);
                fls.ScaleX = (float)(root.GetAttributeDouble("ScaleX") ?? fls.ScaleX);
                fls.ScaleY = (float)(root.GetAttributeDouble("ScaleY") ?? fls.ScaleY);
                fls.Rotation = (float)(root.GetAttributeDouble("Rotation") ?? fls.Rotation);
                // A NaN, whether it comes from the file or is kept from the current value, becomes
                // 0.0 for the Z offset and the holographic focus; ZAxisSWFocusUm gets no such
                // check.
                var zAxisOffsetMm = root.GetAttributeDouble("ZAxisOffsetMm") ?? fls.ZAxisOffsetMm;
                fls.ZAxisOffsetMm = Double.IsNaN(zAxisOffsetMm) ? 0.0 : zAxisOffsetMm;
                fls.ZAxisSWFocusUm = root.GetAttributeDouble("ZAxisSWFocusUm") ?? fls.ZAxisSWFocusUm;
                var zHolographicFocusMm = root.GetAttributeDouble("ZHolographicFocusMm") ?? fls.ZHolographicFocusMm;
                fls.ZHolographicFocusMm = Double.IsNaN(zHolographicFocusMm) ? 0.0 : zHolographicFocusMm;
                fls.InstallTransX = (float)(root.GetAttributeDouble("InstallTransX") ?? fls.InstallTransX);
                fls.InstallTransY = (float)(root.GetAttributeDouble("InstallTransY") ?? fls.InstallTransY);
                fls.InstallRotation = (float)(root.GetAttributeDouble("InstallRotation") ?? fls.InstallRotation);
            }
        }

        // The still present legacy code does violate Single Responsibility Principle for a clean code, associated with these old file formats, 
        // more readable code (though still not ideal) happens in the newer variety. 
        // That's because all changes have driven by making this compatible with the older file format, to avoid as much conversion happening in all of the code base. 

        private bool LegacyCameraSettingsFilePresent()
        {
            // Either of two legacy names counts, and the load methods below try the name with the
            // 2 suffix first.
            return File.Exists(Path.Combine(mStorageDir, "CameraCSettings2.xml")) 
                   || File.Exists(Path.Combine(mStorageDir, "CameraCSettings.xml"));
        }

        private bool LegacyStageSettingsFilePresent()
        {
            return File.Exists(Path.Combine(mStorageDir, "StageCSettings2.xml")) 
                   || File.Exists(Path.Combine(mStorageDir, "StageCSettings.xml"));
        }

        /// <summary>
        /// The legacy camera format is a CameraCSettings root with one CameraCSetting child that
        /// carries the CameraName attribute.
        /// </summary>
        private void LegacyLoadToCameraSettings(M4Settings.CameraSettings camera)
        {
            string settingsFile;
            // The assignments inside the condition leave settingsFile at the first name that
            // exists. If CameraCSettings2.xml exists, the && stops and keeps it; otherwise
            // settingsFile becomes CameraCSettings.xml, and the method returns only when neither
            // file exists.
            if (!File.Exists(settingsFile = Path.Combine(mStorageDir, "CameraCSettings2.xml")) && !File.Exists(settingsFile = Path.Combine(mStorageDir, "CameraCSettings.xml")))
            { 
                return;
            }

            using (var reader = XmlReader.Create(settingsFile))
            {
                var document = new XmlDocument();
                document.Load(reader);
                var root = document.SelectSingleNode("CameraCSettings");
                var node = root.SelectSingleNode("CameraCSetting");
                camera.Name = node.GetAttributeString("CameraName") ?? camera.Name;
            }
        }

        /// <summary>
        /// Turns the flat legacy StageSetting attributes into per-axis stage values and
        /// plate-centre steps by reversing the arithmetic in
        /// LegacySaveToStageAndStageToBodySettings; file selection works as in
        /// LegacyLoadToCameraSettings.
        /// </summary>
        private void LegacyLoadToStageAndStageToBodySettings(M4Settings.StageSettings stage, M4Settings.StageToBodySettings stageToBody)
        {
            string settingsFile;
            if (!File.Exists(settingsFile = Path.Combine(mStorageDir, "StageCSettings2.xml")) && !File.Exists(settingsFile = Path.Combine(mStorageDir, "StageCSettings.xml")))
            {
                return;
            }

            using (var reader = XmlReader.Create(settingsFile))
            {
                int minPosX;
                double stepsPerMmX, lengthX;
                int minPosY;
                double stepsPerMmY, lengthY;

                var document = new XmlDocument();
                document.Load(reader);
                var root = document.SelectSingleNode("StageSetting");
                // The standby current, the current and the fast speed map directly to hold
                // current, run current and base speed; the slow SpeedX value is not read.
                stage.X.HoldCurrent = root.GetAttributeInt("StandbyCurrentX") ?? stage.X.HoldCurrent;
                stage.X.RunCurrent = root.GetAttributeInt("CurrentX") ?? stage.X.RunCurrent;
                stage.X.BaseSpeed = root.GetAttributeInt("SpeedXFast") ?? stage.X.BaseSpeed;
                // The range and scale are taken only when all four attributes exist, so a partial
                // set leaves the axis range and the plate centre unchanged.
                if (root.HasAttribute("MinPosX") && root.HasAttribute("MaxPosX")
                    && root.HasAttribute("StepsPerMmX") && root.HasAttribute("LengthMmX"))
                {
                    minPosX = root.GetAttributeInt("MinPosX").Value;
                    _ = root.GetAttributeInt("MaxPosX").Value;
                    stepsPerMmX = root.GetAttributeDouble("StepsPerMmX").Value;
                    lengthX = root.GetAttributeDouble("LengthMmX").Value;

                    // The legacy range becomes a zero-based step count with a positive scale; the
                    // sign of the legacy scale only affects the plate-centre sum below.
                    stage.X.MinStep = 0;
                    stage.X.MaxStep = (int)Math.Round(Math.Abs(stepsPerMmX) * lengthX);
                    stage.X.StepsPerMm = Math.Abs(stepsPerMmX);
                    // Worked example: MinPosX 500, StepsPerMmX 200 and LengthMmX 100 give MaxStep
                    // 20000 and PlateCenterXStep round(500 + 200*100/2) = 10500.
                    stageToBody.PlateCenterXStep = (int)Math.Round(minPosX + stepsPerMmX * lengthX / 2.0);
                }

                stage.Y.HoldCurrent = root.GetAttributeInt("StandbyCurrentY") ?? stage.Y.HoldCurrent;
                stage.Y.RunCurrent = root.GetAttributeInt("CurrentY") ?? stage.Y.RunCurrent;
                stage.Y.BaseSpeed = root.GetAttributeInt("SpeedYFast") ?? stage.Y.BaseSpeed;
                if (root.HasAttribute("MinPosY") && root.HasAttribute("MaxPosY")
                    && root.HasAttribute("StepsPerMmY") && root.HasAttribute("LengthMmY"))
                {
                    minPosY = root.GetAttributeInt("MinPosY").Value;
                    _ = root.GetAttributeInt("MaxPosY").Value;
                    stepsPerMmY = root.GetAttributeDouble("StepsPerMmY").Value;
                    lengthY = root.GetAttributeDouble("LengthMmY").Value;

                    stage.Y.MinStep = 0;
                    stage.Y.MaxStep = (int)Math.Round(Math.Abs(stepsPerMmY) * lengthY);
                    stage.Y.StepsPerMm = Math.Abs(stepsPerMmY);

                    // The legacy save writes Y with a negative scale, so this sum counts down from
                    // MinPosY. For example, MinPosY 14500, StepsPerMmY -200 and LengthMmY 75 give
                    // round(14500 - 7500) = 7000, while MaxStep stays round(200*75) = 15000.
                    stageToBody.PlateCenterYStep = (int)Math.Round(minPosY + stepsPerMmY * lengthY / 2.0);
                }

                stage.Z.HoldCurrent = root.GetAttributeInt("StandbyCurrentFocus") ?? stage.Z.HoldCurrent;
                stage.Z.RunCurrent = root.GetAttributeInt("CurrentFocus") ?? stage.Z.RunCurrent;
                stage.Z.BaseSpeed = root.GetAttributeInt("SpeedFocusFast") ?? stage.Z.BaseSpeed;
                if (root.HasAttribute("MinPosFocus") && root.HasAttribute("MaxPosFocus")
                    && root.HasAttribute("StepsPerMmFocus") && root.HasAttribute("LengthMmFocus"))
                {
                    // Focus reuses the X locals and sets only the Z range and scale; this block
                    // leaves every stage-to-body value untouched.
                    minPosX = root.GetAttributeInt("MinPosFocus").Value;
                    _ = root.GetAttributeInt("MaxPosFocus").Value;
                    stepsPerMmX = root.GetAttributeDouble("StepsPerMmFocus").Value;
                    lengthX = root.GetAttributeDouble("LengthMmFocus").Value;

                    stage.Z.MinStep = 0;
                    stage.Z.MaxStep = (int)Math.Round(Math.Abs(stepsPerMmX) * lengthX);
                    stage.Z.StepsPerMm = Math.Abs(stepsPerMmX);
                }
            }
        }

        /// <summary>
        /// Writes StageCSettings2.xml in the storage directory, the name the legacy loaders try
        /// first, so a reader of the older format sees the same stage as the current files.
        /// </summary>
        private void LegacySaveToStageAndStageToBodySettings(M4Settings.StageSettings stage, M4Settings.StageToBodySettings stageToBody)
        {
            var path = Path.Combine(mStorageDir, "StageCSettings2.xml");

            using (var writer = XmlWriter.Create(path, new XmlWriterSettings() { Indent = true }))
            {
                /* Explanation of how settings are stored in XML-settings file: */
                // BODY:    ____________________ ROOT (MAX X)
                //         /                    :
                //        /                     :  <-- LENGTH Y
                //       /                      :
                // X <--/    ... |******|o      :
                //             ^  |      |>^    :
                //             :  |      |<:    :
                //   MIN POS X :  |      |:    \
                //             :  |      |:     \
                //             :  |      |:      \
                //             :  |      |:       \
                //             :  |      |:        \
                //             :  |      |:  LENGTH X
                //             :  |      |:          :
                //             :  |      |:          :

                writer.WriteStartDocument();
                writer.WriteStartElement("StageSetting");
                
                // Both motorised flags are always written as true.
                writer.WriteAttribute("MotorizedXY", true);
                writer.WriteAttribute("MotorizedZ", true);

                // The length comes from the step range; for example, MaxStep 20000 at 200 steps
                // per mm gives 100 mm.
                var LengthXmm = stage.X.MaxStep / stage.X.StepsPerMm;
                // This is the inverse of the legacy load: PlateCenterXStep 10500 minus 200*100/2
                // gives MinPosX 500.
                var minPosX = (int)Math.Round(stageToBody.PlateCenterXStep - stage.X.StepsPerMm*LengthXmm/2);
                // The slow speed is written as half of BaseSpeed, and the fast and
                // reference-search speeds as BaseSpeed itself.
                writer.WriteAttribute("SpeedX", stage.X.BaseSpeed / 2);
                writer.WriteAttribute("SpeedXFast", stage.X.BaseSpeed);
                writer.WriteAttribute("ReferenceSearchSpeedX", stage.X.BaseSpeed);
                writer.WriteAttribute("CurrentX", stage.X.RunCurrent);
                writer.WriteAttribute("StandbyCurrentX", stage.X.HoldCurrent);
                writer.WriteAttribute("MinPosX", minPosX);
                writer.WriteAttribute("MaxPosX", stage.X.MaxStep);
                writer.WriteAttribute("StepsPerMmX", stage.X.StepsPerMm);
                // The length is truncated to whole millimetres here. For example, MaxStep 20100 at
                // 200 steps per mm is 100.5 mm, written as 100, which a legacy load turns back
                // into MaxStep 20000.
                writer.WriteAttribute("LengthMmX", (int)LengthXmm);

                var LengthYmm = stage.Y.MaxStep / stage.Y.StepsPerMm;
                // Y is written mirrored: MinPosY is the plate centre plus half the travel, MaxPosY
                // is fixed at 0 and the scale is negated. For example, centre 7000 with 200 steps
                // per mm and 75 mm gives MinPosY 14500 and StepsPerMmY -200.
                var minPosY = (int)Math.Round(stageToBody.PlateCenterYStep + stage.Y.StepsPerMm*LengthYmm/2);
                writer.WriteAttribute("SpeedY", stage.Y.BaseSpeed / 2);
                writer.WriteAttribute("SpeedYFast", stage.Y.BaseSpeed);
                writer.WriteAttribute("ReferenceSearchSpeedY", stage.Y.BaseSpeed);
                writer.WriteAttribute("CurrentY", stage.Y.RunCurrent);
                writer.WriteAttribute("StandbyCurrentY", stage.Y.HoldCurrent);
                writer.WriteAttribute("MinPosY", minPosY);
                writer.WriteAttribute("MaxPosY", 0);
                writer.WriteAttribute("StepsPerMmY",-stage.Y.StepsPerMm);
                writer.WriteAttribute("LengthMmY", (int)LengthYmm);

                // The focus length is rounded rather than truncated, and the focus range is
                // written from 0 up to MaxStep.
                var LengthZmm = (int)Math.Round(stage.Z.MaxStep / stage.Z.StepsPerMm);
                writer.WriteAttribute("SpeedFocus", stage.Z.BaseSpeed / 2);
                writer.WriteAttribute("SpeedFocusFast", stage.Z.BaseSpeed);
                writer.WriteAttribute("ReferenceSearchSpeedFocus", stage.Z.BaseSpeed);
                writer.WriteAttribute("CurrentFocus", stage.Z.RunCurrent);
                writer.WriteAttribute("StandbyCurrentFocus", stage.Z.HoldCurrent);
                writer.WriteAttribute("MinPosFocus", 0);
                writer.WriteAttribute("MaxPosFocus", stage.Z.MaxStep);
                writer.WriteAttribute("StepsPerMmFocus", stage.Z.StepsPerMm);
                writer.WriteAttribute("SafePosFocus", 27500);

                writer.WriteAttribute("LengthMmFocus", LengthZmm);

                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
        }

    }
}
