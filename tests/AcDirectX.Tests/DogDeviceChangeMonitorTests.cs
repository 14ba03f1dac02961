/*
 * Checks that the monitor turns a burst of device-change messages into one callback, ignores a
 * wParam it does not watch, and makes no call after Dispose, which may be called twice.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using AcDirectX.Converters.Matrix;
using Xunit;

namespace AcDirectX.Tests
{
    public class DogDeviceChangeMonitorTests
    {
        /// <summary>
        /// Invokes the protected WndProc by reflection, so the message reaches the monitor's
        /// override without a message loop.
        /// </summary>
        private static void Send(NativeWindow window, int kind)
        {
            var message = Message.Create(window.Handle, 0x0219, new IntPtr(kind), IntPtr.Zero);
            typeof(NativeWindow).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, new object[] { message });
        }

        [Fact]
        public void BurstOfDeviceChangesGivesOneCall()
        {
            int calls = 0;
            var monitor = new DogDeviceChangeMonitor(() => Interlocked.Increment(ref calls), 100);
            Send(monitor, 0x8000);
            Send(monitor, 0x8004);
            Send(monitor, 0x8000);
            // 500 ms is far past the 100 ms quiet time, so the single debounced call has run.
            Thread.Sleep(500);
            Assert.Equal(1, calls);

            // The count stays at 1 after this message, which shows the monitor does not restart
            // its timer for it.
            Send(monitor, 0x0007);
            Thread.Sleep(300);
            Assert.Equal(1, calls);

            // Dispose cancels the pending restart, and the message sent after it finds the monitor
            // disposed, so the count stays at 1.
            Send(monitor, 0x8004);
            monitor.Dispose();
            monitor.Dispose();
            Send(monitor, 0x8000);
            Thread.Sleep(300);
            Assert.Equal(1, calls);
        }
    }
}
