/*
 * Feeds key names to KeyboardBarcodeScanner.HandleKeyDown and collects what BarcodeScanned raises,
 * so it can tell a fast scanner burst from typing by hand.
 */
using Welredex.Infrastructure.Hardware;

namespace Welredex.Tests;

public class HardwareTests
{
    [Fact]
    public void Fast_keys_then_enter_are_one_scan_and_slow_typing_is_not()
    {
        var scanner = new KeyboardBarcodeScanner();
        var scans = new List<string>();
        scanner.BarcodeScanned += scans.Add;

        // Digit keys such as D1 and NumPad2 become digits, letters keep their case, and Return
        // ends the burst, which gives 12Ab9.
        foreach (var key in new[] { "D1", "NumPad2", "A", "b", "D9", "Return" }) scanner.HandleKeyDown(key);
        Assert.Equal(new[] { "12Ab9" }, scans);

        foreach (var key in new[] { "D4", "D5", "D6" })
        {
            scanner.HandleKeyDown(key);
            // A gap of 120 ms after each key is slow enough that the Enter that follows raises
            // nothing.
            Thread.Sleep(120);
        }
        scanner.HandleKeyDown("Enter");
        Thread.Sleep(120);
        Assert.Single(scans);
    }
}
