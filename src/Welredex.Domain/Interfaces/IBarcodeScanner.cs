/*
 * Scanner contract: key text goes in through HandleKeyDown, and scanned codes come out through
 * BarcodeScanned.
 */
namespace Welredex.Domain.Interfaces;

public interface IBarcodeScanner
{
    event Action<string>? BarcodeScanned;
    void HandleKeyDown(string keyText);
    void Start();
    void Stop();
}
