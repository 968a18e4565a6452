/*
 * Runs a Bruker service call up to MaxAttemptCount times, waiting RetryInterval before every
 * attempt after the first and disconnecting and reconnecting after each failure that is not a
 * cancellation. Cancellation comes from the registered IReliableBrukerService's token. It is
 * checked before each attempt, forces a disconnect while a call is running and ends the retrying
 * at once. IsRetrying is static state shared by all callers, and it raises IsRetryingChanged only
 * when its value actually changes.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Fenvaza.Bruker.Services.ReliableBrukerService
{
    public static class Retry
    {
        public static TimeSpan RetryInterval { get; set; } = TimeSpan.FromSeconds(1);
        /// <summary>
        /// With the defaults, the worst case is 15 calls with 14 one-second waits between them.
        /// </summary>
        public static int MaxAttemptCount { get; set; } = 15;

        private static ConnectionService.IConnectionService connectionService => FenvazaServices.Get<ConnectionService.IConnectionService>();
        private static IReliableBrukerService reliableBrukerService => FenvazaServices.Get<IReliableBrukerService>();
        private static CancellationToken CancellationToken => reliableBrukerService.CancellationToken;

        private static bool isRetrying;
        public static event EventHandler IsRetryingChanged;
        public static bool IsRetrying
        {
            get => isRetrying;
            private set
            {
                if (value != isRetrying)
                {
                    isRetrying = value;
                    IsRetryingChanged?.Invoke(null, EventArgs.Empty);
                }
            }
        }

        public static void Do(Action action)
        {
            Do(() =>
            {
                action();
                // Wraps the action as a Func returning null so both overloads share one retry
                // loop.
                return null as object;
            });
        }

        public static T Do<T>(Func<T> action)
        {
            var exceptions = new List<Exception>();

            for (int attempted = 0; attempted < MaxAttemptCount; ++attempted)
            {
                try
                {
                    if (attempted > 0)
                    {
                        // IsRetrying is true while a repeat attempt sleeps and runs, and the
                        // finally block resets it after every attempt, so listeners see it toggle
                        // once per retry.
                        IsRetrying = true;
                        Thread.Sleep(RetryInterval);
                    }

                    CancellationToken.ThrowIfCancellationRequested();

                    // The registration disconnects the connection if cancellation arrives
                    // mid-call, so a blocked call fails instead of waiting. Disposing it when the
                    // call ends keeps a later cancel from disconnecting the next call.
                    using (CancellationToken.Register(() =>
                    {
                        LoggingService.Log.Info($"<Retry.Do> Received Cancel request while communicating with BrukerService. Force close the connection...");
                        connectionService.Disconnect();
                    }))
                    {
                        var result = action();
                        if (attempted > 0)
                        {
                            // attempted counts from zero, so a value of 1 means the second attempt
                            // succeeded.
                            LoggingService.Log.Warn($"<Retry.Do> Bruker service call successfully recovered on {attempted} try");
                        }

                        return result;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is passed through unchanged and is never retried.
                    throw;
                }
                catch (Exception ex)
                {
                    // Any failure seen after cancellation was requested, such as one caused by the
                    // forced disconnect, becomes an OperationCanceledException instead of a retry.
                    if (CancellationToken.IsCancellationRequested)
                    {
                        LoggingService.Log.Info($"<Retry.Do Cancellation is required. Stopping retry...");
                        throw new OperationCanceledException(CancellationToken);
                    }

                    exceptions.Add(ex);
                    LoggingService.Log.Warn($"<Retry.Do> Bruker service call fault. IsConnected: {connectionService.IsConnected}, Attempt {attempted + 1}/{MaxAttemptCount}, Retrying in {RetryInterval}...", ex);

                    try
                    {
                        LoggingService.Log.Warn($"<Retry.Do> Disconnecting...");
                        connectionService.Disconnect();
                        LoggingService.Log.Warn($"<Retry.Do> Reconnecting...");
                        connectionService.Connect();
                        LoggingService.Log.Warn($"<Retry.Do> Ready to retry...");
                    }
                    catch (Exception attemptReconnectException)
                    {
                        LoggingService.Log.Error($"<Retry.Do> Unhandled exception in retry attempting to disconnect + reconnect", attemptReconnectException);
                        // A failed reconnect is recorded too and the loop still goes on, so the
                        // aggregate can hold more exceptions than there were attempts.
                        exceptions.Add(attemptReconnectException);
                    }

                    continue;
                }
                finally
                {
                    IsRetrying = false;
                }

            }

            LoggingService.Log.Error($"<Retry.Do> Bruker service call fault. Retry exhausted. Throwing... IsConnected: {connectionService.IsConnected}, MaxAttemptCount {MaxAttemptCount}, RetryInterval {RetryInterval}");
            // If MaxAttemptCount is zero or below, the loop never runs and an AggregateException
            // with no inner exceptions is thrown.
            throw new AggregateException(exceptions);
        }
    }
}
