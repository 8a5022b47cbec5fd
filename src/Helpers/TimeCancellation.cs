namespace Jalterex.FirmwareUpdater.Helpers
{
    using System;
    using System.Threading;

    /// <summary>
    /// Extension of cancellation token source class that cancels 
    /// source after specified time expiration.
    /// </summary>
    public sealed class TimeCancellation : IDisposable
    {
        private int _disposed;
        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly Timer _timer;
        private CancellationToken _cancellationToken;
        private CancellationTokenRegistration _registration;

        /// <summary>
        /// Creates time cancellation source from time span value.
        /// </summary>
        /// <param name="timeout">Timeout to be expired.</param>
        public static TimeCancellation FromTimeSpan(TimeSpan timeout)
        {
            // Fractional milliseconds are truncated, e.g. 1.9 ms gives 1.
            return new TimeCancellation((int)(timeout.Ticks / TimeSpan.TicksPerMillisecond));
        }

        public static TimeCancellation FromMilliseconds(int milliseconds)
        {
            return new TimeCancellation(milliseconds);
        }

        private TimeCancellation(int timeout)
        {
            _cancellationTokenSource = new CancellationTokenSource();
            _cancellationToken = _cancellationTokenSource.Token;
            // One-shot timer: the period is Infinite, so the callback fires once after the
            // timeout. Timeout.Infinite as the timeout never fires.
            _timer = new Timer(x => ((TimeCancellation)x).OnTimerCallback(), this, timeout, Timeout.Infinite);
            // Cancellation from any source runs Dispose, which stops the timer. Cancel inside
            // Dispose re-enters here, and the _disposed flag absorbs that second call.
            _registration = _cancellationToken.Register(x => ((TimeCancellation)x).OnCancellation(), this);
        }

        /// <summary>
        /// Gets cancellation token.
        /// </summary>
        public CancellationToken Token => _cancellationToken;

        /// <summary>
        /// Expiry cancels the token by going through Dispose.
        /// </summary>
        private void OnTimerCallback()
        {
            Dispose(true);
        }

        private void OnCancellation()
        {
            Dispose(true);
        }

        ~TimeCancellation()
        {
            Dispose(false);
        }

        /// <summary>
        /// Stop timer and cancels source if it is not cancelled yet.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool isDisposing)
        {
            // protect from double calling
            var disposed = Interlocked.Exchange(ref _disposed, 1);
            // Needed because the timer, the registration, the finalizer and the caller can each
            // reach Dispose, and Cancel re-enters it.
            if (disposed == 1)
            {
                // already disposed
                return;
            }

            if (isDisposing)
            {
                // Disposed manually, suppress finalization
                GC.SuppressFinalize(this);
            }

            // Every dispose path cancels the token, so disposing early also signals cancellation
            // to token holders.
            try
            {
                // check cancellation by token
                if (!_cancellationToken.IsCancellationRequested)
                {
                    _cancellationTokenSource.Cancel();
                }
            }
            finally
            {
                // dispose time and token source.
                _timer.Dispose();
                _registration.Dispose();
                _cancellationTokenSource.Dispose();
            }
        }
    }
}
