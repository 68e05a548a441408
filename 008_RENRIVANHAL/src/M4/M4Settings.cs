using System;
using System.Xml;
using System.Xml.Serialization;

namespace RENRIVAN.HAL.M4
{
    /// <summary>
    /// Represents M4 settings that can be stored in XML together with calibration info.
    /// 
    /// This class represents the stage calibration xml produced by the M4 manufacturing tool; any changes may impact that
    /// tool.
    /// </summary>
    [Serializable]
    public sealed class M4Settings
    {
        /// <summary>
        /// The element names are part of the XML contract with the manufacturing tool; renaming
        /// them breaks existing files.
        /// </summary>
        [XmlElement("Camera")]
        public CameraSettings Camera;
        [XmlElement("Stage")]
        public StageSettings Stage;
        [XmlElement("StageToBody")]
        public StageToBodySettings StageToBody;
        [XmlElement("Fluorescence")]
        public FluorescenceSettings Fluorescence;

        /// <summary>Constructs an instance of this class with default values.</summary>
        public M4Settings()
        {
            SetDefaults();
        }

        /// <summary>Copy Constructor. Copies the settings from the given instance.</summary>
        /// <param name="settings"></param>
        public M4Settings(M4Settings settings)
        {
            if (settings.Camera != null)
                Camera = settings.Camera.Clone();
            if (settings.Stage != null)
                Stage = settings.Stage.Clone();
            if (settings.StageToBody != null)
                StageToBody = settings.StageToBody.Clone();
            if (settings.Fluorescence != null)
                Fluorescence = settings.Fluorescence.Clone();
        }

		private void SetDefaults()
		{
			Camera = new CameraSettings();
			Camera.Name = "Unknown";

			Stage = new StageSettings();
			Stage.X.MinStep = 0 ;
			Stage.X.MaxStep = 9244000;
			Stage.X.StepsPerMm = 83990.0; // Checked physically on Mar. 07, 2018 - We expected 83960.0 from the last FW release
			Stage.X.Reversed = false;
			Stage.X.HoldCurrent = 0;
			Stage.X.RunCurrent = 14;
			Stage.X.BaseSpeed = 600000;
			Stage.Y.MinStep = 0;
			Stage.Y.MaxStep = 5711320;
			Stage.Y.StepsPerMm = 83990.0; // Checked physically on Mar. 07, 2018 - We expected 83960.0 from the last FW release
			Stage.Y.Reversed = false;
			Stage.Y.HoldCurrent = 0;
			Stage.Y.RunCurrent = 16;
			Stage.Y.BaseSpeed = 600000;
			Stage.Z.MinStep = 0;
			Stage.Z.MaxStep = 587930;
			Stage.Z.StepsPerMm = 83990.0; // Checked physically on Mar. 07, 2018 - We expected 83960.0 from the last FW release
			Stage.Z.Reversed = true;
			Stage.Z.HoldCurrent = 2;
			Stage.Z.RunCurrent = 18;
			Stage.Z.BaseSpeed = 600000;

			StageToBody = new StageToBodySettings();
			StageToBody.PlateCenterXStep = 4622000;
			StageToBody.PlateCenterYStep = 2844000;
			StageToBody.TableObjectiveLevelZStep = 265000;
			StageToBody.CalibrationHolderRevision = 1;

			Fluorescence = new FluorescenceSettings();
			Fluorescence.TransX = 0f;
			Fluorescence.TransY = 0f;
			Fluorescence.ScaleX = 1f;
			Fluorescence.ScaleY = 1f;
			Fluorescence.Rotation = 0f;
			Fluorescence.InstallTransX = 0f;
			Fluorescence.InstallTransY = 0f;
			Fluorescence.InstallRotation = 0f;
			// NaN marks "not calibrated"; readers must test it with double.IsNaN, because NaN
			// never compares equal to itself.
			Fluorescence.ZAxisOffsetMm = double.NaN;
			Fluorescence.ZAxisSWFocusUm = 0.0;
			Fluorescence.ZHolographicFocusMm = double.NaN;
		}

        /// <summary>Stores M4 camera information to be serialized as XML</summary>
        [Serializable]
        public class CameraSettings
        {
            [XmlElement("Name")]
            public string Name;

            public CameraSettings Clone()
            {
                return this.MemberwiseClone() as CameraSettings;
            }
        }

        /// <summary>Stores M4 stage calibration information to be serialized as XML</summary>
        [Serializable]
        public class StageSettings
        {
            [Serializable]
            public struct AxisSetting
            {
                public int MinStep;
                public int MaxStep;
                public double StepsPerMm;
                public bool Reversed;
                public int HoldCurrent;
                public int RunCurrent;
                public int BaseSpeed;
            }

            [XmlElement("X")]
            public AxisSetting X;

            [XmlElement("Y")]
            public AxisSetting Y;

            [XmlElement("Z")]
            public AxisSetting Z;

            /// <summary>
            /// A shallow copy is enough here because AxisSetting is a struct, so X, Y and Z are
            /// copied by value.
            /// </summary>
            public StageSettings Clone()
            {
                return this.MemberwiseClone() as StageSettings;
            }

        }

        /// <summary>Stores M4 stage calibration information about body location to be serialized as XML</summary>
        [Serializable]
        public class StageToBodySettings
        {
            [XmlElement("PlateCenterXStep")]
            public int PlateCenterXStep;
            [XmlElement("PlateCenterYStep")]
            public int PlateCenterYStep;
            [XmlElement("TableObjectiveLevelZStep")]
            public int TableObjectiveLevelZStep;
            [XmlElement("CalibrationHolderRevision")]
            public int CalibrationHolderRevision;

            public StageToBodySettings Clone()
            {
                return this.MemberwiseClone() as StageToBodySettings;
            }
        }

        /// <summary>Stores M4 fluorescence calibration information to be serialized as XML</summary>
        [Serializable]
        public class FluorescenceSettings
        {
            [XmlElement("TransX")]
            public float TransX;

            [XmlElement("TransY")]
            public float TransY;

            [XmlElement("ScaleX")]
            public float ScaleX;

            [XmlElement("ScaleY")]
            public float ScaleY;

            [XmlElement("Rotation")]
            public float Rotation;

            [XmlElement("InstallTransX")]
            public float InstallTransX;

            [XmlElement("InstallTransY")]
            public float InstallTransY;

            [XmlElement("InstallRotation")]
            public float InstallRotation;

			/// <summary>
			/// The stored XML element name differs from the field name; existing files depend on
			/// this exact spelling.
			/// </summary>
			[XmlElement("ZAxiaOffsetMm")]
			public double ZAxisOffsetMm;

			[XmlElement("ZAxisSWFocusUm")]
			public double ZAxisSWFocusUm;

			[XmlElement("ZHolographicFocusMm")]
			public double ZHolographicFocusMm;

            public FluorescenceSettings Clone()
            {
                return this.MemberwiseClone() as FluorescenceSettings;
            }
        }
    }
}
