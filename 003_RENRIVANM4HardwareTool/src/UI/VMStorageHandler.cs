using RENRIVAN.HAL.M4;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;
using System;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Xml.Linq;

namespace RENRIVAN.M4HardwareTool.UI
{
	/// <summary>
	/// This is a big class because we need to be able to interact with EEPROM values on both the camera and stage,
	/// so we need to be able to send with function calls and have relevant values to pass into those function calls
	/// </summary>
	public class VMStorageHandler : VMBase
	{

		#region SETUP
		#region COMMANDS
		/// <summary>
		/// Int reads four bytes from the start index. String reads two-byte characters from the
		/// start index up to the end index.
		/// </summary>
		public enum ReadType : int
		{
			Int = 0,
			String = 1
		}
		#endregion //COMMANDS
		#endregion //SETUP
		#region PROPERTIES

		//Instrument helper object
		private VMInstrumentHelper mInstrumentHelper;

		#region CAMERA
		//The serial, something that doesn't even need to be read out but is
		private int mCameraSerialNumber;
		public int CameraSerialNumber
		{
			get
			{
				return mCameraSerialNumber;
			}
			set
			{
				SetProperty(ref mCameraSerialNumber, value);
			}
		}
		//Humidity DAC, same value as in the software model class
		private int mCameraHumidity;
		public int CameraHumidity
		{
			get
			{
				return mCameraHumidity;
			}
			set
			{
				SetProperty(ref mCameraHumidity, value);
			}
		}

		//The hexstring that will be displayed at all times to see what's what
		private string mFullCameraMemoryHexString = "-";
		public string
			FullCameraMemoryHexString
		{
			get
			{
				return mFullCameraMemoryHexString;
			}
			set
			{
				SetProperty(ref mFullCameraMemoryHexString, value);
			}
		}

		//The write start and end indices for the camera, locked out for anyone other than dev
		private int mCameraFirstUnusedIndex = 11;
		/// <summary>
		/// 3 is the default start 0 plus sizeof(Int32) - 1, which matches the default Int read.
		/// </summary>
		private int mCameraEndReadIndex = 3;

		//The display values for the output
		//These should be a hex string that shows the entire memory with each byte in hex
		private string mCameraReadString = "-";
		public string CameraReadString
		{
			get
			{
				return mCameraReadString;
			}
			set
			{
				SetProperty(ref mCameraReadString, value);
			}
		}
		//Start and end indices from read and write
		//In camera, it reads out the HV DAC at the index 3,4,5,6!
		private int mCameraStartReadIndex;
		public string CameraStartIndexString
		{
			get
			{
				return mCameraStartReadIndex.ToString();
			}
			set
			{
				// Int32.Parse throws on text that is empty or not a number. In Int mode the start
				// is clamped to 0..59 and the end becomes start + 3. For example, 70 becomes 59
				// with end 62. In String mode the start is not clamped.
				int inputVal = Int32.Parse(value);
				if (mCameraSelectedOutputtype == ReadType.Int)
				{
					inputVal = Math.Max(0, inputVal);
					inputVal = Math.Min(59, inputVal);
					mCameraEndReadIndex = inputVal + (sizeof(Int32) - 1);
					NotifyPropertyChanged(nameof(CameraEndIndexString));
				}
				//else do nothing because we just have to read the whole thing anyway
				mCameraStartReadIndex = inputVal;
			}
		}
		//end needs to stay disabled for Int var and enabled for string var
		public string CameraEndIndexString
		{
			get
			{
				return mCameraEndReadIndex.ToString();
			}
			set
			{
				int inputVal = Int32.Parse(value);
				// In Int mode any typed value is replaced by start + 3, so the end always follows
				// the start.
				if (mCameraSelectedOutputtype == ReadType.Int)
				{
					//Shouldn't really happen
					inputVal = mCameraStartReadIndex + (sizeof(Int32) - 1);
				}
				else
				{
					//Limit it to not being below 0 and not above 64
					inputVal = Math.Max(0, inputVal);
					// In String mode the end is clamped to 0..63. An end at or below the start
					// reads no characters.
					inputVal = Math.Min(63, inputVal);
				}
				//Update this value
				mCameraEndReadIndex = inputVal;
			}
		}
		//Start and end write indices
		//Camera write index is locked to not let you clobber other parts of the memory
		private uint mCameraStartWriteIndex = 11;
		/// <summary>
		/// Outside developer mode, values below 11 become 11. In developer mode, values below 0
		/// become 0. There is no upper bound.
		/// </summary>
		public string CameraStartWriteIndex
		{
			//Start at 11, that's the first free index
			get
			{
				return mCameraStartWriteIndex.ToString();
			}
			set
			{
				int inputVal = Int32.Parse(value);
				//When not in dev mode, limit this value to 11 and up to not clobber memory
				if (!App.IsDeveloperMode)
				{
					inputVal = Math.Max(mCameraFirstUnusedIndex, inputVal);
				}
				else
				{
					inputVal = Math.Max(0, inputVal);
				}
				//Now setthe value and notify interfaced to the end write index
				mCameraStartWriteIndex = (uint)inputVal;
				NotifyPropertyChanged(nameof(CameraEndWriteIndex));
			}
		}
		/// <summary>
		/// Always start + 3, because a write is the four bytes of one Int32. For example, a start
		/// of 11 gives an end of 14.
		/// </summary>
		public string CameraEndWriteIndex
		{
			get
			{
				//Get the index 4-1 away from the start
				return (mCameraStartWriteIndex + (sizeof(Int32) - 1)).ToString();
			}
		}
		//Initialize controls in object
		public int CameraWriteInt { get; set; }

