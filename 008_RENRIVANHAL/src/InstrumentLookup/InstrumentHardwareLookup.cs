/*
 * Publishes instrument connections and disconnections as observable streams and, before that,
 * prints a tree of the USB bus to the console. Run scans and prints the bus on a thread-pool
 * thread first, then creates an M4Lookup whose two observers post into the two BufferBlocks.
 * Connections and Disconnections read those same blocks as observables. The printout starts at
 * devices that have no parent hub and recurses down through each hub's ports.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using RENRIVAN.Hardware.USB;

namespace RENRIVAN.HAL.InstrumentLookup
{
    public sealed class InstrumentHardwareLookup : IHardwareLookup<IInstrumentHardware>
    {
        public IObservable<IInstrumentHardware> Connections => this.mConnections.AsObservable();
        public IObservable<IInstrumentHardware> Disconnections => this.mDisconnections.AsObservable();

        private BufferBlock<IInstrumentHardware> mConnections = new BufferBlock<IInstrumentHardware>();
        private BufferBlock<IInstrumentHardware> mDisconnections = new BufferBlock<IInstrumentHardware>();

        /// <summary>
        /// Always completes normally. Cancellation ends it quietly, and any other exception is
        /// logged in full and swallowed. The finally block logs termination in every case.
        /// </summary>
        public async Task Run(CancellationToken cancel)
        {
            try
            {
                await Task.Run(() => DebugEnumerateUSB());
                Console.WriteLine("HardwareLookup: Starting lookup.");
                await this.RunM4Lookup(cancel);
            }
            catch (OperationCanceledException) 
            {
                return;
            }
            catch (Exception e)
            {
                Console.WriteLine("HardwareLookup: Caught exception, terminating: " + e.ToString());
                return;
            }
            finally
            {
                Console.WriteLine("HardwareLookup: Lookup terminating.");
            }
        }

        private async Task RunM4Lookup(CancellationToken cancel)
        {
            M4Lookup lookup = new M4Lookup(
                this.mConnections.AsObserver(),
                this.mDisconnections.AsObserver());
            await Task.Run(() => lookup.Run(cancel));
        }

        public static void DebugEnumerateUSB()
        {
            Console.WriteLine("----------------------");
            Console.WriteLine("USB BUS SCAN:");
            var rootNodes = RENRIVAN.Hardware.USB.EnumUSB.EnumerateUSBDevices().Where(d => d.Hub == null);
            foreach (var node in rootNodes)
            {
                DebugEnumerateUSBTreeNode(node, 1);
            }
            Console.WriteLine("----------------------" + Environment.NewLine);
        }

        private static void DebugEnumerateUSBTreeNode(RENRIVAN.Hardware.USB.EnumUSB.USBDevice node, int level)
        {
            // Indents two spaces per nesting level and prefixes a device on a hub with its
            // two-digit port. For example, a device on port 3 at level 2 prints four spaces, then
            // "P03: ", then the device text.
            var description = new string(' ', level * 2) + (node.Hub != null ? "P" + node.InHubPortNo.ToString("00") + ": " : "") + node.ToString();
            Console.WriteLine(description);

            if (node.IsHub)
            {
                // Ports are numbered from 1 to HubNoOfPorts. A port with no matching device still
                // prints its indented label, so every port of the hub appears in the output.
                for (int port = 1; port <= node.HubNoOfPorts; ++port)
                {
                    var device = node.Devices.FirstOrDefault(d => d.InHubPortNo == port);
                    if (device != null)
                    {
                        DebugEnumerateUSBTreeNode(device, level + 1);
                    }
                    else
                    {
                        Console.WriteLine(new string(' ', (level + 1) * 2) + "P" + port.ToString("00") + ": ");
                    }
                }
            }
        }
    }
}
