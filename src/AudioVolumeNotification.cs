using System;
using System.Runtime.InteropServices;

namespace DorteLor
{
    // Windows dispatches these callbacks on arbitrary COM/RPC threads, so the
    // class carries no mutable state and merely requests whole-endpoint resync.
    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public sealed class AudioVolumeNotification : IAudioVolumeNotification
    {
        private readonly Guid ownContext;
        private readonly Action changed;
        internal AudioVolumeNotification(Guid context, Action action) { ownContext = context; changed = action; }
        public int OnNotify(IntPtr data)
        {
            try
            {
                // Changes tagged with this instance's own context are ignored so the tool does not
                // react to its own volume writes.
                if (data != IntPtr.Zero && (Guid)Marshal.PtrToStructure(data, typeof(Guid)) != ownContext) changed();
            }
            catch { /* Never rethrow into the unmanaged audio thread. */ }
            // Always returns zero, since a failure code would go back to the audio service.
            return 0;
        }
    }
}
