// Stand-in for the RENRIVAN laser driver board as a USB device: a microcontroller with a raw HID interface
// (usage page 0xFFAC, usage 0x0200, 64-byte reports) and a debug interface, both with the product string
// "RENRIVAN Laser". A device: it answers the board's ASCII protocol, one line per report:
// "$<letter>?" asks for a value, "$<letter><value>[:<value>...]" sets it, and each request is answered
// with "$<letter><value>". $S saves and $L loads the parameters, $L? only asks; each answers with the
// saved values. "!f?" and "!g?" ask for the usage hour counters (hours on since the board came up, hours
// lasing), answered both as "!f"/"!g" and as "$A"/"$B"; "$A?" and "$B?" ask for them too. The laser
// temperature follows the (compensated) target temperature while the TEC runs. Default is the board
// that is plugged in from the start (see UsbHost).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace SetupAPI
{
    public class LaserBoard
    {
        private const int ReportLength = 64;

        /// <summary>
        /// Letters that $S saves and $L loads.
        /// </summary>
        private const string Parameters = "tgpidlhrsmuvx";

        private readonly object mLock = new object();
        private readonly Dictionary<char, int> mValues = new Dictionary<char, int>();
        private Dictionary<char, int> mSaved;
        private readonly Queue<byte[]> mAnswers = new Queue<byte[]>();
        private readonly Stopwatch mOnTime = Stopwatch.StartNew();
        private readonly Stopwatch mLasingTime = new Stopwatch();

        public UsbNode Node { get; }

        /// <summary>
        /// The laser board that is there from the start.
        /// </summary>
        public static LaserBoard Default { get; } = new LaserBoard("LAS001");

        public LaserBoard(string serial)
        {
            Node = new UsbNode()
            {
                DevicePath = @"\\?\USB#VID_16C0&PID_0486#" + serial + "#{a5dcbf10-6530-11d2-901f-00c04fb951ed}",
                DeviceDescription = "USB Composite Device",
                ProductString = "RENRIVAN Laser"
            };
            Node.HidInterfaces.Add(new RawInterface(this, serial));
            Node.HidInterfaces.Add(new DebugInterface(this, serial));

            foreach (var v in new Dictionary<char, int>()
            {
                ['e'] = 15, ['c'] = int.Parse(new string(serial.Where(char.IsDigit).ToArray()).PadLeft(1, '0')),
                ['a'] = 2850, ['b'] = 2400, ['t'] = 2500, ['g'] = 0, ['p'] = 250, ['i'] = 25, ['d'] = 0,
                ['l'] = 0, ['h'] = 5700, ['j'] = 0, ['q'] = 1, ['o'] = 0, ['r'] = 2130, ['s'] = 2995,
                ['m'] = 0, ['u'] = 0, ['v'] = 0, ['x'] = 0,
            })
                mValues[v.Key] = v.Value;
            mValues['y'] = mValues['z'] = mValues['b'];
            mSaved = new Dictionary<char, int>(mValues);
        }

        private void Request(string line)
        {
            lock (mLock)
            {
                if (line.Length < 2 || (line[0] != '$' && line[0] != '!'))
                    return;

                char command = line[1];
                string argument = line.Substring(2);
                Regulate();

                if (line[0] == '!')
                {
                    if (command == 'f' || command == 'g')
                    {
                        char counter = command == 'f' ? 'A' : 'B';
                        Answer("!" + command + mValues[counter]);
                        Answer("$" + counter + mValues[counter]);
                    }
                    return;
                }

                if (command == 'S' || command == 'L')
                {
                    if (argument != "?")
                    {
                        foreach (char p in Parameters)
                        {
                            if (command == 'S')
                                mSaved[p] = mValues[p];
                            else
                                mValues[p] = mSaved[p];
                        }
                    }
                    Answer("$" + command + string.Join(":", Parameters.Select(p => mSaved[p])));
                    return;
                }

                if (!mValues.ContainsKey(command))
                    return;

                if (argument != "?" && argument.Length > 0 && "eabfnyzAB".IndexOf(command) < 0)
                {
                    var values = argument.Split(':').Select(v => int.TryParse(v, out int n) ? n : (int?)null).ToList();
                    if (values.Any(v => v == null))
                        return;
                    Set(command, values[0].Value);
                    Answer("$" + command + string.Join(":", values.Select(v => command == 'l' ? mValues['l'] : v.Value)));
                    return;
                }

                Answer("$" + command + mValues[command]);
            }
        }

        private void Set(char command, int value)
        {
            switch (command)
            {
                case 'l':
                    mValues['l'] = Math.Max(0, Math.Min(value, mValues['h']));
                    break;
                case 'j':
                    mValues['j'] = value != 0 ? 1 : 0;
                    mValues['y'] = mValues['z'] = mValues['b'];
                    if (value != 0) mLasingTime.Start(); else mLasingTime.Stop();
                    break;
                default:
                    mValues[command] = value;
                    break;
            }
        }

        /// <summary>
        /// Moves the laser temperature halfway to the compensated target, when the TEC is enabled,
        /// and updates what depends on it and the hour counters.
        /// </summary>
        private void Regulate()
        {
            int target = mValues['t'] + mValues['g'] * (mValues['a'] - 2500) / 1000;
            mValues['f'] = target;
            int error = mValues['b'] - target;
            mValues['n'] = mValues['q'] != 0 ? Math.Max(-100, Math.Min(100, mValues['p'] * error / 100)) : 0;
            if (mValues['q'] != 0)
                mValues['b'] -= error / 2;
            mValues['y'] = Math.Max(mValues['y'], mValues['b']);
            mValues['z'] = Math.Min(mValues['z'], mValues['b']);
            mValues['A'] = (int)mOnTime.Elapsed.TotalHours;
            mValues['B'] = (int)mLasingTime.Elapsed.TotalHours;
        }

        private void Answer(string line)
        {
            var report = new byte[ReportLength];
            Encoding.ASCII.GetBytes(line + "\r\n", 0, line.Length + 2, report, 0);
            mAnswers.Enqueue(report);
        }

        private byte[] NextAnswer()
        {
            lock (mLock)
            {
                return mAnswers.Count > 0 ? mAnswers.Dequeue() : null;
            }
        }

        private class RawInterface : HidInterface
        {
            private readonly LaserBoard mBoard;

            public RawInterface(LaserBoard board, string serial)
            {
                mBoard = board;
                Device = board.Node;
                DevicePath = @"\\?\HID#VID_16C0&PID_0486&MI_00#7&" + serial + "&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}";
                Product = "RENRIVAN Laser";
                UsagePage = 0xFFAC;
                Usage = 0x0200;
                ReportLength = LaserBoard.ReportLength;
            }

            public override void OutputReport(byte[] report)
            {
                string text = Encoding.ASCII.GetString(report).TrimEnd('\0');
                foreach (var line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    mBoard.Request(line);
            }

            public override byte[] InputReport() => mBoard.NextAnswer();
        }

        /// <summary>
        /// The debug console interface: it takes no requests and sends nothing here.
        /// </summary>
        private class DebugInterface : HidInterface
        {
            public DebugInterface(LaserBoard board, string serial)
            {
                Device = board.Node;
                DevicePath = @"\\?\HID#VID_16C0&PID_0486&MI_01#7&" + serial + "&0&0001#{4d1e55b2-f16f-11cf-88cb-001111000030}";
                Product = "RENRIVAN Laser";
                UsagePage = 0xFFC9;
                Usage = 0x0004;
                ReportLength = LaserBoard.ReportLength;
            }

            public override void OutputReport(byte[] report)
            {
            }

            public override byte[] InputReport() => null;
        }
    }
}
