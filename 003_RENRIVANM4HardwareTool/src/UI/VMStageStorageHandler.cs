/*
 * Shows and edits a stage's EEPROM, but only when the instrument manager's stage is an M4Stage. A
 * read fills four identity fields, a hex dump of the user area, and one value decoded from that
 * area as either a four-byte integer or two-byte characters over an index range. A write stores a
 * four-byte integer at a chosen offset and then reads back. The index setters clamp input and keep
 * the end tied to the start in integer mode, and changing the output type reapplies those rules
 * and rereads.
 */
using System;
using System.Windows.Input;

using RENRIVAN.HAL;
using RENRIVAN.HAL.M4;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;
using System.Windows;

namespace RENRIVAN.M4HardwareTool.UI
{

    public class VMStageStorageHandler : VMBase
    {
        private VMInstrumentManager mInstrumentManager;

        public enum ReadType { Int = 0, String = 1 }

        /// <summary>
        /// These are byte offsets into the user area for the decoded read. They start as 0 and 3,
        /// the span of one four-byte integer.
        /// </summary>
        private int mStageStartReadIndex;
        private int mStageEndReadIndex = 3;
        private uint mStageStartWriteIndex;

        /// <summary>
        /// This is the lowest write offset accepted outside developer mode.
        /// </summary>
        private int mStageFirstUnusedIndex;

        private string mStageManufacturer = "";
        public string StageManufacturer { get => mStageManufacturer; set => SetProperty(ref mStageManufacturer, value); }
        private string mStageManufacturerID = "";
        public string StageManufacturerID { get => mStageManufacturerID; set => SetProperty(ref mStageManufacturerID, value); }
        private string mStageDescription = "";
        public string StageDescription { get => mStageDescription; set => SetProperty(ref mStageDescription, value); }
        private string mStageSerialNumber = "";
        public string StageSerialNumber { get => mStageSerialNumber; set => SetProperty(ref mStageSerialNumber, value); }

        private string mFullStageMemoryHexString = "-";
        public string FullStageMemoryHexString { get => mFullStageMemoryHexString; set => SetProperty(ref mFullStageMemoryHexString, value); }
        private string mStageReadString = "-";
        public string StageReadString { get => mStageReadString; set => SetProperty(ref mStageReadString, value); }

        /// <summary>
        /// The text is parsed with int.Parse, which throws on non-numeric input. In integer mode
        /// the start is clamped to 0..59 and the end follows as start+3, so '70' becomes 59 with
        /// end 62. In string mode the start is stored as parsed.
        /// </summary>
        public string StageStartIndexString
        {
            get
            {
                return mStageStartReadIndex.ToString();
            }
            set
            {
                var parsedIndex = int.Parse(value);

                if (StageSelectedOutputType == ReadType.Int)
                {
                    parsedIndex = Math.Max(0, parsedIndex);
                    parsedIndex = Math.Min(59, parsedIndex);
                    mStageEndReadIndex = parsedIndex + 4 - 1;
                    NotifyPropertyChanged("StageEndIndexString");
                }
                mStageStartReadIndex = parsedIndex;
            }
        }
        /// <summary>
        /// In integer mode the typed value is ignored and the end is forced to start+3. In string
        /// mode it is clamped to 0..63, so '80' becomes 63.
        /// </summary>
        public string StageEndIndexString
        {
            get
            {
                return mStageEndReadIndex.ToString();
            }
            set
            {
                var parsedIndex = int.Parse(value);

                if (StageSelectedOutputType == ReadType.Int)
                {
                    parsedIndex = mStageStartReadIndex + 4 - 1;
                }
                else
                {
                    parsedIndex = Math.Max(0, parsedIndex);
                    parsedIndex = Math.Min(63, parsedIndex);
                }
                mStageEndReadIndex = parsedIndex;
            }
        }

        /// <summary>
        /// The write offset is clamped from below only, to 0 in developer mode and otherwise to
        /// mStageFirstUnusedIndex. The shown end is refreshed because it is derived from this
        /// value.
        /// </summary>
        public string StageStartWriteIndex
        {
            get
            {
                return mStageStartWriteIndex.ToString();
            }
            set
            {
                var parsedIndex = int.Parse(value);
                if (App.IsDeveloperMode)
                {
                    parsedIndex = Math.Max(0, parsedIndex);
                }
                else
                {
                    parsedIndex = Math.Max(mStageFirstUnusedIndex, parsedIndex);
                }
                mStageStartWriteIndex = (uint)parsedIndex;
                NotifyPropertyChanged("StageEndWriteIndex");
            }
        }
        /// <summary>
        /// This is the last byte touched by a write, because a write stores four bytes; for
        /// example, start 10 gives end 13.
        /// </summary>
        public string StageEndWriteIndex
        {
            get
            {
                return (mStageStartWriteIndex + 4 - 1).ToString();
            }
        }

