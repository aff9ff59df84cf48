using System;
using System.Threading;

namespace DorteLor
{
    /// <summary>
    /// Locks one endpoint's volume at a target on a worker thread: sets back and counts every
    /// outside change, waits for an absent endpoint, and restores the volume a session found.
    /// Each step of the worker runs under the gate, so once Pause holds it nothing is written
    /// any more.
    /// </summary>
    internal sealed class VolumeController : IDisposable
    {
        private readonly IAudioBackend backend;
        private readonly object gate = new object();
        private readonly AutoResetEvent wake = new AutoResetEvent(false);
        private Thread worker;
        private IAudioEndpoint endpoint;
        private LockStatus published;
        private string endpointId;
        private string deviceName;
        private int target;
        private bool enabled;
        private bool disposed;
        /// <summary>
        /// The endpoint of the current session and the volume it had before the session's first
        /// write; null while there is nothing to restore.
        /// </summary>
        private string sessionId;
        private int? original;
        /// <summary>
        /// True once the opened endpoint has reached the target; only writes after that count as
        /// corrections.
        /// </summary>
        private bool reached;
        private int? current;
        private bool? muted;
        private long corrections;

        public event Action<LockStatus> Changed;

        public VolumeController(IAudioBackend audio) { backend = audio; }

        public void Start(DeviceInfo device, int value)
        {
            lock (gate)
            {
                if (disposed) throw new ObjectDisposedException("VolumeController");
                // Another endpoint starts a new session; the same one keeps its original volume.
                if (device.Id != sessionId)
                {
                    Close();
                    sessionId = device.Id; original = null; current = null; muted = null; corrections = 0;
                }
                endpointId = device.Id; deviceName = device.Name; target = value; enabled = true; reached = false;
                Publish(LockState.Connecting, null);
                if (worker == null)
                {
                    worker = new Thread(Run) { IsBackground = true, Name = "VolumeLock worker" };
                    worker.Start();
                }
            }
            wake.Set();
        }

        public void Pause(bool restore)
        {
            lock (gate)
            {
                if (disposed) throw new ObjectDisposedException("VolumeController");
                enabled = false;
                if (!restore) { Publish(LockState.Paused, null); return; }
                Publish(LockState.Connecting, null);
                try
                {
                    if (endpoint == null) endpoint = backend.Open(endpointId, Wake);
                    if (endpoint == null) throw new InvalidOperationException("原设备未连接，无法恢复原音量。");
                    endpoint.Volume = original.Value;
                    current = endpoint.Volume; muted = endpoint.Muted;
                    original = null; sessionId = null;
                    Publish(LockState.Restored, null);
                }
                catch (Exception exception)
                {
                    Close();
                    Publish(LockState.Error, "恢复原音量失败：" + exception.Message);
                }
            }
        }

        public void Dispose()
        {
            Thread running;
            lock (gate)
            {
                if (disposed) return;
                disposed = true; running = worker;
                if (running == null) Close();
            }
            wake.Set();
            if (running != null) running.Join();
        }

        private void Wake() { wake.Set(); }

        /// <summary>
        /// Checks the endpoint on every outside change and at least once a second.
        /// </summary>
        private void Run()
        {
            while (true)
            {
                lock (gate)
                {
                    if (disposed) { Close(); return; }
                    if (enabled) Step();
                }
                wake.WaitOne(1000);
            }
        }

        private void Step()
        {
            // A failure is tried once more on a fresh endpoint, so an endpoint that went away
            // reads as waiting rather than as an error.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    if (endpoint == null)
                    {
                        endpoint = backend.Open(endpointId, Wake);
                        reached = false;
                        if (endpoint == null) { Publish(LockState.WaitingDevice, null); return; }
                    }
                    int volume = endpoint.Volume;
                    if (!original.HasValue) original = volume;
                    if (volume != target)
                    {
                        endpoint.Volume = target;
                        if (reached) corrections++;
                        volume = endpoint.Volume;
                    }
                    reached = true;
                    current = volume; muted = endpoint.Muted;
                    Publish(LockState.Locked, null);
                    return;
                }
                catch (Exception exception)
                {
                    Close();
                    if (attempt > 0) { Publish(LockState.Error, "锁定失败，正在重试：" + exception.Message); return; }
                }
            }
        }

        private void Close()
        {
            if (endpoint == null) return;
            try { endpoint.Dispose(); }
            catch { }
            endpoint = null;
        }

        /// <summary>
        /// Publishes a new status object unless nothing that a reader sees has changed.
        /// </summary>
        private void Publish(LockState next, string message)
        {
            LockStatus last = published;
            if (last != null && last.State == next && last.Message == message && last.Current == current && last.Muted == muted &&
                last.Corrections == corrections && last.Enabled == enabled && last.CanRestore == original.HasValue &&
                last.Target == target && last.EndpointId == endpointId) return;
            published = new LockStatus
            {
                State = next, EndpointId = endpointId, DeviceName = deviceName, Target = target, Current = current, Muted = muted,
                Corrections = corrections, Message = message, Enabled = enabled, CanRestore = original.HasValue
            };
            Action<LockStatus> handler = Changed;
            if (handler != null) handler(published);
        }
    }
}
