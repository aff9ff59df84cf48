namespace DorteLor
{
    public enum LockState
    {
        Idle,
        Connecting,
        Locked,
        Paused,
        WaitingDevice,
        Error,
        Restored
    }

    /// <summary>
    /// One published state of the lock; the engine publishes a new object for every change, so
    /// readers can tell a new status from an old one by reference.
    /// </summary>
    public sealed class LockStatus
    {
        public LockState State { get; set; }
        public string EndpointId { get; set; }
        public string DeviceName { get; set; }
        public int Target { get; set; }
        public int? Current { get; set; }
        public bool? Muted { get; set; }
        public long Corrections { get; set; }
        public string Message { get; set; }
        public bool Enabled { get; set; }
        public bool CanRestore { get; set; }
    }

    /// <summary>
    /// One render endpoint as listed; Volume and Muted are read only for active endpoints, and
    /// Error holds the reason where reading one failed.
    /// </summary>
    public sealed class DeviceInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool Active { get; set; }
        public int? Volume { get; set; }
        public bool? Muted { get; set; }
        public string Error { get; set; }
    }

    /// <summary>
    /// The saved settings; SettingsStore reads and writes exactly these seven properties.
    /// </summary>
    public sealed class AppSettings
    {
        public AppSettings()
        {
            SchemaVersion = 1;
            Target = 32;
        }

        public int SchemaVersion { get; set; }
        public string EndpointId { get; set; }
        public string DeviceName { get; set; }
        public int Target { get; set; }
        public bool Enabled { get; set; }
        public bool StartHidden { get; set; }
        public bool CloseToTray { get; set; }

        public AppSettings Copy() { return (AppSettings)MemberwiseClone(); }
    }
}
