/*
 * Waits for a device's serial port to vanish and then reappear, watching Windows device-change
 * events through WMI; TSM handlers return at once. The event handler sets removed when the port
 * name leaves the system's port list and inserted when the name is listed again. Once both hold,
 * it releases a semaphore that the calling thread waits on for up to 5 minutes. Every path returns
 * true, including timeout and exceptions.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Threading;
using NLog;
using Jalterex.FirmwareUpdater.IO;

namespace Jalterex.FirmwareUpdater.Operations
{
    public sealed class WaitForUpdateCompletionOperation : Operation<Boolean>
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private const Int32 Timeout = 300000;
    
        public override Boolean TryExecute(IPortHandler handler)
        {
            switch (handler.DeviceType)
            {
                case DeviceType.TSM:
                    return true;
            }

            ManagementEventWatcher eventWatcher = null;

            Semaphore semaphore = null;

            Semaphore created = null;

            var port = handler.Name;

            var removed = false;

            var inserted = false;

            try
            {
                // EventType 2 is device arrival and 3 is device removal; the query drops every
                // other kind of change.
                eventWatcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2 OR EventType = 3"));
                created = semaphore = new Semaphore(0, 1);

                Logger.Info("Start");

                // The handler runs on a thread other than the waiting one, and it shares the
                // removed and inserted flags with that thread through the closure.
                eventWatcher.EventArrived += (o, e) =>
                {
                    switch (GetEventType(e.NewEvent))
                    {
                        case 2:
                            if (!inserted)
                            {
                                // An arrival counts only once the port name is listed, so other
                                // devices arriving leave the flag unset.
                                inserted = SerialPort.GetPortNames().Contains(port);

                                if (inserted)
                                {
                                    Logger.Info("[{0}] Inserted", port);
                                }
                            }
                            break;

                        case 3:
                            if (!removed)
                            {
                                // Until the port's removal is seen, each removal event clears
                                // inserted, so only an arrival after the port has gone counts
                                // toward completion.
                                removed = !(SerialPort.GetPortNames().Contains(port));
                                inserted = false;

                                if (removed)
                                {
                                    Logger.Info("[{0}] Removed", port);
                                }
                            }
                            break;
                    }

                    if (removed && inserted)
                    {
                        // Swapping the field to null makes the release happen once, even if more
                        // events arrive after both flags are set.
                        var obj = Interlocked.Exchange(ref semaphore, null);
                        if (obj != null)
                        {
                            obj.Release();
                        }
                    }
                };

                eventWatcher.Start();

                semaphore.WaitOne(Timeout);

                eventWatcher.Stop();

                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return true;
            }
            finally
            {
                // Exchanging the fields to null keeps each object from being disposed twice. The
                // semaphore is disposed through created, since the handler sets semaphore to null
                // when it releases it.
                var obj = Interlocked.Exchange(ref eventWatcher, null);
                if (obj != null)
                {
                    obj.Dispose();
                }

                var sem = Interlocked.Exchange(ref created, null);
                if (sem != null)
                {
                    sem.Dispose();
                }
            }
        }

        private static int GetEventType(ManagementBaseObject mo)
        {
            var value = mo.GetPropertyValue("EventType");

            // EventType is read as a boxed Int32, a string or another number. A string that does
            // not parse gives -1, which matches neither case.
            if (value is Int32) return (Int32)value;

            var strValue = value as string;

            if (strValue != null)
            {
                int val;
                if (!int.TryParse(strValue, out val))
                {
                    return -1;
                }

                return val;
            }

            return Convert.ToInt32(value); // uint16
        }
    }
}