		//Option to select the output type
		private ReadType mCameraSelectedOutputtype;
		public ReadType CameraSelectedOutputType
		{
			get
			{
				return mCameraSelectedOutputtype;
			}
			set
			{
				SetProperty(ref mCameraSelectedOutputtype, value);
				//Reapply the start index to be able to set the end index automatically
				CameraStartIndexString = mCameraStartReadIndex.ToString();
				NotifyPropertyChanged(nameof(CameraVariableReadLength));
				ReadCameraEEPROM();
			}
		}
		//Numerical indicator of the length of the read operation
		public bool CameraVariableReadLength
		{
			get
			{
				return mCameraSelectedOutputtype != ReadType.Int;
			}
		}

		#endregion //CAMERA
		#region STAGE
		//Start from the top of the properties
		private string mStageManufacturer = "";
		public string
			StageManufacturer
		{
			get
			{
				return mStageManufacturer;
			}
			set
			{ SetProperty(ref mStageManufacturer, value); }
		}
		private string mStageManufacturerID = "";
		public string StageManufacturerID
		{
			get
			{
				return mStageManufacturerID;
			}
			set
			{ SetProperty(ref mStageManufacturerID, value); }
		}
		private string mStageDescription = "";
		public string StageDescription
		{
			get
			{
				return mStageDescription;
			}
			set
			{ SetProperty(ref mStageDescription, value); }
		}
		private string mStageSerialNumber = "";
		public string StageSerialNumber
		{
			get
			{
				return mStageSerialNumber;
			}
			set
			{ SetProperty(ref mStageSerialNumber, value); }
		}
		private string mFullStageMemoryHexString = "-";
		public string FullStageMemoryHexString
		{
			get
			{
				return mFullStageMemoryHexString;
			}
			set
			{
				SetProperty(ref mFullStageMemoryHexString, value);
			}
		}

		//The write start and end indices for the stage
		private int mStageEndReadIndex = 3;


		//Display or some others
		private string mStageReadString = "-";
		public string StageReadString
		{
			get
			{
				return mStageReadString;
			}
			set
			{ SetProperty(ref mStageReadString, value); }
		}

