using System;
using System.Threading;
using System.Windows.Forms;

namespace AcDirectX.Converters.Matrix
{
    internal sealed partial class DogDeviceChangeMonitor
    {
        /// <summary>
        /// Creates the window that receives WM_DEVICECHANGE; changed is called once a burst of
        /// arrivals and removals has been quiet for debounceMilliseconds.
        /// </summary>
        public DogDeviceChangeMonitor(Action changed, int debounceMilliseconds = DebounceIntervalMilliseconds)
        {
            this.changed = changed;
            this.debounceMilliseconds = debounceMilliseconds;
            debounceTimer = new System.Threading.Timer(OnDebounceElapsed, null, Timeout.Infinite, Timeout.Infinite);
            // A caption is given because Mono's X11 driver throws on a null one.
            CreateHandle(new CreateParams { Caption = nameof(DogDeviceChangeMonitor) });
        }

        protected override void WndProc(ref Message m)
        {
            long kind = m.WParam.ToInt64();
            if (m.Msg == WmDeviceChange && (kind == Arrival || kind == RemoveComplete))
            {
                lock (syncRoot)
                {
                    // Each message restarts the one-shot timer, so a burst gives a single call.
                    if (!disposed)
                    {
                        debounceTimer.Change(debounceMilliseconds, Timeout.Infinite);
                    }
                }
            }

            base.WndProc(ref m);
        }

        private void OnDebounceElapsed(object state)
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    return;
                }
            }

            changed();
        }

        public void Dispose()
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    return;
                }

                disposed = true;
                debounceTimer.Dispose();
            }

            // ReleaseHandle rather than DestroyHandle: Mono's DestroyHandle throws
            // InvalidCastException for a window that is no Control.
            ReleaseHandle();
        }
    }
}
