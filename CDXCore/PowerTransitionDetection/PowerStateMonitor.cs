/*
 * Records system suspend and resume notifications from the Windows power API, and cancels a
 * caller's CancellationTokenSource when the machine resumes. The constructor registers a native
 * callback. That callback updates a detection flag and timestamps with Interlocked operations and,
 * on resume, cancels the linked source. Consumers read the flag and times, call Reset to begin a
 * new observation window, and call LinkCancellationSource to attach a source. The linked source is
 * guarded by a lock and the other state by atomic operations. Dispose unregisters the callback and
 * frees the native parameter block.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace CDXCore.PowerTransitionDetection
{
    /// <summary>
    /// A simple synchronous implementation that records power event and linkage to CancellationTokenSource used in consumer
    /// </summary>
    public sealed class PowerStateMonitor : IPowerStateMonitor, IDisposable
    {
        #region PowerBroadcast and DeviceNotify definitions
        // Device Notify Definitions
        [StructLayout(LayoutKind.Sequential)]
        private struct DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS
        {
            /// <summary>
            /// Callback holds the function pointer made from _callbackDelegate. The sequential
            /// layout matches the block the power API reads.
            /// </summary>
            public IntPtr Callback;
            public IntPtr Context;
        }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate uint DeviceNotifyCallbackRoutine(IntPtr context, uint type, IntPtr setting);

        const uint PBT_APMSUSPEND = 0x0004;
        const uint PBT_APMRESUMESUSPEND = 0x0007;
        const uint PBT_APMRESUMEAUTOMATIC = 0x0012;
        const uint DEVICE_NOTIFY_CALLBACK = 2;
        [DllImport("powrprof.dll", CallingConvention = CallingConvention.StdCall)]
        static extern uint PowerRegisterSuspendResumeNotification(uint flags, IntPtr recipient, out IntPtr registrationHandle);

        [DllImport("powrprof.dll", CallingConvention = CallingConvention.StdCall)]
        static extern uint PowerUnregisterSuspendResumeNotification(IntPtr registrationHandle);

        #endregion

        #region Fields (Thread-Safe State)

        private readonly object _lock = new object();
        /// <summary>
        /// Native copy of the subscription parameters, freed on registration failure or in Dispose.
        /// Zero means there is nothing to free.
        /// </summary>
        private IntPtr _nativeParamsPtr = IntPtr.Zero;
        private IntPtr _registrationHandle = IntPtr.Zero;

        /// <summary>
        /// Set to 1 once any suspend or resume has been seen since construction or the last Reset,
        /// otherwise 0. It is an int so Interlocked can update it.
        /// </summary>
        private int _wasTransitionDetected;
        /// <summary>
        /// DateTime.MinValue ticks (0) mean no such event has been recorded yet.
        /// </summary>
        private long _suspendedAtUtcTicks;
        private long _resumedAtUtcTicks;
        private CancellationTokenSource? _linkedCts;
        private bool _disposed;

        // Hold delegate in a field to prevent GC from collecting the unmanaged callback
        private readonly DeviceNotifyCallbackRoutine _callbackDelegate;

        #endregion

        #region Constructor & Setup

        public PowerStateMonitor()
        {
            Interlocked.Exchange(ref _suspendedAtUtcTicks, DateTime.MinValue.Ticks);
            Interlocked.Exchange(ref _resumedAtUtcTicks, DateTime.MinValue.Ticks);
            _callbackDelegate = PowerNotificationCallback;
            IntPtr fnPtr = Marshal.GetFunctionPointerForDelegate(_callbackDelegate);

            int structSize = Marshal.SizeOf(typeof(DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS));
            // The parameters are copied into unmanaged memory because the registration call
            // receives a pointer to them rather than a managed object.
            _nativeParamsPtr = Marshal.AllocHGlobal(structSize);

            DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS subscriptionParameters = new DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS
            {
                Callback = fnPtr,
                Context = IntPtr.Zero // Single instance monitor doesn't need context
            };

            Marshal.StructureToPtr(subscriptionParameters, _nativeParamsPtr, false);

            uint pwrStatus = PowerRegisterSuspendResumeNotification(DEVICE_NOTIFY_CALLBACK, _nativeParamsPtr, out _registrationHandle);

            // A non-zero status means registration failed. The object still constructs but
            // receives no events, so WasTransitionDetected stays false and both times stay at
            // MinValue.
            if (pwrStatus != 0)
            {
                // Cleanup if registration failed
                Marshal.FreeHGlobal(_nativeParamsPtr);
                _nativeParamsPtr = IntPtr.Zero;
                _registrationHandle = IntPtr.Zero;
            }
        }

        #endregion

        #region Public Properties and Methods

        /// <summary>
        /// CompareExchange with 0 and 0 never changes the value and serves here as an atomic read
        /// of the flag.
        /// </summary>
        public bool WasTransitionDetected => Interlocked.CompareExchange(ref _wasTransitionDetected, 0, 0) == 1;

        /// <inheritdoc/>
        public DateTime SuspendedAtUtc
        {
            get
            {
                long ticks = Interlocked.Read(ref _suspendedAtUtcTicks);
                // Returns DateTime.MinValue marked as UTC until a suspend has been recorded.
                return new DateTime(ticks, DateTimeKind.Utc);
            }
        }

        /// <inheritdoc/>
        public DateTime ResumedAtUtc
        {
            get
            {
                long ticks = Interlocked.Read(ref _resumedAtUtcTicks);
                return new DateTime(ticks, DateTimeKind.Utc);
            }
        }

        /// <inheritdoc/>
        public void Reset()
        {
            Interlocked.Exchange(ref _wasTransitionDetected, 0);
            Interlocked.Exchange(ref _suspendedAtUtcTicks, DateTime.MinValue.Ticks);
            Interlocked.Exchange(ref _resumedAtUtcTicks, DateTime.MinValue.Ticks);
            // After unlinking, a resume cancels nothing until LinkCancellationSource is called
            // again.
            lock (_lock)
            {
                _linkedCts = null;
            }
        }

        /// <inheritdoc/>
        public void LinkCancellationSource(CancellationTokenSource cts)
        {
            lock (_lock)
            {
                // Only one source is linked at a time. Linking replaces any earlier source without
                // cancelling it.
                _linkedCts = cts;
            }
        }

        #endregion

        #region Private Helper Methods

        /// <summary>
        /// Called by the power API for each notification, and any type other than suspend or the
        /// two resume kinds is ignored. A suspend only records; a resume also cancels the linked
        /// source.
        /// </summary>
        private uint PowerNotificationCallback(IntPtr context, uint type, IntPtr setting)
        {
                if (type == PBT_APMSUSPEND)
                {
                    Interlocked.Exchange(ref _wasTransitionDetected, 1);
                    Interlocked.Exchange(ref _suspendedAtUtcTicks, DateTime.UtcNow.Ticks);
                }
                else if (type == PBT_APMRESUMESUSPEND || type == PBT_APMRESUMEAUTOMATIC)
                {
                    Interlocked.Exchange(ref _wasTransitionDetected, 1);
                    Interlocked.Exchange(ref _resumedAtUtcTicks, DateTime.UtcNow.Ticks);

                    CancellationTokenSource? localCts;
                    // The source is read under the lock but cancelled outside it, so callbacks
                    // registered on its token do not run while the lock is held.
                    lock (_lock)
                    {
                        localCts = _linkedCts;
                    }

                    if (localCts != null)
                    {
                        try
                        {
                            // Skipping an already cancelled source makes repeated resume
                            // notifications harmless. An ObjectDisposedException from a source the
                            // consumer has already disposed is ignored.
                            if (!localCts.IsCancellationRequested)
                            {
                                localCts.Cancel();
                            }
                        }
                        catch (ObjectDisposedException) { }
                    }
                }

                return 0;
        }

        #endregion

        #region IDisposable Implementation

        public void Dispose()
        {
            if (!_disposed)
            {
                // Set disposed to true to prevent re-entry
                _disposed = true;

                // Unregistering happens before the parameter block is freed, so notifications stop
                // before the memory handed over at registration is released.
                if (_registrationHandle != IntPtr.Zero)
                {
                    PowerUnregisterSuspendResumeNotification(_registrationHandle);
                    _registrationHandle = IntPtr.Zero;
                }

                if (_nativeParamsPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(_nativeParamsPtr);
                    _nativeParamsPtr = IntPtr.Zero;
                }

                lock (_lock)
                {
                    _linkedCts = null;
                }
            }

        }

        #endregion
    }
}
