/*
 * Provides a placeholder run that only waits one minute unless cancelled.
 */
using RENRIVAN.Common;
using RENRIVAN.HAL;
using RENRIVAN.HAL.M4;
using RENRIVAN.M4HardwareTool.UI;
using System;
using System.Collections.Concurrent;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace RENRIVAN.M4HardwareTool.Models
{
    public class ModelMain
    {
        //This is just a dummy test run
        public async Task Run(CancellationToken cancel)
        {
            // Cancelling the token ends the wait with TaskCanceledException.
            await Task.Delay(TimeSpan.FromMinutes(1), cancel);
        }

    }
}
