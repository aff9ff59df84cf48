using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace DorteLor
{
    // A plain stand-in for the Windows audio endpoint service, built where the build is not for
    // Windows. Its render endpoints live in endpoints.json beside the exe, an array of
    // {id, name, active, level (0–1), muted}. Volume writes go to that file and notify the
    // endpoint's listeners with the writer's context; an outside edit of the file (a level, a
    // mute, an endpoint turned inactive) is noticed within about half a second and notifies with
    // a context of its own. Calls on an endpoint that is not active fail as Windows' do.
    internal sealed class MMDeviceEnumerator : IMMDeviceEnumerator
    {
        private const int DeviceInvalidated = unchecked((int)0x88890004);
        private static readonly object gate = new object();
        private static readonly List<Listener> listeners = new List<Listener>();
        private static List<Dictionary<string, object>> endpoints = new List<Dictionary<string, object>>();
        private static string seen;
        private static Timer watch;

        internal static string FilePath { get { return Path.Combine(Path.GetDirectoryName(typeof(MMDeviceEnumerator).Assembly.Location), "endpoints.json"); } }

        public void EnumAudioEndpoints(int dataFlow, int stateMask, out IMMDeviceCollection devices)
        {
            Sync();
            lock (gate)
                devices = new Collection(endpoints.Where(item => (((bool)item["active"] ? 1 : 8) & stateMask) != 0)
                    .Select(item => (string)item["id"]).ToList());
        }

        /// <summary>
        /// Reads the file when its text has changed and notifies the listeners of every endpoint
        /// whose level, mute or state changed. A file that does not read keeps the last state.
        /// </summary>
        private static void Sync()
        {
            List<Listener> notify = new List<Listener>();
            lock (gate)
            {
                string text;
                List<Dictionary<string, object>> read;
                try
                {
                    text = File.ReadAllText(FilePath, Encoding.UTF8);
                    if (text == seen) return;
                    read = new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(text);
                    foreach (Dictionary<string, object> item in read)
                    {
                        item["level"] = Convert.ToSingle(item["level"]);
                        if (!(item["id"] is string) || !(item["active"] is bool) || !(item["muted"] is bool)) throw new InvalidDataException();
                    }
                }
                catch (Exception) { return; }
                foreach (Dictionary<string, object> item in read)
                {
                    Dictionary<string, object> before = endpoints.FirstOrDefault(old => (string)old["id"] == (string)item["id"]);
                    if (before == null || !before["level"].Equals(item["level"]) || !before["muted"].Equals(item["muted"]) || !before["active"].Equals(item["active"]))
                        notify.AddRange(listeners.Where(listener => listener.Id == (string)item["id"]));
                }
                seen = text; endpoints = read;
            }
            Guid outside = Guid.NewGuid();
            foreach (Listener listener in notify) listener.Notify(outside);
        }

        private static Dictionary<string, object> Find(string id)
        {
            Dictionary<string, object> item = endpoints.FirstOrDefault(candidate => (string)candidate["id"] == id);
            if (item == null || !(bool)item["active"]) throw new COMException("音频设备已失效。", DeviceInvalidated);
            return item;
        }

        private sealed class Listener
        {
            internal string Id;
            internal IAudioVolumeNotification Notification;

            internal void Notify(Guid context)
            {
                float level = 0F; bool muted = false;
                lock (gate)
                {
                    Dictionary<string, object> item = endpoints.FirstOrDefault(candidate => (string)candidate["id"] == Id);
                    if (item != null) { level = (float)item["level"]; muted = (bool)item["muted"]; }
                }
                // AUDIO_VOLUME_NOTIFICATION_DATA: context, muted, master level, one channel and
                // its level.
                IntPtr data = Marshal.AllocHGlobal(32);
                try
                {
                    Marshal.StructureToPtr(context, data, false);
                    Marshal.WriteInt32(data, 16, muted ? 1 : 0);
                    Marshal.WriteInt32(data, 20, BitConverter.ToInt32(BitConverter.GetBytes(level), 0));
                    Marshal.WriteInt32(data, 24, 1);
                    Marshal.WriteInt32(data, 28, BitConverter.ToInt32(BitConverter.GetBytes(level), 0));
                    Notification.OnNotify(data);
                }
                finally { Marshal.FreeHGlobal(data); }
            }
        }

        private sealed class Collection : IMMDeviceCollection
        {
            private readonly List<string> ids;
            internal Collection(List<string> list) { ids = list; }
            public void GetCount(out uint count) { count = (uint)ids.Count; }
            public void Item(uint index, out IMMDevice device) { device = new Device(ids[(int)index]); }
        }

        private sealed class Device : IMMDevice
        {
            private readonly string id;
            internal Device(string value) { id = value; }

            public void Activate(ref Guid iid, int classContext, IntPtr activationParameters, out object activated)
            {
                lock (gate) Find(id);
                activated = new Volume(id);
            }

            public void OpenPropertyStore(int access, out IPropertyStore store) { store = new Properties(id); }
            public void GetId(out string value) { value = id; }

            public void GetState(out uint state)
            {
                lock (gate) state = endpoints.Any(item => (string)item["id"] == id && (bool)item["active"]) ? 1u : 8u;
            }
        }

        private sealed class Properties : IPropertyStore
        {
            private readonly string id;
            internal Properties(string value) { id = value; }
            public void GetCount(out uint count) { throw new NotSupportedException(); }
            public void GetAt(uint index, out PropertyKey key) { throw new NotSupportedException(); }

            // Only the friendly name is kept; the caller frees the string.
            public void GetValue(ref PropertyKey key, out PropVariant value)
            {
                value = new PropVariant();
                lock (gate)
                {
                    Dictionary<string, object> item = endpoints.FirstOrDefault(candidate => (string)candidate["id"] == id);
                    if (key.Id != 14 || item == null || !(item["name"] is string)) return;
                    value.Type = 31; value.Pointer = Marshal.StringToCoTaskMemUni((string)item["name"]);
                }
            }
        }

        private sealed class Volume : IAudioEndpointVolume
        {
            private readonly string id;
            internal Volume(string value) { id = value; }

            public void RegisterControlChangeNotify(IAudioVolumeNotification notification)
            {
                lock (gate)
                {
                    listeners.Add(new Listener { Id = id, Notification = notification });
                    if (watch == null) watch = new Timer(_ => Sync(), null, 500, 500);
                }
            }

            public void UnregisterControlChangeNotify(IAudioVolumeNotification notification)
            {
                lock (gate) listeners.RemoveAll(listener => listener.Notification == notification);
            }

            public void SetMasterVolumeLevelScalar(float level, ref Guid context)
            {
                Sync();
                List<Listener> notify;
                lock (gate)
                {
                    Find(id)["level"] = (float)Math.Round(level, 4);
                    StringBuilder text = new StringBuilder("[\n");
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    for (int index = 0; index < endpoints.Count; index++)
                        text.Append("  ").Append(serializer.Serialize(endpoints[index])).Append(index + 1 < endpoints.Count ? ",\n" : "\n");
                    seen = text.Append("]\n").ToString();
                    File.WriteAllText(FilePath, seen, new UTF8Encoding(false));
                    notify = listeners.Where(listener => listener.Id == id).ToList();
                }
                foreach (Listener listener in notify) listener.Notify(context);
            }

            public void GetMasterVolumeLevelScalar(out float level) { Sync(); lock (gate) level = (float)Find(id)["level"]; }
            public void GetMute(out bool muted) { Sync(); lock (gate) muted = (bool)Find(id)["muted"]; }
            public void GetChannelCount(out uint count) { throw new NotSupportedException(); }
            public void SetMasterVolumeLevel(float decibels, ref Guid context) { throw new NotSupportedException(); }
            public void GetMasterVolumeLevel(out float decibels) { throw new NotSupportedException(); }
            public void SetChannelVolumeLevel(uint channel, float decibels, ref Guid context) { throw new NotSupportedException(); }
            public void SetChannelVolumeLevelScalar(uint channel, float level, ref Guid context) { throw new NotSupportedException(); }
            public void GetChannelVolumeLevel(uint channel, out float decibels) { throw new NotSupportedException(); }
            public void GetChannelVolumeLevelScalar(uint channel, out float level) { throw new NotSupportedException(); }
            public void SetMute(bool muted, ref Guid context) { throw new NotSupportedException(); }
        }
    }
}