		//Seems like reads can be limited to the USER area (or just in the EEPROM themselves)
		//Also, the 9th and 10th indices (0 indexed position 8 and 9, count 8 and 9) can be checked for an '0101010101010101010101.......'
		//So now we position the numbers starting at 11 to not clobber this
		private int mStageStartReadIndex;
		public string StageStartIndexString
		{
			get
			{
				return mStageStartReadIndex.ToString();
			}
			set
			{
				int inputVal = Int32.Parse(value);
				// Same clamping rules as the camera start index: 0..59 in Int mode, with end =
				// start + 3.
				if (mStageSelectedOutputtype == ReadType.Int)
				{
					inputVal = Math.Max(0, inputVal);
					inputVal = Math.Min(59, inputVal);
					mStageEndReadIndex = inputVal + (sizeof(Int32) - 1);
					NotifyPropertyChanged(nameof(StageEndIndexString));
				}
				//else do nothing because we just have to read the whole thing anyway
				mStageStartReadIndex = inputVal;
			}
		}
		//end needs to stay disabled for Int var and enabled for string var
		public string StageEndIndexString
		{
			get
			{
				return mStageEndReadIndex.ToString();
			}
			set
			{
				int inputVal = Int32.Parse(value);
				// In Int mode the end is forced to start + 3. In String mode it is clamped to
				// 0..63.
				if (mStageSelectedOutputtype == ReadType.Int)
				{
					//Shouldn't really happen
					inputVal = mStageStartReadIndex + (sizeof(Int32) - 1);
				}
				else
				{
					//Limit it to not being below 0 and not above 64
					inputVal = Math.Max(0, inputVal);
					inputVal = Math.Min(63, inputVal);
				}
				//Update this value
				mStageEndReadIndex = inputVal;
			}
		}
		//Start and end write indices
		//Stage write index is locked to not let you clobber other parts of the memory
		private uint mStageStartWriteIndex = 11;
		public string StageStartWriteIndex
		{
			//Start at 11, that's the first free index
			get
			{
				return mStageStartWriteIndex.ToString();
			}
			set
			{
				int inputVal = Int32.Parse(value);
				//When not in dev mode, limit this value to 11 and up to not clobber memory
				if (!App.IsDeveloperMode)
				{
					inputVal = Math.Max(mCameraFirstUnusedIndex, inputVal);
				}
				else
				{
					inputVal = Math.Max(0, inputVal);
				}
				//Now setthe value and notify interfaced to the end write index
				mStageStartWriteIndex = (uint)inputVal;
				NotifyPropertyChanged(nameof(StageEndWriteIndex));
			}
		}
		public string StageEndWriteIndex
		{
			get
			{
				//Get the index 4-1 away from the start
				return (mStageStartWriteIndex + (sizeof(Int32) - 1)).ToString();
			}
		}
		//Initialize controls in object
		public int StageWriteInt { get; set; }

		//Option to select the output type
		private ReadType mStageSelectedOutputtype;
		public ReadType StageSelectedOutputType
		{
			get
			{
				return mStageSelectedOutputtype;
			}
			set
			{
				SetProperty(ref mStageSelectedOutputtype, value);
				// Re-applies the start index as the camera selection does, then reads the stage
				// again.
				StageStartIndexString = mStageStartReadIndex.ToString();
				NotifyPropertyChanged(nameof(StageVariableReadLength));
				ReadStageEEPROM();
			}
		}
		//Numerical indicator of the length of the read operation
		public bool StageVariableReadLength
		{
			get
			{
				return mStageSelectedOutputtype != ReadType.Int;
			}
		}
		#endregion //STAGE
		#region COMMANDS

		/// <summary>
		/// The debug command to read out the camera EEPROM and output it to the underlying 'value'
		/// </summary>
		public ICommand ReadCameraEEPROMCommand
		{
			get
			{
				return new RelayCommand((p) => { ReadCameraEEPROM(); });
			}
		}

