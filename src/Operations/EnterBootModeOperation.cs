/*
 * Switches a device into UART boot mode and waits for the "CCCC" prompt that shows it is ready to
 * receive, retrying up to the given count. Each attempt opens the port, writes the boot command,
 * pauses in a way that depends on the device type, and then reads for up to 10 seconds. A failed
 * open ends at once with Error, and running out of attempts gives Timeout.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using Jalterex.FirmwareUpdater.Helpers;
using Jalterex.FirmwareUpdater.IO;

namespace Jalterex.FirmwareUpdater.Operations
{
    public sealed class EnterBootModeOperation : Operation<EnterBootModeOperation.Result>
    {
        public enum Result
        {
            Ok,
            Timeout,
            Error
        }

        private static readonly Regex Regex = new Regex("CCCC", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private readonly Int32 _retryCount;

        public EnterBootModeOperation(Int32 retryCount)
        {
            _retryCount = retryCount;
        }

        public override Result TryExecute(IPortHandler handler)
        {
            // With a retry count of zero or less the loop never runs, and the result is Timeout.
            for (var retry = 0; retry < _retryCount; retry++)
            {
                Thread.Sleep(200);

                if(!handler.TryOpen())
                {
                    return Result.Error;
                }

                if (EnterBootMode(handler))
                {
                    Thread.Sleep(200);

                    // TM waits 10 s with the port open. FMB reads at once. Every other type closes
                    // the port, waits 10 s and reopens it before reading.
                    switch (handler.DeviceType)
                    {
                        case DeviceType.TM:
                            Thread.Sleep(10000);
                            break;
                        case DeviceType.FMB:
                            break;
                        default:
                            handler.TryClose();
                            Thread.Sleep(10000);
                            handler.TryOpen();
                            break;
                    }

                    using (var cts = TimeCancellation.FromMilliseconds(10000))
                    {
                        if (handler.TryRead(Regex, cts.Token) != null)
                        {
                            return Result.Ok;
                        }
                    }
                }
            }

            return Result.Timeout;
        }

        private static Boolean EnterBootMode(IPortHandler handler)
        {
            using (var cts = TimeCancellation.FromMilliseconds(10000))
            {
                switch(handler.DeviceType)
                {
                    case DeviceType.TSM:
                        // TSM devices get a different command string from every other type.
                        return handler.TryWrite("$SMRST,0,AAEE\r\n", cts.Token);
                    default:
                        return handler.TryWrite(".run_uart_boot_mode\r\n", cts.Token);
                }
            }
        }
    }
}
