/*
 * Checks whether a container may be flashed onto a device, and reports the first failure as a
 * ValidateVersionException carrying a ValidateVersionError. Local checks run first: IMEI, then
 * allowed version, then compatibility. Only FMB devices at version 1.2 or newer then ask the
 * device itself through a query on a new port handler, whose answer maps to a matching error.
 */
using System;
using System.Threading.Tasks;
using Jalterex.FirmwareUpdater.IO;
using Jalterex.FirmwareUpdater.Operations;
using Jalterex.FirmwareUpdater.Tasks;
using Jalterex.Firmware;

namespace Jalterex.FirmwareUpdater.Operators
{
    /// <summary>
    /// Exposes the failing check as Error, alongside the formatted message.
    /// </summary>
    public sealed class ValidateVersionException : Exception
    {
        private readonly ValidateVersionError _error;

        public ValidateVersionException(ValidateVersionError error)
            : base(String.Format("Validataion failed with error: {0}", error))
        {
            _error = error;
        }

        public ValidateVersionError Error
        {
            get { return _error; }
        }
    }

    public static class ValidateVersionOperator
    {
        private static readonly Version MinVersionForQueryUpdate = new Version(1, 2);

        public static Task ValidateVersionAsync(this PortHandlerFactory factory, string port, Device device, FrameContainer container)
        {
            // The checks run in this order, so a device failing several reports only the first;
            // for example, a disallowed IMEI hides an incompatible version.
            if (!container.IsImeiAllowed(device.Imei))
            {
                return TaskEx.FromException(new ValidateVersionException(ValidateVersionError.NotAllowedImei));
            }

            if (!container.IsFirmwareAllowed(device))
            {
                return TaskEx.FromException(new ValidateVersionException(ValidateVersionError.NotAllowedVersion));
            }

            if (!container.IsFirmwareCompatible(device))
            {
                return TaskEx.FromException(new ValidateVersionException(ValidateVersionError.NotCompatible));
            }

            if (device.Type != DeviceType.FMB || device.Version < MinVersionForQueryUpdate)
            {
                return TaskEx.Completed;
            }

            // A handler is created only when the device query is needed, so the earlier outcomes
            // never touch the port.
            var portHandler = factory.Create(device.Type, port);

            return portHandler.TryExecuteAsync(new QueryUpdateOperation(container))
                .Finally(() => portHandler.Dispose())
                .Success(x =>
                {
                    // Every result except Ok faults the task. Timeout and the three wrong-value
                    // results keep their own error, and Error or any other value becomes
                    // ValidateVersionError.Error.
                    switch (x)
                    {
                        case QueryUpdateOperation.Result.Ok:
                            return TaskEx.Completed;
                        case QueryUpdateOperation.Result.Timeout:
                            return TaskEx.FromException(new ValidateVersionException(ValidateVersionError.Timeout));
                        case QueryUpdateOperation.Result.WrongDeviceId:
                            return TaskEx.FromException(new ValidateVersionException(ValidateVersionError.WrongDeviceId));
                        case QueryUpdateOperation.Result.WrongVersion:
                            return TaskEx.FromException(new ValidateVersionException(ValidateVersionError.WrongVersion));
                        case QueryUpdateOperation.Result.WrongSpecId:
                            return TaskEx.FromException(new ValidateVersionException(ValidateVersionError.WrongSpecId));
                        default:
                            return TaskEx.FromException(new ValidateVersionException(ValidateVersionError.Error));
                    }
                })
                .Finally(() => portHandler.Dispose());
        }
    }
}
