/*
 * Drives ScannerService over a serial link built by socat from two linked pseudo-terminals, so
 * socat must be installed. Text written at the far end must reach QrReceived as one code per CR LF
 * line, even when a line arrives in pieces. Blank lines must yield no code.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using ReactFast.Services;
using Xunit;

namespace ReactFast.Tests;

public class ScannerTests
{
    [Fact]
    public async Task LinesFromTheScannerBecomeCodes()
    {
        // Two linked pseudo-terminals: the app's port (A) and the scanner's end (B).
        var dir = Directory.CreateTempSubdirectory("pty-").FullName;
        var portA = Path.Combine(dir, "A");
        var scannerB = Path.Combine(dir, "B");
        using var socat = Process.Start("socat", $"pty,raw,echo=0,link={portA} pty,raw,echo=0,link={scannerB}");
        try
        {
            // Waits up to 100 × 50 ms, 5 seconds, for socat to create both links before the port
            // is opened.
            for (var i = 0; i < 100 && !(File.Exists(portA) && File.Exists(scannerB)); i++)
                await Task.Delay(50);

            using var scanner = new ScannerService();
            var codes = new BlockingCollection<string>();
            scanner.QrReceived += codes.Add;
            scanner.Connect(portA, 9600);
            Assert.True(scanner.IsOpen);

            await using (var far = new FileStream(scannerB, FileMode.Open, FileAccess.Write))
            {
                async Task WriteAsync(string s)
                {
                    await far.WriteAsync(System.Text.Encoding.UTF8.GetBytes(s));
                    await far.FlushAsync();
                    // The pause lets each write arrive as its own chunk, so the code split below
                    // really spans separate reads.
                    await Task.Delay(300);
                }

                await WriteAsync("P10176512 EXH_R1_1\r\n");
                await WriteAsync("P2000");
                await WriteAsync("0001\r\n");
                // A bare line end that must not become a code; the last TryTake timing out checks
                // this.
                await WriteAsync("\r\n");
            }

            Assert.True(codes.TryTake(out var first, 5000));
            Assert.True(codes.TryTake(out var second, 5000));
            Assert.Equal("P10176512 EXH_R1_1", first);
            Assert.Equal("P20000001", second);
            Assert.False(codes.TryTake(out _, 500));

            scanner.Disconnect();
            Assert.False(scanner.IsOpen);
        }
        finally
        {
            // socat runs until killed, so it is stopped even when an assertion fails.
            socat.Kill();
        }
    }
}
