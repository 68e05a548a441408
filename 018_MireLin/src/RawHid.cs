/*
 * Finds a USB raw HID device by its product string, keeps it connected, and exchanges 64-byte text
 * reports with it. Initialize starts a 500 ms connect timer. Once a matching device opens, that
 * timer stops and a 20 ms poll timer takes over. Each poll reads one report, sends at most one
 * queued line, and turns a "$", command-byte, colon-separated-integers, carriage-return reply into
 * ReceivedCommandEvent on the application dispatcher. A read result of -1 raises
 * DisconnectedEvent, clears the queue and switches back to connect polling.
 */
using RENRIVAN.Hardware.USB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Threading;

namespace MireLin
{
    class RawHid
    {
        USBRawHID hidDevice;
        DispatcherTimer PollTimer = new DispatcherTimer(DispatcherPriority.Send);
        DispatcherTimer ConnectTimer = new DispatcherTimer(DispatcherPriority.Send);
        /// <summary>
        /// Holds outgoing lines and is shared between WriteLine and the poll tick, so every access
        /// holds mLock.
        /// </summary>
        Queue<string> SendQueue;
        byte[] serialBuffer = new byte[64];
        string productString;

        public delegate void RawHidConnectedDelegate();
        public event RawHidConnectedDelegate ConnectedEvent;

        public delegate void RawHidDisconnectedDelegate();
        public event RawHidDisconnectedDelegate DisconnectedEvent;

        public delegate void SerialCommandDelegate(byte Command, List<float> values);
        public event SerialCommandDelegate ReceivedCommandEvent;

        object mLock = new object();
        public bool isOpen = false;

        /// <summary>
        /// Must run before any other member, because it creates the device wrapper and the send
        /// queue. It always returns true and only arms the connect timer.
        /// </summary>
        public bool Initialize(string _productString)
        {
            productString = _productString;
            hidDevice = new USBRawHID();
            SendQueue = new Queue<string>(20);

            PollTimer.Tick += PollTimer_Tick;
            PollTimer.Interval = new TimeSpan(0, 0, 0, 0, 20);

            ConnectTimer.Tick += ConnectTimer_Tick;
            ConnectTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);  // slow check to keep looking for changes  
            ConnectTimer.Start();
            return true;
        }


        private void ConnectTimer_Tick(object sender, EventArgs e)
        {
            var devices = USBRawHID.EnumerateHIDDevices();

            // The device list is enumerated again on every tick, so a device plugged in later is
            // found within about half a second.
            if (devices.Count(c => c.Product == productString) > 0)
            {
                List<USBRawHID.HIDDevice> items = devices.Where(c => c.Product == productString).ToList<USBRawHID.HIDDevice>();
                int r = 0;
                if (items.Count > 0)
                {
                    // one or more matches
                    foreach (var item in items)
                    {
                        // Matching paths are tried in enumeration order, and the first one that
                        // opens is kept.
                        r = hidDevice.Open(item.DevicePath, 0xFFAC, 512) ? 1 : 0;
                        if (r > 0)
                        {
                            break;
                        }
                    }

                    // no connection
                    if (r == 0) return;

                    // Connect polling stops before PollTimer starts, so only one of the two timers
                    // runs at a time.
                    ConnectTimer.Stop();
                    isOpen = true;
                    if (ConnectedEvent != null)
                    {
                        ConnectedEvent();
                    }
                    PollTimer.Start();
                }
            }
        }



        private unsafe void PollTimer_Tick(object sender, EventArgs e)
        {
            int r = 0;
            fixed (byte* p1 = &serialBuffer[0])
            {
                r = hidDevice.ReadPacket(serialBuffer, 0);
            }
            if (r == -1) // disconnected
            {
                if (DisconnectedEvent != null)
                {
                    DisconnectedEvent();
                }

                // Pending lines are dropped and the handle is closed, so the next connection
                // starts with an empty queue.
                PollTimer.Stop();
                ConnectTimer.Start();
                isOpen = false;
                lock (mLock)
                {
                    SendQueue.Clear();
                }
                hidDevice.Close();

            }
            else
            {
                lock (mLock)
                {
                    // Only one line goes out per tick. Its ASCII bytes are copied into a zeroed
                    // 64-byte report, so longer lines are cut at 64 bytes and shorter ones are
                    // zero-padded.
                    if (SendQueue.Count > 0)
                    {
                        string s = SendQueue.Dequeue();
                        byte[] text = System.Text.Encoding.ASCII.GetBytes(s);
                        byte[] report = new byte[64];
                        Array.Copy(text, report, Math.Min(text.Length, report.Length));
                        fixed (byte* p1 = &report[0])
                        {

                            hidDevice.SendPacket(report, 100);
                        }
                    }
                }
                if (r > 0)
                {
                    // Reports that do not begin with '$' are ignored. Byte 1 is the command, and
                    // the values start at byte 2.
                    if (serialBuffer[0] != '$')
                    {
                        return;
                    }
                    List<float> values = new List<float>();
                    float value = 0;
                    float sign = 1;
                    for (int i = 2; i < 64; i++)
                    {
                        // Each ':' or carriage return closes a value. For example, "$T12:-3\r"
                        // yields command 'T' with values 12 and -3. If no carriage return appears
                        // within the 64 bytes, no command is raised.
                        if (serialBuffer[i] == 13 || serialBuffer[i] == 58) // : end or return end
                        {
                            value = sign * value;
                            values.Add(value);
                            value = 0;
                            sign = 1;
                            if (serialBuffer[i] == 13)
                            {
                                ParseSerialCommand(serialBuffer[1], values);
                                return;
                            }

                        }
                        else if (serialBuffer[i] == '-')
                        {
                            // A '-' anywhere in a field makes that field negative. The sign resets
                            // after each separator.
                            sign = -1;
                        }
                        else
                        {
                            value = value * 10 + (serialBuffer[i] - '0');
                        }

                    }
                }
            }
        }


        public void WriteLine(string s)
        {
            if (isOpen)
            {
                lock (mLock)
                {
                    // A line identical to one already waiting is not queued again. Lines written
                    // while no device is open are discarded.
                    if (SendQueue.Count(c => c == s) == 0)
                    {
                        SendQueue.Enqueue(s);
                    }
                }
            }
        }


        #region Command interpret
        private void ParseSerialCommand(byte Command, List<float> values)
        {
            // The event is queued on the application's dispatcher at Normal priority, so handlers
            // run later on that dispatcher's thread, after this tick has returned.
            Application.Current.Dispatcher.BeginInvoke(ReceivedCommandEvent, System.Windows.Threading.DispatcherPriority.Normal, Command, values);
        }
        #endregion
    }
}
