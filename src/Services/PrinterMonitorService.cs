/*
 * Polls the default Windows print queue on a background task and publishes its health whenever it
 * changes. Start cancels any earlier loop and begins a new one. Each pass turns the queue status
 * into a PrinterHealth, and HealthChanged fires only when the result differs from the previous
 * pass, with Current set just before. PrinterHealth compares by its ok flag and message, which is
 * what the change detection relies on.
 */
using System;
using System.Printing;
using System.Threading.Tasks;

namespace ReactFast.Services
{
    public sealed class PrinterMonitorService : IDisposable
    {
        /// <summary>
        /// Holds Ok with an empty message until the first poll publishes.
        /// </summary>
        public PrinterHealth Current { get; private set; } = PrinterHealth.Ok();
        public event Action<PrinterHealth>? HealthChanged;

        private System.Threading.CancellationTokenSource? _cts;
        private Task? _loop;

        public void Start(int pollMs = 1200)
        {
            Stop();
            _cts = new System.Threading.CancellationTokenSource();
            var ct = _cts.Token;

            _loop = Task.Run(async () =>
            {
                // last starts null so the first poll always publishes, even when its result equals
                // the initial Current.
                PrinterHealth? last = null;

                while (!ct.IsCancellationRequested)
                {
                    PrinterHealth next;
                    try
                    {
                        next = CheckDefaultPrinter();
                    }
                    catch (Exception ex)
                    {
                        // A failed check becomes an Issue carrying the exception text, so the
                        // error is reported and the loop keeps running.
                        next = PrinterHealth.Issue($"Printer check failed: {ex.Message}");
                    }

                    if (last is null || !next.Equals(last))
                    {
                        Current = next;
                        // HealthChanged is raised on the pool thread running the loop, not on the
                        // thread that called Start.
                        HealthChanged?.Invoke(next);
                        last = next;
                    }

                    // Cancellation ends the wait early, and the loop condition then exits.
                    try { await Task.Delay(pollMs, ct); }
                    catch (OperationCanceledException) { }
                    catch (Exception delayEx)
                    {
                        Logger.Warning("Error in printer monitor delay", delayEx);
                    }
                }
            }, ct);
        }

        public void Stop()
        {
            // Stop only signals cancellation and does not wait for the loop, so a pass already
            // running can still raise HealthChanged after Stop returns.
            try { _cts?.Cancel(); }
            catch (Exception ex)
            {
                Logger.Warning("Error canceling printer monitor", ex);
            }
            _cts = null;
            _loop = null;
        }

        public void Dispose() => Stop();

        private static PrinterHealth CheckDefaultPrinter()
        {
            // The queue object is disposed after each check; Refresh loads its current status
            // first.
            using var queue = LocalPrintServer.GetDefaultPrintQueue();
            queue.Refresh();

            var status = queue.QueueStatus;

            // Conditions are checked in priority order and the first match wins, e.g. an offline
            // queue that is also out of paper reports only "Printer is offline".
            if (queue.IsOffline || status.HasFlag(PrintQueueStatus.Offline))
                return PrinterHealth.Issue("Printer is offline");

            if (status.HasFlag(PrintQueueStatus.NotAvailable))
                return PrinterHealth.Issue("Printer not available");

            if (status.HasFlag(PrintQueueStatus.Paused))
                return PrinterHealth.Issue("Printer is paused");

            if (status.HasFlag(PrintQueueStatus.PaperJam))
                return PrinterHealth.Issue("Paper jam");

            if (status.HasFlag(PrintQueueStatus.PaperOut))
                return PrinterHealth.Issue("Out of paper");

            if (status.HasFlag(PrintQueueStatus.PaperProblem))
                return PrinterHealth.Issue("Paper problem");

            if (status.HasFlag(PrintQueueStatus.DoorOpen))
                return PrinterHealth.Issue("Printer door open");

            if (status.HasFlag(PrintQueueStatus.NoToner))
                return PrinterHealth.Issue("No toner");

            if (status.HasFlag(PrintQueueStatus.Error))
                return PrinterHealth.Issue("Printer error");

            if (status.HasFlag(PrintQueueStatus.UserIntervention))
                return PrinterHealth.Issue("User intervention required");

            return PrinterHealth.Ok();
        }
    }

    public sealed class PrinterHealth : IEquatable<PrinterHealth>
    {
        public bool IsOk { get; }
        public string Message { get; }

        private PrinterHealth(bool ok, string message)
        {
            IsOk = ok;
            Message = message ?? "";
        }

        public static PrinterHealth Ok(string? msg = null) => new(true, msg ?? "");
        public static PrinterHealth Issue(string msg) => new(false, msg);

        public bool Equals(PrinterHealth? other)
        {
            if (other is null) return false;
            // Messages compare ordinally, so two issues with different text count as a change and
            // raise HealthChanged.
            return IsOk == other.IsOk && string.Equals(Message, other.Message, StringComparison.Ordinal);
        }

        public override bool Equals(object? obj) => Equals(obj as PrinterHealth);
        public override int GetHashCode() => HashCode.Combine(IsOk, Message);
    }
}
