/*
 * Shows the EEPROM contents of the holographic camera, and of the fluorescence camera when one is
 * present, in the UI. It decodes the product code, serial number and humidity value from fixed
 * byte offsets and also builds a full hex dump. The user picks a read offset and a decode type
 * (Int, String or Byte), and the index setters clamp those offsets so the decode stays within
 * bytes 0-63. Write commands send a four-byte int, or a two-byte product code, to a fixed or
 * user-chosen offset and then read the memory again so the display matches the device. Reads begin
 * when the instrument manager reports a ready instrument, and holographic values are cleared when
 * the instrument changes while it is not ready.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Collections.ObjectModel;
using RENRIVAN.Common;
using RENRIVAN.HAL;
using RENRIVAN.HAL.M4;
using RENRIVAN.UIBase;
using RENRIVAN.UIBase.Metro;
using RENRIVAN.Reconstruction;
using RENRIVAN.WPFElements;

namespace RENRIVAN.M4HardwareTool.UI
{
	public class VMCameraStorageHandler : VMBase
	{
		public bool HasFlsCamera => mInstrumentManager.HasFlsCamera;
		private VMInstrumentManager mInstrumentManager;
		
		private int mHolographicCameraSerialNumber;
		public int HolographicCameraSerialNumber
		{
			get => mHolographicCameraSerialNumber;
			set => SetProperty(ref mHolographicCameraSerialNumber, value);
		}

		private byte mHolographicCameraProductCode;
		public byte HolographicCameraProductCode
		{
			get => mHolographicCameraProductCode;
			set => SetProperty(ref mHolographicCameraProductCode, value);
		}

		private int mFluorescenceCameraSerialNumber;
		public int FluorescenceCameraSerialNumber
		{
			get => mFluorescenceCameraSerialNumber;
			set => SetProperty(ref mFluorescenceCameraSerialNumber, value);
		}

		private byte mFluorescenceCameraProductCode;
		public byte FluorescenceCameraProductCode
		{
			get => mFluorescenceCameraProductCode;
			set => SetProperty(ref mFluorescenceCameraProductCode, value);
		}

        private int mHolographicCameraHumidity = 0;
        public int HolographicCameraHumidity
        {
			get => mHolographicCameraHumidity;
			set => SetProperty(ref mHolographicCameraHumidity, value);
        }

        /// <summary>
        /// Lowest write offset allowed outside developer mode. The bytes below 11 include the
        /// product code at 0, the serial number at 3-6 and the humidity value at 7-10, which the
        /// read methods decode.
        /// </summary>
        private int mHolographicCameraFirstUnusedIndex = 11;
        private int mFluorescenceCameraFirstUnusedIndex = 11;

        /// <summary>
        /// Dash-separated hex dump of the last read, with a space after every eighth byte. It shows
        /// "-" until a read succeeds.
        /// </summary>
        private string mFullHolographicCameraMemoryHexString = "-";
		public string FullHolographicCameraMemoryHexString
		{
			get => mFullHolographicCameraMemoryHexString;
			set => SetProperty(ref mFullHolographicCameraMemoryHexString, value);
		}

		private string mFullFluorescenceCameraMemoryHexString = "-";
		public string FullFluorescenceCameraMemoryHexString
		{
			get => mFullFluorescenceCameraMemoryHexString;
			set => SetProperty(ref mFullFluorescenceCameraMemoryHexString, value);
		}

		private string mHolographicCameraReadString = "-";
		public string HolographicCameraReadString
		{
			get => mHolographicCameraReadString;
			set => SetProperty(ref mHolographicCameraReadString, value);
		}

		private string mFluorescenceCameraReadString = "-";
		public string FluorescenceCameraReadString
		{
			get => mFluorescenceCameraReadString;
			set => SetProperty(ref mFluorescenceCameraReadString, value);
		}

		/// <summary>
		/// Offset of the value decoded for display. In Int and Byte mode the setter also derives
		/// the end offset from it.
		/// </summary>
		private int mHolographicCameraStartReadIndex = 0;
		public string HolographicCameraStartIndexString
		{
			get => mHolographicCameraStartReadIndex.ToString(); 
			set
			{ 
				// int.Parse throws on text that is not a whole number, so a non-numeric entry
				// leaves both offsets unchanged.
				int lInd = int.Parse(value);

				if (HolographicCameraSelectedOutputType == ReadType.Int)
				{
					// Int mode reads four bytes, so the start is clamped to 0-60 to keep the last
					// byte at 63 or below. For example, 70 becomes 60 with end 63, and 5 gives end
					// 8.
					lInd = Math.Max(0, lInd);
					lInd = Math.Min(60, lInd);
					mHolographicCameraEndReadIndex = lInd + 4 - 1;
                    NotifyPropertyChanged("HolographicCameraEndIndexString");
                }
				else if (HolographicCameraSelectedOutputType == ReadType.Byte)
				{
					// Byte mode reads one byte, so start and end are the same offset in the range
					// 0-63.
					lInd = Math.Max(0, lInd);
					lInd = Math.Min(63, lInd);
					mHolographicCameraEndReadIndex = lInd;
                    NotifyPropertyChanged("HolographicCameraEndIndexString");
                }

				// In String mode neither branch runs, so the parsed value is stored as entered and
				// the end offset keeps its own value.
				mHolographicCameraStartReadIndex = lInd;
				NotifyPropertyChanged("HolographicCameraStartIndexString");
            }
		}

		private int mFluorescenceCameraStartReadIndex = 0;
		public string FluorescenceCameraStartIndexString
		{
			get => mFluorescenceCameraStartReadIndex.ToString();
			set
			{
				int lInd = int.Parse(value);

				if (FluorescenceCameraSelectedOutputType == ReadType.Int)
				{
					lInd = Math.Max(0, lInd);
					// Here the Int range stops at 59, so the fluorescence end offset is at most
					// 62.
					lInd = Math.Min(59, lInd);
					mFluorescenceCameraEndReadIndex = lInd + 4 - 1;
                    NotifyPropertyChanged("FluorescenceCameraEndIndexString");
                }
				else if (FluorescenceCameraSelectedOutputType == ReadType.Byte)
				{
					lInd = Math.Max(0, lInd);
					lInd = Math.Min(63, lInd);
					mFluorescenceCameraEndReadIndex = lInd;
                    NotifyPropertyChanged("FluorescenceCameraEndIndexString");
                }

				mFluorescenceCameraStartReadIndex = lInd;
			}
		}

		private int mHolographicCameraEndReadIndex = 3;
		public string HolographicCameraEndIndexString
		{
			get => mHolographicCameraEndReadIndex.ToString();
			set
			{
				int lInd = int.Parse(value);
				
				// Only String mode takes the entered end offset, clamped to 0-63. In Int and Byte
				// mode the input is discarded and the end is recomputed from the start, so it
				// always matches the decode width.
				if (HolographicCameraSelectedOutputType == ReadType.Int)
				{
					lInd = mHolographicCameraStartReadIndex + 4 - 1;
				}
				else if (HolographicCameraSelectedOutputType == ReadType.Byte)
				{
					lInd = mHolographicCameraStartReadIndex;
				}
				else
				{
					lInd = Math.Max(0, lInd);
					lInd = Math.Min(63, lInd);
				}

				mHolographicCameraEndReadIndex = lInd;
			}
		}

		private int mFluorescenceCameraEndReadIndex = 3;
		public string FluorescenceCameraEndIndexString
		{
			get => mFluorescenceCameraEndReadIndex.ToString();
			set
			{
				// Same rule as the holographic end offset: the entered value counts only in String
				// mode.
				int lInd = int.Parse(value);

				if (FluorescenceCameraSelectedOutputType == ReadType.Int)
				{
					lInd = mFluorescenceCameraStartReadIndex + 4 - 1;
				}
				else if (FluorescenceCameraSelectedOutputType == ReadType.Byte)
				{
					lInd = mFluorescenceCameraStartReadIndex;
				}
				else
				{
					lInd = Math.Max(0, lInd);
					lInd = Math.Min(63, lInd);
				}

				mFluorescenceCameraEndReadIndex = lInd;
			}
		}

		/// <summary>
		/// First EEPROM offset written by the generic int write. The four bytes end at this offset
		/// plus three.
		/// </summary>
		private uint mHolographicCameraStartWriteIndex = 11;
		public string HolographicCameraStartWriteIndex
		{
			get => mHolographicCameraStartWriteIndex.ToString();
			set 
			{ 
				int lInd = int.Parse(value);

				// Developer mode only blocks negative offsets, which the uint cast below could not
				// hold. Otherwise the offset is raised to the first unused index, so 5 becomes 11.
				if (App.IsDeveloperMode)
                {
					lInd = Math.Max(0, lInd);
				}
				else
				{
					lInd = Math.Max(mHolographicCameraFirstUnusedIndex, lInd);
				}

				mHolographicCameraStartWriteIndex = (uint)lInd;
                NotifyPropertyChanged("HolographicCameraEndWriteIndex");
            } 
		}

		private uint mFluorescenceCameraStartWriteIndex = 7;
		public string FluorescenceCameraStartWriteIndex
		{
			get => mFluorescenceCameraStartWriteIndex.ToString();
			set
			{ 
				int lInd = int.Parse(value);

				if (App.IsDeveloperMode)
				{
					lInd = Math.Max(0, lInd);
				}
				else
				{
					lInd = Math.Max(mFluorescenceCameraFirstUnusedIndex, lInd);
				}

				mFluorescenceCameraStartWriteIndex = (uint)lInd;
                NotifyPropertyChanged("FluorescenceCameraEndWriteIndex");
            }
		}

        public string HolographicCameraEndWriteIndex
        {
			// Derived last byte of the four-byte write; for example, start 11 gives 14. The start
			// setters raise its change notification because it has no backing field.
			get => ((int)(mHolographicCameraStartWriteIndex + 4 - 1)).ToString();
        }

        public string FluorescenceCameraEndWriteIndex
        {
			get => ((int)(mFluorescenceCameraStartWriteIndex + 4 - 1)).ToString();
        }

		/// <summary>
		/// Value that the generic write command stores as four bytes at the chosen start offset.
		/// </summary>
		public int HolographicCameraWriteInt { get; set; }

		public int FluorescenceCameraWriteInt { get; set; }

		public int HolographicCameraWriteSerialNumberInputInt { get; set; }

		public int FluorescenceCameraWriteSerialNumberInputInt { get; set; }

        private ReadType mHolographicCameraSelectedOutputType = ReadType.Int;
		public ReadType HolographicCameraSelectedOutputType
        {
            get => mHolographicCameraSelectedOutputType;
            set
            {
				// Assigning the start string again re-runs its clamping for the new type.
				// Switching to Int pulls a start above 60 back and sets the end to start+3. The
				// memory is then read again so the display uses the new decode.
				SetProperty(ref mHolographicCameraSelectedOutputType, value);
				HolographicCameraStartIndexString = mHolographicCameraStartReadIndex.ToString();
				NotifyPropertyChanged("HolographicCameraVariableReadLength");
				ReadHolographicCameraEEPROM();
            }
        }

        private ReadType mFluorescenceCameraSelectedOutputType = ReadType.Int;
		public ReadType FluorescenceCameraSelectedOutputType
		{
			get => mFluorescenceCameraSelectedOutputType;
			set
			{
				SetProperty(ref mFluorescenceCameraSelectedOutputType, value);

				FluorescenceCameraStartIndexString = mFluorescenceCameraStartReadIndex.ToString();
				NotifyPropertyChanged("FluorescenceCameraVariableReadLength");
				ReadFluorescenceCameraEEPROM();
			}
		}

		public ProductCodeOptions HolographicCameraSelectedProductCode { get; set; }

        public ProductCodeOptions FluorescenceCameraSelectedProductCode { get; set; }

		public ObservableCollection<ProductCodeOptions> ProductCodeOptionsList { get; set; }

		public int HolographicCameraSelectedHumiditySensor { get; set; }

        /// <summary>
        /// True only in String mode, the one mode in which the end offset setter keeps the entered
        /// value.
        /// </summary>
        public bool HolographicCameraVariableReadLength => mHolographicCameraSelectedOutputType == ReadType.String;

        public bool FluorescenceCameraVariableReadLength => mFluorescenceCameraSelectedOutputType == ReadType.String;

		public VMCameraStorageHandler(VMInstrumentManager instrumentManager)
        {
			mInstrumentManager = instrumentManager;
			HolographicCameraWriteSerialNumberInputInt = 0;
			FluorescenceCameraWriteSerialNumberInputInt = 0;
			HolographicCameraSelectedHumiditySensor = 1;

			SetupProductCodeList();

			// When the instrument is replaced, camera data is loaded if the instrument is ready
			// and cleared if it is not.
			mInstrumentManager.PropertyChanged += (s, e) =>
			{
				if (e.PropertyName == nameof(VMInstrumentManager.Instrument))
				{
					if (mInstrumentManager.IsStatusReady)
					{
						InitCameraData();
					}
					else
					{
						ResetCameraData();
					}
				}
				

				// A change to ready status alone also loads the data and raises HasFlsCamera,
				// because that property forwards to the manager without raising its own change
				// event.
				if (e.PropertyName == nameof(VMInstrumentManager.IsStatusReady) && mInstrumentManager.IsStatusReady)
				{
					NotifyPropertyChanged(nameof(HasFlsCamera));
					InitCameraData();
				}
			};
        }

		private void InitCameraData()
        {
			// Setting the type resets the offsets for Int decoding and reads the EEPROM through
			// its setter. The fluorescence camera is read only if the instrument reports one.
			HolographicCameraSelectedOutputType = ReadType.Int;
			ReadHolographicCameraEEPROM();

			if (mInstrumentManager.HasFlsCamera)
            {
				FluorescenceCameraSelectedOutputType = ReadType.Int;
				ReadFluorescenceCameraEEPROM();
            }
        }

		/// <summary>
		/// Clears the holographic display values and restores the write inputs and humidity sensor
		/// choice to their constructor defaults.
		/// </summary>
		private void ResetCameraData()
        {
			HolographicCameraSerialNumber = 0;
			HolographicCameraHumidity = 0;
			FullHolographicCameraMemoryHexString = "-";
			HolographicCameraReadString = "-";
			HolographicCameraWriteSerialNumberInputInt = 0;
			FluorescenceCameraWriteSerialNumberInputInt = 0;
			HolographicCameraSelectedHumiditySensor = 1;
        }

		public ICommand ReadHolographicCameraEEPROMCommand => new RelayCommand((p) => ReadHolographicCameraEEPROM());
		private void ReadHolographicCameraEEPROM()
        {
			// Nothing happens when the current camera is not an M4Camera or the read returns null,
			// so the previous values stay on screen.
			if (mInstrumentManager.Camera is RENRIVAN.HAL.M4.M4Camera lCamera)
			{
				byte[] lBytes = lCamera.ReadEEPROM();
				if (lBytes != null)
				{
					HolographicCameraProductCode = lBytes[0];
					// BitConverter uses the machine's byte order, so on a little-endian PC byte 3
					// is the lowest byte of the serial number.
					HolographicCameraSerialNumber = BitConverter.ToInt32(lBytes, 3); // 3-6
					HolographicCameraHumidity = BitConverter.ToInt32(lBytes,7); // 7-10

					FullHolographicCameraMemoryHexString = BitConverter.ToString(lBytes);
					// ToString gives three characters per byte (two hex digits and a dash), so 24
					// characters cover eight bytes. Index 23 + 24j is therefore the dash after
					// byte 8j+7; for example, j = 6 gives 167, the dash after byte 55. Replacing
					// these seven dashes splits a 64-byte dump into eight space-separated groups
					// of eight.
					for (int j = 0; j < 7; j++)
                    {
						int lIndex = 23 + (24 * j);
						FullHolographicCameraMemoryHexString = FullHolographicCameraMemoryHexString.Remove(lIndex, 1).Insert(lIndex, " ");
                    }
					
					if (HolographicCameraSelectedOutputType == ReadType.Int)
                    {
						// Decodes four bytes starting at the start offset; the Int clamp keeps
						// start+3 within 63.
						HolographicCameraReadString = BitConverter.ToInt32(lBytes, mHolographicCameraStartReadIndex).ToString();
					}
					else if (HolographicCameraSelectedOutputType == ReadType.String)
                    {
						HolographicCameraReadString = "";
						// Reads two-byte chars from the start offset up to, but not including, the
						// end offset. For example, start 11 and end 15 give j = 0 and 2, so the
						// chars come from bytes 11-12 and 13-14.
						for (int j = 0; j < (mHolographicCameraEndReadIndex - mHolographicCameraStartReadIndex); j += 2) // step 2 because a char is 2 bytes
						{
							HolographicCameraReadString += BitConverter.ToChar(lBytes, mHolographicCameraStartReadIndex + j).ToString();
						}
					}
					else if (HolographicCameraSelectedOutputType == ReadType.Byte)
                    {
						// Shows the single unsigned byte at the start offset as a decimal number.
						HolographicCameraReadString = lBytes[mHolographicCameraStartReadIndex].ToString();
                    }
				}
			}
		}

		public ICommand ReadFluorescenceCameraEEPROMCommand => new RelayCommand((p) => ReadFluorescenceCameraEEPROM());
		private void ReadFluorescenceCameraEEPROM()
        {
			// The fluorescence camera is reached through the instrument's fluorescence module
			// rather than mInstrumentManager.Camera. The rest mirrors the holographic read, except
			// that no humidity value is decoded.
			ICamera lFlsCameraBase = mInstrumentManager.Instrument.HardwareM4.FlsModule.Camera;
			if (lFlsCameraBase is M4FlsCamera lFlsCamera)
			{
				byte[] lBytes = lFlsCamera.ReadEEPROM();
				if (lBytes != null)
				{
					FluorescenceCameraProductCode = lBytes[0];
					FluorescenceCameraSerialNumber = BitConverter.ToInt32(lBytes, 3); // 3-6
					
					FullFluorescenceCameraMemoryHexString = BitConverter.ToString(lBytes);
					for (int j = 0; j < 7; j++)
					{
						int lIndex = 23 + (24 * j);
						FullFluorescenceCameraMemoryHexString = FullFluorescenceCameraMemoryHexString.Remove(lIndex, 1).Insert(lIndex, " ");
					}

					if (FluorescenceCameraSelectedOutputType == ReadType.Int)
					{
						FluorescenceCameraReadString = BitConverter.ToInt32(lBytes, mFluorescenceCameraStartReadIndex).ToString();
                    }
                    else if (FluorescenceCameraSelectedOutputType == ReadType.String)
                    {
						FluorescenceCameraReadString = "";
						for (int j = 0; j < (mFluorescenceCameraEndReadIndex - mFluorescenceCameraStartReadIndex); j += 2) // step 2 because a char is 2 bytes
						{
							FluorescenceCameraReadString += BitConverter.ToChar(lBytes, mFluorescenceCameraStartReadIndex + j).ToString();
						}
					}
                    else if(FluorescenceCameraSelectedOutputType == ReadType.Byte)
                    {
						FluorescenceCameraReadString = lBytes[mFluorescenceCameraStartReadIndex].ToString();
					}
				}
			}
		}

		public ICommand WriteHolographicCameraEEPROMCommand => new RelayCommand((p) => WriteHolographicCameraEEPROM());
		private void WriteHolographicCameraEEPROM()
        {
			if (mInstrumentManager.Camera is M4Camera lCamera)
			{
				// Writes the four bytes of the int at the chosen offset, then reads again so the
				// dump and decoded values show what the camera now holds.
				lCamera.WriteEEPROM(BitConverter.GetBytes(HolographicCameraWriteInt), mHolographicCameraStartWriteIndex);
				ReadHolographicCameraEEPROM();
			}
		}

		public ICommand WriteHolographicCameraSerialNumberCommand => new RelayCommand((p) => WriteHolographicCameraSerialNumber());

		private void WriteHolographicCameraSerialNumber()
        {
			if (mInstrumentManager.Camera is M4Camera lCamera)
			{
				// Offset 3 is where the read decodes the serial number, so these four bytes
				// replace bytes 3-6.
				lCamera.WriteEEPROM(BitConverter.GetBytes(HolographicCameraWriteSerialNumberInputInt), 3);
				ReadHolographicCameraEEPROM();
			}
		}

		public ICommand WriteHolographicCameraProductCodeCommand => new RelayCommand((p) => WriteHolographicCameraProductCode());

		private void WriteHolographicCameraProductCode()
        {
			if (mInstrumentManager.Camera is M4Camera lCamera && HolographicCameraSelectedProductCode != null)
			{
				// Nothing is written until a product code is selected. GetBytes of a short yields
				// two bytes, so bytes 0 and 1 are both written. On a little-endian machine the
				// code lands at byte 0, where the read takes it from, and byte 1 becomes zero.
				lCamera.WriteEEPROM(BitConverter.GetBytes((short)HolographicCameraSelectedProductCode.ProductCodeByte), 0);
				ReadHolographicCameraEEPROM();
			}
		}

		public ICommand WriteHolographicHasHumiditySensorCommand => new RelayCommand((p) => WriteHolographicHasHumiditySensor());

		private void WriteHolographicHasHumiditySensor()
		{
			if (mInstrumentManager.Camera is M4Camera lCamera)
			{
				// The sensor flag is written as a four-byte int at offset 7. These are the same
				// bytes 7-10 that the read decodes into HolographicCameraHumidity, so that field
				// shows this value after the read that follows.
				lCamera.WriteEEPROM(BitConverter.GetBytes(HolographicCameraSelectedHumiditySensor), 7);
				ReadHolographicCameraEEPROM();
			}
		}

		public ICommand WriteFluorescenceCameraEEPROMCommand => new RelayCommand((p) => WriteFluorescenceCameraEEPROM());

		private void WriteFluorescenceCameraEEPROM()
		{
			ICamera lFlsCameraBase = mInstrumentManager.Instrument.HardwareM4.FlsModule.Camera;
			if (lFlsCameraBase is M4FlsCamera lFlsCamera)
			{
				// The offset comes from FluorescenceCameraStartWriteIndex; the read that follows
				// refreshes the fluorescence dump and decoded value.
				lFlsCamera.WriteEEPROM(BitConverter.GetBytes(FluorescenceCameraWriteInt), mFluorescenceCameraStartWriteIndex);
				ReadFluorescenceCameraEEPROM();
			}
		}

		public ICommand WriteFluorescenceCameraSerialNumberCommand => new RelayCommand((p) => WriteFluorescenceCameraSerialNumber());

		private void WriteFluorescenceCameraSerialNumber()
		{
			ICamera lFlsCameraBase = mInstrumentManager.Instrument.HardwareM4.FlsModule.Camera;
			if (lFlsCameraBase is M4FlsCamera lFlsCamera)
			{
				lFlsCamera.WriteEEPROM(BitConverter.GetBytes(FluorescenceCameraWriteSerialNumberInputInt), 3);
				ReadFluorescenceCameraEEPROM();
			}
		}

		public ICommand WriteFluorescenceCameraProductCodeCommand => new RelayCommand((p) => WriteFluorescenceCameraProductCode());

		private void WriteFluorescenceCameraProductCode()
        {
			ICamera lFlsCameraBase = mInstrumentManager.Instrument.HardwareM4.FlsModule.Camera;
			if (lFlsCameraBase is M4FlsCamera lFlsCamera && FluorescenceCameraSelectedProductCode != null)
			{
				lFlsCamera.WriteEEPROM(BitConverter.GetBytes((short)FluorescenceCameraSelectedProductCode.ProductCodeByte), 0);
				ReadFluorescenceCameraEEPROM();
			}
		}

		private void SetupProductCodeList()
        {
			ProductCodeOptionsList = new ObservableCollection<ProductCodeOptions>();
			// Builds one option for each ProductCodes value, in the order Enum.GetValues returns
			// them.
			ProductCodes[] pc = (ProductCodes[])Enum.GetValues(typeof(ProductCodes)).Cast<ProductCodes>();
			foreach (ProductCodes code in pc)
			{
				ProductCodeOptions x = new ProductCodeOptions();
				x.ProductCode = code;
				x.ProductCodeByte = (byte)code;
				// The label combines the numeric code and the enum name; for example, a member
				// with value 2 named Xyz reads "2 - Xyz".
				x.ProductCodeDescription = (x.ProductCodeByte + " - " + code.ToString());
				ProductCodeOptionsList.Add(x);
			}
			NotifyPropertyChanged(nameof(ProductCodeOptionsList));
		}

		/// <summary>
		/// Decode mode for the read offset: Int reads four bytes, String reads two-byte chars up to
		/// the end offset, and Byte reads one byte.
		/// </summary>
		public enum ReadType
        {
			Int,
			String,
			Byte
        }

		/// <summary>
		/// One entry of the product code picker: the enum value, the byte written to the EEPROM,
		/// and the display label.
		/// </summary>
		public class ProductCodeOptions
        {
			public ProductCodes ProductCode { get; set; }
            public string ProductCodeDescription { get; set; }
            public byte ProductCodeByte { get; set; }
        }
    }
}
