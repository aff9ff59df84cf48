using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;
using static DorteLor.Tests.TestSupport;

namespace DorteLor.Tests
{
    // The rules and error paths that the jobs rest on.
    public class RuleTests
    {
        [Theory]
        [InlineData("[]")]
        [InlineData("{\"SchemaVersion\":1,\"EndpointId\":null,\"DeviceName\":null,\"Target\":32,\"Enabled\":false,\"StartHidden\":false}")]
        [InlineData("{\"SchemaVersion\":1,\"EndpointId\":null,\"DeviceName\":null,\"Target\":\"45\",\"Enabled\":false,\"StartHidden\":false,\"CloseToTray\":false}")]
        [InlineData("{\"SchemaVersion\":1,\"EndpointId\":\"a\",\"DeviceName\":null,\"Target\":101,\"Enabled\":true,\"StartHidden\":false,\"CloseToTray\":false}")]
        public void SettingsThatDoNotReadLoadDefaultsWithAWarningAndStayUntouched(string text)
        {
            SettingsStore store = new SettingsStore(NewDirectory());
            File.WriteAllText(store.SettingsPath, text);
            AppSettings loaded = store.Load();
            Assert.NotNull(store.Warning);
            Assert.False(loaded.Enabled);
            Assert.Equal(32, loaded.Target);
            Assert.Equal(text, File.ReadAllText(store.SettingsPath));
        }

        [Fact]
        public void SettingsRefuseALockWithoutAnEndpoint()
        {
            SettingsStore store = new SettingsStore(NewDirectory());
            Assert.Throws<InvalidDataException>(() => store.Save(new AppSettings { Enabled = true }));
            Assert.False(File.Exists(store.SettingsPath));
        }

        [Fact]
        public void WhileTheLegacyToolRunsApplyIsRefusedAndASavedLockStartsPaused()
        {
            WriteEndpoints(0.6);
            string directory = NewDirectory();
            new SettingsStore(directory).Save(new AppSettings { EndpointId = Speakers, Target = 45, Enabled = true });
            using (AppHost host = Host(directory, legacyRunning: true))
            {
                Assert.Throws<InvalidOperationException>(() => host.Apply(SpeakersDevice, 45));
                Assert.Contains("旧版", host.Notice);
                Assert.Equal(LockState.Idle, host.Status.State);
                Assert.Equal(0.6, Level(Speakers));
            }
        }

        [Fact]
        public void LoginStartupRefusesAForeignShortcutBothWaysAndTheLegacyShortcut()
        {
            string directory = NewDirectory();
            Startup(directory, "other.exe").SetEnabled(true);
            StartupManager ours = Startup(directory);
            Assert.Throws<IOException>(() => ours.SetEnabled(true));
            Assert.Throws<IOException>(() => ours.SetEnabled(false));
            Assert.True(Startup(directory, "other.exe").Enabled);
            using (AppHost host = Host(directory))
            {
                // The settings saved before the refused change are written back.
                Assert.Throws<IOException>(() => host.SavePreferences(true, true, true));
                Assert.False(new SettingsStore(directory).Load().StartHidden);
            }
            Startup(directory, "other.exe").SetEnabled(false);
            File.WriteAllText(Path.Combine(directory, "startup", "EVDERIA-XuanJing-Volume32.lnk"), "");
            Assert.Throws<IOException>(() => ours.SetEnabled(true));
            Assert.False(File.Exists(ours.ShortcutPath));
        }

        [Fact]
        public void RestoreWithNothingToRestoreIsRefused()
        {
            using (AppHost host = Host(NewDirectory()))
                Assert.Throws<InvalidOperationException>(() => host.Restore());
        }

        [Fact]
        public void ButtonPaletteFollowsItsPrecedence()
        {
            Assert.Equal(SystemColors.Highlight, ActionButton.Colors(true, false, false, true, false, false, true).Fill);
            Assert.Equal(Color.FromArgb(237, 233, 244), ActionButton.Colors(false, false, false, false, true, true, true).Fill);
            Assert.Equal(Theme.Coral, ActionButton.Colors(true, false, false, false, true, true, true).Fill);
            Assert.Equal(Color.FromArgb(248, 245, 254), ActionButton.Colors(true, false, false, false, true, true, false).Fill);
            Assert.Equal(Color.FromArgb(248, 248, 252), ActionButton.Colors(true, false, false, false, false, true, false).Fill);
        }

        [Fact]
        public void ButtonGeometryClampsItsScale()
        {
            Assert.Equal(12, ActionButton.Measure(new Size(200, 60), 144F, Padding.Empty).Radius);
            ActionButton.Geometry tiny = ActionButton.Measure(new Size(1, 1), 96F, new Padding(14, 5, 14, 5));
            Assert.True(tiny.Bounds.Width >= 0 && tiny.Bounds.Height >= 0 && tiny.Text.Width >= 0 && tiny.Text.Height >= 0 && tiny.Focus.Width >= 0);
        }
    }
}
