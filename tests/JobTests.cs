using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;
using static DorteLor.Tests.TestSupport;

namespace DorteLor.Tests
{
    // One short test for each job, through the program's own classes as Program joins them.
    public class JobTests
    {
        [Fact]
        public void ListPrintsTheEndpointsAsJson()
        {
            WriteEndpoints(0.6, speakersActive: false);
            ProcessStartInfo start = new ProcessStartInfo(typeof(Program).Assembly.Location, "--list")
            { UseShellExecute = false, RedirectStandardOutput = true };
            List<DeviceInfo> devices;
            using (Process list = Process.Start(start))
            {
                // Plain UTF-8 JSON, read as bytes: no byte order mark before the opening bracket.
                MemoryStream bytes = new MemoryStream();
                list.StandardOutput.BaseStream.CopyTo(bytes);
                string output = Encoding.UTF8.GetString(bytes.ToArray());
                Assert.StartsWith("[", output);
                devices = new JavaScriptSerializer().Deserialize<List<DeviceInfo>>(output);
                list.WaitForExit();
                Assert.Equal(0, list.ExitCode);
            }
            Assert.Equal(new[] { Speakers, Headphones }, devices.Select(device => device.Id));
            Assert.False(devices[0].Active);
            Assert.Equal(25, devices[1].Volume);
        }

        [Fact]
        public void ApplyLocksTheEndpointAtTheTargetAndSavesIt()
        {
            WriteEndpoints(0.6);
            string directory = NewDirectory();
            using (AppHost host = Host(directory))
            {
                host.Apply(SpeakersDevice, 45);
                WaitFor(() => host.Status.State == LockState.Locked);
                Assert.True(host.Status.Enabled);
                Assert.Equal(45, host.Status.Current);
                Assert.Equal(0.45, Level(Speakers));
            }
            AppSettings saved = new SettingsStore(directory).Load();
            Assert.Equal(Speakers, saved.EndpointId);
            Assert.Equal(45, saved.Target);
            Assert.True(saved.Enabled);
        }

        [Fact]
        public void TheLockSetsBackAnOutsideChangeAndCountsIt()
        {
            WriteEndpoints(0.6);
            using (AppHost host = Host(NewDirectory()))
            {
                host.Apply(SpeakersDevice, 45);
                WaitFor(() => host.Status.State == LockState.Locked);
                WriteEndpoints(0.7);
                WaitFor(() => host.Status.Corrections == 1);
                Assert.Equal(0.45, Level(Speakers));
                Assert.Equal(0.25, Level(Headphones));
            }
        }

        [Fact]
        public void ASavedLockWaitsForItsInactiveEndpointAndLocksWhenItReturns()
        {
            string directory = NewDirectory();
            new SettingsStore(directory).Save(new AppSettings { EndpointId = Speakers, DeviceName = "扬声器", Target = 45, Enabled = true });
            WriteEndpoints(0.6, speakersActive: false);
            using (AppHost host = Host(directory))
            {
                WaitFor(() => host.Status.State == LockState.WaitingDevice);
                Assert.True(host.Status.Enabled);
                WriteEndpoints(0.2);
                WaitFor(() => host.Status.State == LockState.Locked);
                Assert.Equal(0.45, Level(Speakers));
                Assert.Equal(0.25, Level(Headphones));
            }
        }

        [Fact]
        public void PauseStopsTheCorrectionsAndPauseAgainResumes()
        {
            WriteEndpoints(0.6);
            string directory = NewDirectory();
            using (AppHost host = Host(directory))
            {
                host.Apply(SpeakersDevice, 45);
                WaitFor(() => host.Status.State == LockState.Locked);
                host.Pause();
                Assert.Equal(LockState.Paused, host.Status.State);
                Assert.False(new SettingsStore(directory).Load().Enabled);
                WriteEndpoints(0.7);
                Thread.Sleep(1500);
                Assert.Equal(0.7, Level(Speakers));
                host.Pause();
                WaitFor(() => host.Status.State == LockState.Locked && Level(Speakers) == 0.45);
                Assert.True(new SettingsStore(directory).Load().Enabled);
            }
        }

        [Fact]
        public void RestorePutsBackTheVolumeFromBeforeTheFirstLock()
        {
            WriteEndpoints(0.6);
            using (AppHost host = Host(NewDirectory()))
            {
                host.Apply(SpeakersDevice, 45);
                WaitFor(() => host.Status.State == LockState.Locked);
                host.Apply(SpeakersDevice, 50);
                WaitFor(() => host.Status.State == LockState.Locked && host.Status.Target == 50);
                host.Restore();
                Assert.Equal(LockState.Restored, host.Status.State);
                Assert.False(host.Status.CanRestore);
                Assert.Equal(0.6, Level(Speakers));
            }
        }

        [Fact]
        public void PreferencesSaveTheWindowChoicesAndTheLoginShortcut()
        {
            string directory = NewDirectory();
            using (AppHost host = Host(directory))
            {
                host.SavePreferences(true, true, true);
                AppSettings saved = new SettingsStore(directory).Load();
                Assert.True(saved.StartHidden && saved.CloseToTray);
                Assert.True(Startup(directory).Enabled);
                host.SavePreferences(false, true, true);
                Assert.False(File.Exists(Startup(directory).ShortcutPath));
                Assert.Single(Directory.GetFiles(directory, "startup-disabled-*.lnk"));
            }
        }

        [Fact]
        public void PreviewRefusesEveryWriteAndSavesNothing()
        {
            WriteEndpoints(0.6);
            string directory = NewDirectory();
            using (AppHost host = Host(directory, preview: true))
            {
                Assert.Throws<InvalidOperationException>(() => host.Apply(SpeakersDevice, 45));
                Assert.Throws<InvalidOperationException>(() => host.Pause());
                Assert.Throws<InvalidOperationException>(() => host.Restore());
                Assert.Throws<InvalidOperationException>(() => host.SavePreferences(true, true, true));
            }
            Assert.Empty(Directory.GetFiles(directory, "*", SearchOption.AllDirectories));
            Assert.Equal(0.6, Level(Speakers));
        }

        [Fact]
        public void TheWindowAppliesTheChosenDeviceAndTypedTargetThroughItsApplyButton()
        {
            WriteEndpoints(0.6);
            using (AppHost host = Host(NewDirectory()))
            using (MainForm form = new MainForm(host, () => { }))
            {
                form.Show();
                ComboBox devices = (ComboBox)form.Controls.Find("deviceCombo", true)[0];
                NumericUpDown target = (NumericUpDown)form.Controls.Find("targetInput", true)[0];
                Button apply = (Button)form.Controls.Find("applyButton", true)[0];
                WaitFor(() => { Application.DoEvents(); return devices.Items.Count == 3; });
                devices.SelectedIndex = 1;
                target.Focus();
                target.Text = "150";
                apply.Focus();
                // Focus leaving the box keeps what was typed rather than clamping it to 100.
                Assert.Equal("150", target.Text);
                apply.PerformClick();
                Assert.Equal("请输入 0–100 的整数", form.Controls.Find("draftHint", true)[0].Text);
                Assert.False(host.Settings.Enabled);
                target.Text = "45";
                apply.PerformClick();
                WaitFor(() => { Application.DoEvents(); return host.Status.State == LockState.Locked; });
                Assert.Equal(Speakers, host.Settings.EndpointId);
                Assert.Equal(0.45, Level(Speakers));
            }
        }
    }
}
