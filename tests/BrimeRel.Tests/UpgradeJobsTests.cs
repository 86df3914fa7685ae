using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using BrimeRel.Models;
using BrimeRel.Start;
using BrimeRel.ViewModels;
using Plugin.BluetoothLE.Server;
using Xamarin.Forms.Internals;
using Xunit;
using static BrimeRel.Tests.ConnectDeviceTests;

namespace BrimeRel.Tests
{
    /// <summary>Settings → Update: the firmware found on the server or the phone's storage, the main chip flashed
    /// through its bootloader, the BLE chip through Nordic DFU.</summary>
    [Collection("Forms")]
    public class UpgradeJobsTests : IDisposable
    {
        // The console as it left the factory, and the next phone's app (a new process) not in download mode.
        public void Dispose()
        {
            // BeldarioConsole is static and shared by the collection, so every test starts from
            // the 1.5:1 / 1.0 application state.
            BLEService.Instance.SetDownloadMode(false);
            BeldarioConsole.Mode = BeldarioConsole.eMode.Application;
            BeldarioConsole.Versions = "1.5:1";
            BeldarioConsole.NrfVersion = "1.0";
            BeldarioConsole.DamagedFlashFrames = 0;
        }

        // The seeded user on Home, connected, then Settings → Update.
        static UpgradeViewModel OnUpgradePage(Phone phone)
        {
            LogIn(phone);
            Assert.True(Until(phone, Connected));
            phone.Run("tap Settings", "tap Update");
            // The cast throws if Update opened any other page.
            return (UpgradeViewModel)phone.TopPage.BindingContext;
        }

        // Lets the phone run, its clock moved a second at a time, until the condition holds (at most a minute).
        static bool Advancing(Phone phone, Func<bool> condition)
        {
            // At most 60 one-second steps, and none when the condition already holds; the final
            // check counts a condition met on the last step.
            for (int second = 0; second < 60 && !condition(); second++)
            {
                FormsHost.Advance(TimeSpan.FromSeconds(1));
                phone.Settle();
            }
            return condition();
        }

        [Fact]
        public void ServersBleChipOverDfuThenItsMainFirmwareThroughTheBootloaderThenHome()
        {
            using (var phone = new Phone())
            {
                UpgradeViewModel upgrade = OnUpgradePage(phone);
                // Built from Versions "1.5:1" and NrfVersion "1.0".
                Assert.Equal("1.5 (Ble:1.0)", upgrade.CurVersion);
                Assert.Equal(ServerTraduction.GetValue("majdispo") + ": \nfw: 2.0 nrf: 2.0", upgrade.MAJLabel);
                phone.Run("tap beldarioV1.session_start.png");
                Assert.Equal(ServerTraduction.GetValue("upgradeconfirm"), PopupMessage(phone));
                phone.Run("tap OK");

                // The server's BLE package first, over DFU; then the main firmware, which the app keeps on the phone's storage.
                Assert.True(Advancing(phone, () => PopupMessage(phone) == ServerTraduction.GetValue("dfucompleted")));
                Assert.Equal("2.0", BeldarioConsole.NrfVersion);
                // The stored name follows BeldarioFW_<version>_<n>.bin.
                string file = Path.Combine(phone.DataDirectory, "sdcard", "BeldarioFW_2.0_1.bin");
                byte[] image = phone.Server.Store.Firmwares[0].BuildFiles.First(build => build.Filename.EndsWith(".bin")).Bytes;
                Assert.Equal(image, File.ReadAllBytes(file));
                phone.Run("tap OK");
                Assert.True(Advancing(phone, () => PopupMessage(phone) == ServerTraduction.GetValue("asktopressadvertising")));
                phone.Run("tap OK");
                Assert.True(Advancing(phone, () => phone.Find("beldarioV1.session_start.png") != null));
                // A few damaged frames are resent and the flash still completes; ten stop it.
                BeldarioConsole.DamagedFlashFrames = 2; // SetInfos is sent again
                phone.Run("tap beldarioV1.session_start.png", "tap OK");
                Assert.Equal(ServerTraduction.GetValue("switchtobootloader"), PopupMessage(phone));

                // The console restarts with it: Home connects to it at its new version; the file is deleted.
                Assert.True(Advancing(phone, () => phone.TopPage is Views.RealHomePage && Connected()));
                Assert.Equal("2.0:1", BeldarioConsole.Versions);
                Assert.Equal(image, BeldarioConsole.FlashedImage);
                Assert.False(File.Exists(file));
                // The default is true, so this proves false was written.
                Assert.False(Xamarin.Essentials.Preferences.Get("rebootneeded", true));
            }
        }

