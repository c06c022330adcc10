using System;
using System.Diagnostics;
using Welredex.Domain.Interfaces;
using System.Text;
using System.Timers;

namespace Welredex.Infrastructure.Hardware
{
    public class KeyboardBarcodeScanner : IBarcodeScanner
    {
        public event Action<string>? BarcodeScanned;

        private readonly StringBuilder _buffer = new StringBuilder();
        private readonly System.Timers.Timer _timeoutTimer;
        private readonly Stopwatch _charTimer = new Stopwatch();
        private const int TimeoutMs = 50; 
        private const int MaxCharIntervalMs = 30; // Barcode scanners are fast

        public KeyboardBarcodeScanner()
        {
            _timeoutTimer = new System.Timers.Timer(TimeoutMs);
            _timeoutTimer.AutoReset = false;
            _timeoutTimer.Elapsed += (s, e) => ProcessBuffer();
            _charTimer.Start();
        }

        public void HandleKeyDown(string keyText)
        {
            if (keyText == "Return" || keyText == "Enter")
            {
                if (_buffer.Length > 2) // Minimum barcode length
                {
                    ProcessBuffer();
                }
                else
                {
                    lock (_buffer) _buffer.Clear();
                }
                return;
            }

            // Barcode scanner detection: if the time between characters is very small
            var elapsed = _charTimer.ElapsedMilliseconds;
            _charTimer.Restart();

            if (elapsed > MaxCharIntervalMs && _buffer.Length > 0)
            {
                // Too slow for a scanner, so the pending characters are discarded
                lock (_buffer) _buffer.Clear();
            }

            // Handle common number/letter keys from WPF Key enum string representation
            string charStr = keyText.ToUpper();
            string valueToAppend = "";

            if (charStr.Length == 1 && char.IsLetterOrDigit(charStr[0]))
            {
                valueToAppend = keyText;
            }
            else if (charStr.StartsWith("D") || charStr.StartsWith("NUMPAD"))
            {
                // Handle D0-D9 or NumPad0-NumPad9
                if (char.IsDigit(charStr[charStr.Length - 1]))
                {
                    valueToAppend = charStr[charStr.Length - 1].ToString();
                }
            }

            if (!string.IsNullOrEmpty(valueToAppend))
            {
                _timeoutTimer.Stop();
                lock (_buffer) _buffer.Append(valueToAppend);
                _timeoutTimer.Start();
            }
        }

        private void ProcessBuffer()
        {
            _timeoutTimer.Stop();
            // The timer runs this on a pool thread while keys come on the UI thread.
            string code;
            lock (_buffer) { code = _buffer.ToString(); _buffer.Clear(); }
            if (code.Length > 2) // Minimum barcode length, as on Enter
            {
                BarcodeScanned?.Invoke(code);
            }
        }

        public void Start() { }
        public void Stop() 
        { 
            _timeoutTimer.Stop();
            _charTimer.Stop();
        }
    }
}
