/*
 * Polls every 20 ms for about 500 ms, roughly 25 polls. Each poll fails the same way, so
 * HealthChanged must fire just once. Current must be that same reported object.
 */
using ReactFast.Services;
using Xunit;

namespace ReactFast.Tests;

public class PrinterMonitorTests
{
    [Fact]
    public async Task AFailedPrinterQueryIsReportedAsAnIssueOnce()
    {
        // No print system answers here, so every poll fails the same way.
        using var monitor = new PrinterMonitorService();
        var changes = new List<PrinterHealth>();
        monitor.HealthChanged += h => { lock (changes) changes.Add(h); };

        monitor.Start(pollMs: 20);
        await Task.Delay(500);
        monitor.Stop();

        lock (changes)
        {
            var issue = Assert.Single(changes);
            Assert.False(issue.IsOk);
            Assert.StartsWith("Printer check failed: ", issue.Message);
            Assert.Same(issue, monitor.Current);
        }
    }
}
