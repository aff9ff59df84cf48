using System;
using System.Collections.Generic;

namespace DorteLor
{
    // What the window reads from and asks of the host; AppHost is the program's one implementation.
    public interface IAppHost
    {
        event Action Changed;
        bool PreviewMode { get; }
        bool LegacyLockRunning { get; }
        IList<DeviceInfo> Devices { get; }
        AppSettings Settings { get; }
        LockStatus Status { get; }
        bool LoginStartup { get; }
        string Notice { get; }
        void RefreshDevices();
        void Apply(DeviceInfo device, int target);
        void Pause();
        void Restore();
        void SavePreferences(bool requestedStartup, bool startHidden, bool closeToTray);
        void Quit();
    }
}
