/*
 * Checks that shell handlers are written to and read from the current user's registry. It covers
 * the magnet protocol, restoring another program's backed-up handler, the torrent extension and an
 * Explorer override of it, the container extensions and protocols, and auto-run. The constructor
 * makes sure the classes key exists, and Dispose deletes the classes and Microsoft subtrees, so
 * each test starts with no associations.
 */
using System;
using FileAssociations;
using Microsoft.Win32;
using Torvobex;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Shell associations in Mono's registry, which lies in the tests' own home; the keys go
    /// after each test.
    /// </summary>
    public class RegistrarTests : IDisposable
    {
        /// <summary>
        /// The command expected for a handler: the quoted assembly path followed by a quoted %1 for
        /// the opened link.
        /// </summary>
        private static readonly string Command = "\"" + typeof(ProtocolRegistrar).Assembly.Location + "\" \"%1\"";

        public RegistrarTests()
        {
            TestHost.Ready();
            Registry.CurrentUser.CreateSubKey(@"Software\Classes").Close();
        }

        public void Dispose()
        {
            // Passing false means a missing subtree is not an error.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft", false);
        }

        private static string MagnetCommand()
        {
            // Reads the default value of the open command key, or null when the key is missing.
            return (string)Registry.GetValue(@"HKEY_CURRENT_USER\Software\Classes\magnet\shell\open\command", "", null);
        }

        [Fact]
        public void MagnetHandlerIsRegistered()
        {
            Assert.False(ProtocolRegistrar.IsMagnetRegistered());
            Assert.False(ProtocolRegistrar.HasMagnetCommand());

            Assert.True(ProtocolRegistrar.RegisterMagnetHandler());

            Assert.True(ProtocolRegistrar.IsMagnetRegistered());
            Assert.True(ProtocolRegistrar.HasMagnetCommand());
            Assert.Equal(Command, MagnetCommand());
        }

        [Fact]
        public void OtherProgramsMagnetCommandComesBack()
        {
            // Another program's command is put in place and backed up before registering.
            // Restoring must then bring back that exact string and leave the handler counted as
            // not registered to this program.
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\Classes\magnet\shell\open\command", "", "other \"%1\"");
            ProtocolRegistrar.BackupMagnetHandler();
            ProtocolRegistrar.RegisterMagnetHandler();

            ProtocolRegistrar.RestoreMagnetHandler();

            Assert.Equal("other \"%1\"", MagnetCommand());
            Assert.False(ProtocolRegistrar.IsMagnetRegistered());
        }

        [Fact]
        public void TorrentHandlerIsRegisteredUntilExplorerOverridesIt()
        {
            Assert.True(ProtocolRegistrar.RegisterTorrentHandler());
            Assert.True(ProtocolRegistrar.IsTorrentRegistered());

            // An Explorer FileExts choice naming another application makes the torrent check fail,
            // even though the class is still registered.
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.torrent", "Application", "other.exe");

            Assert.False(ProtocolRegistrar.IsTorrentRegistered());
        }

        [Fact]
        public void ContainerHandlersAreRegistered()
        {
            ProtocolRegistrar.RegisterContainerHandlers();

            foreach (string extension in new[] { "dlc", "rsdf", "ccf" })
            {
                Assert.True(ProtocolRegistrar.IsExtensionRegistered(extension));
            }
            foreach (string protocol in new[] { "dlc", "jd", "jdlist" })
            {
                Assert.True(ProtocolRegistrar.IsDlcHandlerRegistered(protocol));
            }
            // Registering the container handlers must also turn on the TakeDLC setting.
            Assert.True(TheConfig.Instance.Config.GetBool("TakeDLC"));
        }

        [Fact]
        public void AutoRunIsEnabledAndDisabled()
        {
            Assert.True(ProtocolRegistrar.EnableAutoRun());
            Assert.True(ProtocolRegistrar.IsAutoRunEnabled());

            Assert.True(ProtocolRegistrar.DisableAutoRun());
            Assert.False(ProtocolRegistrar.IsAutoRunEnabled());
        }
    }
}