        public int StageWriteInt { get; set; }

        /// <summary>
        /// The new type is stored before the start index is reassigned, so that setter applies the
        /// new type's clamp and end rule. The EEPROM is then reread so the decoded value matches
        /// the type.
        /// </summary>
        public ReadType StageSelectedOutputType
        {
            get
            {
                return mStageSelectedOutputtype;
            }
            set
            {
                SetProperty(ref mStageSelectedOutputtype, value);

                StageStartIndexString = mStageStartReadIndex.ToString();

                NotifyPropertyChanged("StageVariableReadLength");

                ReadStageEEPROM();
            }
        }

        private ReadType mStageSelectedOutputtype;
        /// <summary>
        /// This is true in string mode, where the end index may be edited freely.
        /// </summary>
        public bool StageVariableReadLength
        {
            get
            {
                return mStageSelectedOutputtype != ReadType.Int;
            }
        }

        //CONSTRUCTORS
        public VMStageStorageHandler(VMInstrumentManager instrumentHelper)
        {
            mInstrumentManager = instrumentHelper;

            mInstrumentManager.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "IsStatusReady" && mInstrumentManager.IsStatusReady)
                {
                }
            };
        }

        public ICommand ReadStageEEPROMCommand
        {
            get { return new RelayCommand(p => ReadStageEEPROM()); }
        }

        public ICommand WriteStageEEPROMCommand
        {
            get { return new RelayCommand(p => WriteStageEEPROM()); }

        }

        /// <summary>
        /// Read latest stage eeprom values and populate view model counterparts
        /// </summary>
        private void ReadStageEEPROM()
        {

            // Nothing is read unless the stage is an M4Stage.
            var hwComponent = mInstrumentManager.Stage;

            if (hwComponent is M4Stage)
            {
                var s = (M4Stage)mInstrumentManager.Stage;

                StageManufacturer = s.ReadEEPROMValue(M4Stage.EEPROMValue.Manufacturer);
                StageManufacturerID = s.ReadEEPROMValue(M4Stage.EEPROMValue.ManufacturerID);
                StageSerialNumber = s.ReadEEPROMValue(M4Stage.EEPROMValue.StageSerialNumber);
                StageDescription = s.ReadEEPROMValue(M4Stage.EEPROMValue.Description);

                byte[] userArea = s.ReadEEPROMUserArea();

                // When the user area is null, the dump and the decoded value keep their previous
                // text.
                if (userArea != null)
                {
                    FullStageMemoryHexString = BitConverter.ToString(userArea);
                    // BitConverter.ToString joins bytes with dashes at three characters per byte,
                    // and position 24*i+23 is the dash after every eighth byte, which is swapped
                    // for a space. For example, bytes 0 to 7 fill positions 0 to 22, so the dash
                    // at 23 becomes a space and the dump shows groups of eight bytes.
                    for (int i = 0; (24 * i) + 23 < FullStageMemoryHexString.Length; i++)
                    {
                        int index = (24 * i) + 23;
                        FullStageMemoryHexString = FullStageMemoryHexString.Remove(index, 1).Insert(index, " ");
                    }

                    if (StageSelectedOutputType == ReadType.Int)
                    {
                        // Four bytes are decoded from the start offset in the machine's byte
                        // order.
                        StageReadString = BitConverter.ToInt32(userArea, mStageStartReadIndex).ToString();
                    }
                    else if (StageSelectedOutputType == ReadType.String)
                    {
                        StageReadString = "";
                        // Two-byte characters are read from the start offset, stepping by two
                        // while the distance from the start stays below end minus start. For
                        // example, start 0 and end 5 reads bytes 0-1, 2-3 and 4-5, giving three
                        // characters. An end at or before the start gives an empty string.
                        for (int i = 0; i < (mStageEndReadIndex - mStageStartReadIndex); i += 2)
                        {
                            StageReadString += BitConverter.ToChar(userArea, mStageStartReadIndex + i).ToString();
                        }
                    }
                }
            }
        }

        private void WriteStageEEPROM()
        {
            var hwComponent = mInstrumentManager.Stage;

            if (hwComponent is M4Stage)
            {
                var s = (M4Stage)mInstrumentManager.Stage;

                // The four bytes of StageWriteInt are written in the machine's byte order from the
                // chosen offset, and the reread then shows the stored bytes.
                s.WriteEEPROMUserArea(BitConverter.GetBytes(StageWriteInt), mStageStartWriteIndex);

                ReadStageEEPROM();
            }
        }
    }
}
