/*
 * Mediates between the UI and the VolumeController engine, the settings store, the login-startup
 * manager and a probe for the legacy lock tool. All mutable state sits behind gate, readers get
 * copies through the properties, and every change raises Changed through Notify. Each write
 * operation first calls RequireWritable, persists through the store, updates state under the lock
 * and then drives the engine. Devices are enumerated on the thread pool. Outside preview, a timer
 * polls the legacy probe every two seconds and pauses the engine when the legacy tool appears.
 * Preview mode uses default settings, never starts the engine and makes writes throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace DorteLor
{
    // Synchronizes UI with the engine and exposes only user-invoked operations.
    public sealed class AppHost : IAppHost, IDisposable
    {
        private readonly IAudioBackend backend;
        private readonly VolumeController engine;
        private readonly SettingsStore store;
        private readonly StartupManager startup;
        /// <summary>
        /// Invoked on every read of LegacyLockRunning, from both the UI and the timer thread.
        /// </summary>
        private readonly Func<bool> legacyProbe;
        private readonly System.Threading.Timer legacyWatch;

        private readonly object gate = new object();
        private AppSettings settings;
        private LockStatus status = new LockStatus{ State = LockState.Idle, Target = 32, Message = "选择设备后应用锁定" };
        private IList<DeviceInfo> devices = new List<DeviceInfo>();
        private string notice;
        private bool loginStartup;
        /// <summary>
        /// Set whenever the legacy tool is found running while a lock is active. Only Apply clears
        /// it.
        /// </summary>
        private bool legacyPaused;
        /// <summary>
        /// Holds the last probe result, so the timer notifies only on transitions.
        /// </summary>
        private bool lastLegacyRunning;
        /// <summary>
        /// Read outside the lock by the timer and thread-pool callbacks.
        /// </summary>
        private volatile bool disposed;
        /// <summary>
        /// A 0/1 flag swapped with Interlocked, so at most one enumeration is in flight.
        /// </summary>
        private int refreshing;

        public event Action Changed;
        public event Action QuitRequested;
        public bool PreviewMode { get; private set; }
        public bool LegacyLockRunning { get { return legacyProbe(); } }

        public AppHost(string directory, bool preview)
            : this(directory, preview, new AudioBackend(), new StartupManager(Application.ExecutablePath), Program.IsLegacyRunning)
        {
        }

        internal AppHost(string directory, bool preview, IAudioBackend suppliedBackend,
            StartupManager suppliedStartup, Func<bool> suppliedLegacyProbe)
        {
            PreviewMode = preview;
            store = new SettingsStore(directory);
            startup = suppliedStartup;
            legacyProbe = suppliedLegacyProbe;
            // Preview never reads the stored settings and starts from defaults.
            settings = preview ? new AppSettings() : store.Load();
            notice = preview ? "预览模式：可查看设备和界面，不改变音量、不保存设置。" : store.Warning;
            // A failure to read the startup state becomes a notice instead of failing
            // construction, and loginStartup stays false.
            try { loginStartup = !preview && startup.Enabled; }
            catch (Exception exception) { notice = "无法读取登录启动设置：" + exception.Message; }
            backend = suppliedBackend;
            engine = new VolumeController(backend);
            lastLegacyRunning = LegacyLockRunning;
            // The subscription comes before Start, so the engine's first status report is
            // captured.
            engine.Changed += OnStatus;
            // A saved, enabled lock resumes at construction unless the legacy tool is already
            // running, in which case the host starts paused.
            if (settings.Enabled && !preview)
            {
                if (LegacyLockRunning)
                {
                    legacyPaused = true;
                    notice = "旧版固定32工具仍在运行。请先从旧工具托盘暂停锁定，再启用新版。";
                }
                else engine.Start(new DeviceInfo { Id = settings.EndpointId, Name = settings.DeviceName, Active = false }, settings.Target);
            }
            RefreshDevices();
            if (!preview)
            {
                // The probe runs outside the lock, and disposed is checked again inside it. The
                // first tick comes after two seconds.
                legacyWatch = new System.Threading.Timer(_ =>
                {
                    if (disposed) return;
                    bool running = LegacyLockRunning;
                    bool changed = false;
                    bool pause = false;
                    lock (gate)
                    {
                        if (disposed) return;
                        if (lastLegacyRunning != running)
                        { lastLegacyRunning = running; changed = true;
                          if (!running && legacyPaused) notice = "旧版工具已退出。新版仍保持暂停，可手动继续锁定。"; }
                        if (settings.Enabled && running && !legacyPaused)
                        {
                            // A Mutex cannot be claimed non-destructively to mean
                            // "presently unlocked", so re-detection is pause-only.
                            legacyPaused = true; pause = true;
                            notice = "检测到旧版固定32工具后来启动，已请求暂停新版。请先退出旧版，再手动继续锁定。";
                        }
                    }
                    // Pausing happens outside the lock. If disposal raced ahead, the tick ends
                    // without notifying.
                    if (pause) try { engine.Pause(false); }
                    catch (ObjectDisposedException) { return; }
                    if (changed || pause) Notify();
                }, null, 2000, 2000);
            }
        }

        private void OnStatus(LockStatus value)
        {
            lock (gate) { if (disposed) return; status = value; }
            Notify();
        }
        /// <summary>
        /// The delegate is snapshotted, and each handler runs in turn with its exceptions
        /// swallowed, so one failing subscriber cannot stop the others or break the timer or pool
        /// thread that called. Handlers run on the calling thread.
        /// </summary>
        private void Notify() { Action action = Changed; if (action != null) foreach (Action subscriber in action.GetInvocationList()) { try { subscriber(); } catch { } } }
        /// <summary>
        /// Devices and Settings hand out copies, so callers cannot change shared state without the
        /// lock.
        /// </summary>
        public IList<DeviceInfo> Devices { get { lock (gate) return new List<DeviceInfo>(devices); } }
        public AppSettings Settings { get { lock (gate) return settings.Copy(); } }
        public LockStatus Status { get { lock (gate) return status; } }
        public bool LoginStartup { get { lock (gate) return loginStartup; } }
        public string Notice { get { lock (gate) return notice; } }

        private void RequireWritable()
        {
            if (disposed) throw new ObjectDisposedException("AppHost");
            if (PreviewMode) throw new InvalidOperationException("预览模式不会修改音量或保存设置，请正常打开程序后设置。");
        }

        public void RefreshDevices()
        {
            // Calls made while an enumeration is running return at once and are not queued.
            if (disposed || Interlocked.CompareExchange(ref refreshing, 1, 0) != 0) return;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    IList<DeviceInfo> result = backend.EnumerateOutputs();
                    lock (gate)
                    {
                        if (disposed) return;
                        // A saved endpoint missing from the enumeration is added as an inactive
                        // entry, so the saved choice stays visible.
                        if (!string.IsNullOrWhiteSpace(settings.EndpointId) && !result.Any(item => item.Id == settings.EndpointId))
                            result.Add(new DeviceInfo { Id = settings.EndpointId, Name = settings.DeviceName ?? "已保存的输出设备", Active = false });
                        devices = result;
                    }
                }
                catch (Exception exception) { lock (gate) { if (!disposed) notice = "读取输出设备失败，可点击刷新重试：" + exception.Message; } }
                finally { Interlocked.Exchange(ref refreshing, 0); if (!disposed) Notify(); }
            });
        }

        /// <summary>
        /// The checks come first and the save comes next. If Save throws, memory and the engine are
        /// unchanged. Success also clears the legacy pause.
        /// </summary>
        public void Apply(DeviceInfo device, int target)
        {
            RequireWritable();
            if (LegacyLockRunning) throw new InvalidOperationException("旧版固定32工具仍在运行，请先从旧工具托盘暂停锁定，避免两个工具互相争抢。");
            if (device == null || string.IsNullOrWhiteSpace(device.Id)) throw new InvalidOperationException("请先选择要锁定的输出设备。");
            AppSettings next = Settings; next.EndpointId = device.Id; next.DeviceName = device.Name; next.Target = target; next.Enabled = true;
            store.Save(next);
            lock (gate) { settings = next; notice = null; legacyPaused = false; } engine.Start(device, target); Notify();
        }
        /// <summary>
        /// Acts as a toggle. When a lock is active it disables and stops the engine. Otherwise,
        /// including the legacy-paused case, it re-applies the saved device and target through
        /// Apply, which throws when no endpoint is saved or the legacy tool is running.
        /// </summary>
        public void Pause()
        {
            RequireWritable();
            bool active; lock (gate) { active = settings.Enabled && !legacyPaused; }
            if (active)
            {
                AppSettings stopped = Settings; stopped.Enabled = false;
                lock (gate) settings = stopped; engine.Pause(false);
                // Persist after stopping the worker so a hung COM
                // control cannot cause it to reassert the old lock after return.
                try { store.Save(stopped); }
                catch (Exception exception)
                {
                    lock (gate) notice = "本次暂停已请求，但设置未保存，下次启动可能再次锁定：" + exception.Message;
                    // The engine is already paused at this point, so the IOException only reports
                    // that the disabled state was not persisted.
                    Notify(); throw new IOException(Notice, exception);
                } Notify(); return;
            }
            AppSettings saved = Settings; Apply(new DeviceInfo { Id = saved.EndpointId, Name = saved.DeviceName }, saved.Target);
        }
        /// <summary>
        /// Follows the same persist-after-stop order as Pause, but passes true to the engine and
        /// always disables, whatever the current state.
        /// </summary>
        public void Restore()
        {
            RequireWritable(); if (!Status.CanRestore) throw new InvalidOperationException("本次运行还没有可恢复的原音量。");
            AppSettings stopped = Settings; stopped.Enabled = false;
            lock (gate) settings = stopped;
            engine.Pause(true);
            try { store.Save(stopped); }
            catch (Exception exception)
            {
                lock (gate) notice = "本次停止/恢复已请求，但设置未保存，下次启动可能再次锁定：" + exception.Message;
                Notify(); throw new IOException(Notice, exception);
            }
            Notify();
        }
        /// <summary>
        /// The candidate keeps every other field of the current settings. It is saved before the
        /// login entry changes, and if that change fails the file is reverted and the error
        /// rethrown. Memory is updated only after both steps succeed.
        /// </summary>
        public void SavePreferences(bool requestedStartup, bool startHidden, bool closeToTray)
        {
            RequireWritable();
            AppSettings previous = Settings;
            AppSettings candidate = previous.Copy();
            candidate.StartHidden = startHidden;
            candidate.CloseToTray = closeToTray;
            store.Save(candidate);
            try { startup.SetEnabled(requestedStartup); }
            catch
            {
                // Keep committed settings aligned with the actual, unchanged login state.
                try { store.Save(previous); }
                catch (Exception exception) { lock (gate) notice = "启动设置失败，旧设置恢复也失败：" + exception.Message; }
                throw;
            }
            lock (gate)
            {
                settings = candidate;
                loginStartup = requestedStartup;
                notice = "设置已保存" + (requestedStartup ? "。登录后会启动此位置的工具，请勿直接移动文件夹。" : "。未开启登录自启。");
            }
            Notify();
        }
        /// <summary>
        /// Raised synchronously on the caller's thread, and does nothing when there are no
        /// subscribers.
        /// </summary>
        public void Quit() { Action action = QuitRequested; if (action != null) action(); }
        public void Dispose()
        {
            // Setting the flag under the lock makes Dispose run once. The timer stops and the
            // status handler is removed before the engine is disposed, so no late updates arrive.
            lock (gate) { if (disposed) return; disposed = true; }
            if (legacyWatch != null) legacyWatch.Dispose();
            engine.Changed -= OnStatus;
            engine.Dispose();
        }
    }
}