		/// <summary>
		/// The debug command to write a value to a camera EEPROM
		/// </summary>
		public ICommand WriteCameraEEPROMCommand
		{
			get
			{
				return new RelayCommand((p) => { WriteCameraEEPROM(); });
			}
		}

		/// <summary>
		/// The debug command to read out the stage EEPROM and output it to the underlying 'value'
		/// </summary>
		public ICommand ReadStageEEPROMCommand
		{
			get
			{
				return new RelayCommand((p) => { ReadStageEEPROM(); });
			}
		}

		/// <summary>
		/// The debug command to write a value to a stage EEPROM
		/// </summary>
		public ICommand WriteStageEEPROMCommand
		{
			get
			{
				return new RelayCommand((p) => { WriteStageEEPROM(); });
			}
		}


		#endregion //COMMANDS

		#endregion //PROPERTIES
		#region METHODS
		/// <summary>
		/// The camera is read on every InstrumentAvailable notification, including those for false.
		/// The stage is read only when its output type changes or a stage command runs.
		/// </summary>
		public VMStorageHandler(VMInstrumentHelper instrumentHelper)
		{
			//Setup instrument helper
			mInstrumentHelper = instrumentHelper;
			//Run a function whenever it notifies to do a read (means it was just opened or reinitalized)
			mInstrumentHelper.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(mInstrumentHelper.InstrumentAvailable)) ReadCameraEEPROM(); };
        }

		//EEPROM reading/writing methods

		/// <summary>
		/// Performs a camera EEPROM read operation, and writes that to the output display
		/// </summary>
		private void ReadCameraEEPROM()
		{
			//Only perform the operation if the instrument object is assigned, even though it should be
			if (mInstrumentHelper.Instrument?.Camera is M4Camera)
			{
				// Fixed offsets in machine byte order: the serial number from bytes 3–6 and the
				// humidity count from bytes 7–10.
				byte[] result = (mInstrumentHelper.Instrument.Camera as M4Camera).ReadEEPROM();
				//Return without doing anything of the memory is null (it's unusual it is just there)
				if (result == null)
				{
					return;
				}
				
				//Begin parsing out the memory
				//Serial number, index 3,4,5,6
				CameraSerialNumber = BitConverter.ToInt32(result, 3);
				//Humidity DAC count, index 7,8,9,10 (just 7)
				CameraHumidity = BitConverter.ToInt32(result, 7);

				//Grab the entire memory for the display
				FullCameraMemoryHexString = BitConverter.ToString(result);

				//Now add the spaces after each 8 hex values
				int insertIndex;
				// BitConverter.ToString writes three characters per byte ("AA-BB-…"), so the dash
				// after every eighth byte sits at 24*i+23, and index 23 follows byte 7. The seven
				// replacements need at least 57 bytes; a shorter result makes Remove throw.
				for (int i = 0; i < 7; i++)
				{
					insertIndex = 24 * i + 23;
					FullCameraMemoryHexString = FullCameraMemoryHexString.Remove(insertIndex, 1).Insert(insertIndex, " ");
				}
				if (mCameraSelectedOutputtype == ReadType.Int)
				{
					//Parse out the int
					CameraReadString = BitConverter.ToInt32(result, mCameraStartReadIndex).ToString();
				}
				else if (mCameraSelectedOutputtype == ReadType.String)
				{
					//Parse out a string
					//Variable declaration, we'll want to concatenate the string
					CameraReadString = "";
					//The interpretation is a ushort, which is two bytes, so step by 2 count
					for (int i = 0; i < mCameraEndReadIndex - mCameraStartReadIndex; i+=2)
					{
						// Reads one character for every two bytes below the end index. For
						// example, start 11 and end 19 read bytes 11–18 as four characters.
						CameraReadString += BitConverter.ToChar(result, mCameraStartReadIndex+i).ToString();
					}
				}
			}

		}
		/// <summary>
		/// Stage has a different EEPROM maintenance procedure, because we're allowed to change stuff like vendor ID,
		/// which are useful for IF and vendor stuff, but the camera isn't
		/// </summary>
		private void ReadStageEEPROM()
		{
			//Only perform the operation if the instrument object is assigned, even though it should be
			if (mInstrumentHelper.Instrument?.Stage is M4Stage)
			{
				M4Stage stage = mInstrumentHelper.Instrument.Stage as M4Stage;
				// These named values are read before the user area, so they update even when the
				// user area comes back null.
				StageManufacturer = stage.ReadEEPROMValue(M4Stage.EEPROMValue.ManufacturerName);
				StageManufacturerID = stage.ReadEEPROMValue(M4Stage.EEPROMValue.ManufacturerID);
				StageSerialNumber = stage.ReadEEPROMValue(M4Stage.EEPROMValue.SerialNumber);
				StageDescription = stage.ReadEEPROMValue(M4Stage.EEPROMValue.Description);
				
				//Ask for the entire EEPROM dump for parsing
				byte[] result = stage.ReadEEPROMUserArea();
				//Return without doing anything of the memory is null (it's unusual it is just there)
				if (result == null)
				{
					return;
				}
				//Grab the entire memory for the display already
				FullStageMemoryHexString = BitConverter.ToString(result);

				//Now add the spaces after each 8 hex values
				int insertIndex;
				// Unlike the camera loop, this one stops at the string length, so a user area of
				// any size can be grouped.
				for (int i = 0; 24 * i + 23 < FullStageMemoryHexString.Length; i++)
				{
					insertIndex = 24 * i + 23;
					FullStageMemoryHexString = FullStageMemoryHexString.Remove(insertIndex, 1).Insert(insertIndex, " ");
				}

				//Parse out the various fields in the variable
				if (mStageSelectedOutputtype == ReadType.Int)
				{
					//Parse out the int
					StageReadString = BitConverter.ToInt32(result, mStageStartReadIndex).ToString();
				}
				else if (mStageSelectedOutputtype == ReadType.String)
				{
					//Parse out a string
					//Variable declaration, we'll want to concatenate the string
					StageReadString = "";
					//The interpretation is a ushort, which is two bytes, so step by 2 count
					for (int i = 0; i < mStageEndReadIndex - mStageStartReadIndex; i += 2)
					{
						StageReadString += BitConverter.ToChar(result, mStageStartReadIndex + i).ToString();
					}
				}
			}

		}

		/// <summary>
		/// Writes the camera write value to the camera EEPROM
		/// </summary>
		private void WriteCameraEEPROM()
		{
			//Only perform the operation if the instrument object is assigned, even though it should be
			if (mInstrumentHelper.Instrument?.Camera is M4Camera)
			{
				//Get the variable into a byte array for the four bytes aka 32 bits aka int
				(mInstrumentHelper.Instrument.Camera as M4Camera).WriteEEPROM(BitConverter.GetBytes(CameraWriteInt), mCameraStartWriteIndex);

				//Reread the EEPROM
				ReadCameraEEPROM();
			}
		}
		/// <summary>
		/// Stage has a different EEPROM maintenance procedure, because we're allowed to change stuff like vendor ID,
		/// which are useful for IF and vendor stuff, but the camera isn't
		/// </summary>
		private void WriteStageEEPROM()
		{

			//Only perform the operation if the instrument object is assigned, even though it should be
			if (mInstrumentHelper.Instrument?.Stage is M4Stage)
			{
				//Get the variable into a byte array for the four bytes aka 32 bits aka int
				(mInstrumentHelper.Instrument.Stage as M4Stage).WriteEEPROMUserArea(BitConverter.GetBytes(StageWriteInt), mStageStartWriteIndex);

				//Reread the EEPROM
				ReadStageEEPROM();
			}
		}
		#endregion //METHODS
	}
}
