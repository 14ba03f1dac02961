/*
 * Holds state for a NativeWindow that listens for Windows device-change messages and calls a
 * callback, with a timer and lock used to debounce bursts.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace AcDirectX.Converters.Matrix
{
    internal sealed partial class DogDeviceChangeMonitor : NativeWindow, IDisposable
    {
        /// <summary>
        /// WM_DEVICECHANGE message id; 0x8000 and 0x8004 are its device-arrival and remove-complete
        /// event codes.
        /// </summary>
        private const int WmDeviceChange = 0x0219;
        private const int Arrival = 0x8000;
        private const int RemoveComplete = 0x8004;
        internal const int DebounceIntervalMilliseconds = 3000;

        private readonly Action changed;
        private readonly int debounceMilliseconds;
        private readonly System.Threading.Timer debounceTimer;
        private readonly object syncRoot = new object();
        private bool disposed;
    }
}