        [Fact]
        public void BleChipFromStorageOverDfuThenTheMainFirmware()
        {
            using (var phone = new Phone())
            {
                // This sdcard folder under the data directory is the phone's storage.
                string storage = Directory.CreateDirectory(Path.Combine(phone.DataDirectory, "sdcard")).FullName;
                // The zip holds one 1000-byte entry, and its name carries version 2.1.
                using (ZipArchive zip = ZipFile.Open(Path.Combine(storage, "Ble_2.1.zip"), ZipArchiveMode.Create))
                using (Stream entry = zip.CreateEntry("Ble_2.1.bin").Open())
                    entry.Write(new byte[1000]);
                // The image starts with its file name, NUL-terminated (17 bytes), followed by 700
                // zero bytes: 717 in all.
                byte[] image = Encoding.ASCII.GetBytes("BeldarioFW_2.1_7\0").Concat(new byte[700]).ToArray();
                File.WriteAllBytes(Path.Combine(storage, "BeldarioFW_2.1_7.bin"), image);
                // Lacking the second underscore part, this file does not match the pattern.
                File.WriteAllBytes(Path.Combine(storage, "BeldarioFW_9.9.bin"), new byte[64]); // not the pattern: ignored

                // The BLE chip's file found, the update starts: the console restarts as DfuTarg, DFU to completion.
                OnUpgradePage(phone);
                Assert.True(Advancing(phone, () => PopupMessage(phone) == ServerTraduction.GetValue("dfucompleted")));
                Assert.Equal("2.1", BeldarioConsole.NrfVersion);
                // The BLE package is deleted once DFU completes.
                Assert.False(File.Exists(Path.Combine(storage, "Ble_2.1.zip")));

                // Then the main firmware, still pending.
                phone.Run("tap OK");
                Assert.True(Advancing(phone, () => PopupMessage(phone) == ServerTraduction.GetValue("asktopressadvertising")));
                phone.Run("tap OK");
                Assert.True(Advancing(phone, () => phone.Find("beldarioV1.session_start.png") != null));
                phone.Run("tap beldarioV1.session_start.png", "tap OK");
                Assert.True(Advancing(phone, () => BeldarioConsole.Versions == "2.1:1"));
                Assert.Equal(image, BeldarioConsole.FlashedImage);
            }
        }

        [Fact]
        public void ConsoleLeftInItsBootloaderIsFlashedWhenHomeConnects()
        {
            // An update cut short: the console restarts in its bootloader and answers no version.
            BeldarioConsole.Mode = BeldarioConsole.eMode.Bootloader;
            using (var phone = new Phone())
            {
                LogIn(phone);
                Assert.True(Advancing(phone, () => PopupMessage(phone) == ServerTraduction.GetValue("onbtl")));
                phone.Run("tap OK");
                Assert.True(Advancing(phone, () => BeldarioConsole.Versions == "2.0:1"));
            }
        }

        [Fact]
        public void FlashFramesDamagedTooOftenStopTheUpdate()
        {
            using (var phone = new Phone())
            {
                lock (phone.Server.Store)
                    phone.Server.Store.Firmwares[0].BuildFiles.RemoveAll(file => file.Filename.EndsWith(".zip")); // the main firmware alone
                OnUpgradePage(phone);
                // Set after the page opens and before the tap, so only the flash meets the damaged
                // frames.
                BeldarioConsole.DamagedFlashFrames = 10;
                phone.Run("tap beldarioV1.session_start.png", "tap OK");
                Assert.True(Advancing(phone, () => PopupMessage(phone) == ServerTraduction.GetValue("sendfwerror")));
                // A stopped update leaves the console on its old version.
                Assert.Equal("1.5:1", BeldarioConsole.Versions);
            }
        }

        [Fact]
        public void NoNewerFirmwareNoUpdate()
        {
            // Equal to the server's 2.0, so nothing is newer.
            BeldarioConsole.Versions = "2.0:1";
            using (var phone = new Phone())
            {
                UpgradeViewModel upgrade = OnUpgradePage(phone);
                Assert.Equal(ServerTraduction.GetValue("nomaj"), upgrade.MAJLabel);
                Assert.False(upgrade.IsPlayVisible);
            }
        }

        [Fact]
        public void CorruptedDownloadIsRefused()
        {
            using (var phone = new Phone())
            {
                lock (phone.Server.Store)
                    phone.Server.Store.Firmwares[0].BuildFiles.ForEach(file => file.Bytes[100] ^= 0xFF);
                UpgradeViewModel upgrade = OnUpgradePage(phone);
                Assert.Equal(ServerTraduction.GetValue("fwcorrupted"), PopupMessage(phone));
                Assert.Equal(ServerTraduction.GetValue("nomaj"), upgrade.MAJLabel);
                Assert.False(upgrade.IsPlayVisible);
            }
        }
    }
}
