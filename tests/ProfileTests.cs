/*
 * Exercises the profile manager of the bench device: finding profiles by index or name, switching
 * the current one, pushing and popping it around a temporary configuration, exporting and
 * importing all profiles or one, refusing a damaged file, restoring defaults, and recovering from
 * EEPROM damage on reconnect. Both tests use the shared Bed.Device, and offsets into exported
 * files and EEPROM follow the same layout of 32 bytes followed by 24-byte profile records.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace WeltaNor.Tests
{
    public class ProfileTests
    {
        [Fact]
        public void ProfilesSwitchPushPopExportImportAndRestore()
        {
            var d = Bed.Device;
            var profiles = d.ProfileManager.Profiles;
            // The name lookup matches "profile #4" to the profile whose name is "Profile #4";
            // index 8 gives null, one past the eight profiles counted below.
            Assert.Same(profiles[3], profiles["profile #4"]);
            Assert.Null(profiles[8]);
            var applied = new List<string>();
            profiles.OnProfileApplied += (s, e) => applied.Add(e.profile.Name);
            profiles.Current = profiles[3];
            // Making a profile current gives the device that profile's name.
            Assert.Equal("Profile #4", d.Name);
            Assert.True(profiles[3].IsCurrent);

            var dir = Bed.Board.Directions;
            profiles.PushCurrent();
            d.Configure(0x0f);
            Assert.Equal(0x0f, Bed.Board.Directions);
            profiles.PopCurrent();
            Assert.Equal(dir, Bed.Board.Directions);
            // Setting Current, PushCurrent, Configure and PopCurrent together must raise exactly
            // three applied events, all for profile #4.
            Assert.Equal(new[] { "Profile #4", "Profile #4", "Profile #4" }, applied);

            var file = Path.GetTempFileName();
            profiles[5].Name = "Exported";
            profiles[5].InvertUartLogic = true;
            Assert.True(d.ProfileManager.Export(file));
            profiles[5].Name = "Changed";
            Assert.True(d.ProfileManager.Import(file));
            Assert.Equal("Exported", d.ProfileManager.Profiles[5].Name);
            Assert.True(d.ProfileManager.Profiles[5].InvertUartLogic);
            Assert.Equal("Profile #4", d.Name);

            var one = Bed.NewFile("one.ppp");
            Assert.Empty(Bed.Boxes(() => d.ProfileManager.Profiles[5].Export(one), one));
            // A single exported profile takes 24 bytes, the record size used in the offsets here
            // and in the next test.
            Assert.Equal(24, new FileInfo(one).Length);

            var damaged = Bed.NewFile("damaged.ppp");
            var bytes = File.ReadAllBytes(file);
            // 32 + 3 * 24 + 3 = 107 flips one byte inside the record at index 3, so the import
            // must fail.
            bytes[32 + 3 * 24 + 3] ^= 0xff;
            File.WriteAllBytes(damaged, bytes);
            profiles[5].Name = "Kept";
            // The first 224 EEPROM bytes read before the refused import must be unchanged after
            // it, as must the profile count, names and current profile.
            var eeprom = new Device.EEPROM(d).Read(224).ToArray();
            Assert.False(d.ProfileManager.Import(damaged));
            Assert.Equal(8, profiles.Count);
            Assert.Equal("Kept", profiles[5].Name);
            Assert.Equal("Profile #4", d.Name);
            Assert.Equal(eeprom, new Device.EEPROM(d).Read(224).ToArray());

            d.ProfileManager.Profiles[5].RestoreDefaults();
            Assert.Equal("Profile #6", d.ProfileManager.Profiles[5].Name);
            d.ProfileManager.Profiles[2].Name = "Gone";
            // The manager-wide restore resets every name and makes profile #1 current again.
            d.ProfileManager.RestoreDefaults();
            Assert.Equal("Profile #3", d.ProfileManager.Profiles[2].Name);
            Assert.Equal("Profile #1", d.Name);
        }

        [Fact]
        public void DamagedProfileIsFoundByItsCrcAndTheBoardFormattedAgain()
        {
            var d = Bed.Device;
            d.ProfileManager.Profiles[2].Name = "Damaged";
            d.ProfileManager.StoreOnDevice();
            var guid = new Device.EEPROM(d).Read(1).ReadByte();
            // Writing the bitwise complement of the first stored byte ensures the value differs
            // from what was there.
            Bed.Board.WriteEeprom(0, (byte)~guid);
            // Overwrites one byte inside the record at index 2, the profile renamed "Damaged"
            // above.
            Bed.Board.WriteEeprom(32 + 2 * 24 + 3, (byte)'X');

            var boxes = Bed.Boxes(() =>
            {
                d.Disconnect();
                // Waits for the reconnection; the only box expected on the way is the
                // re-configuration message, answered with "OK".
                Bed.Until(() => d.IsConnected);
            }, "OK");
            Assert.Equal(new[] { "Your device needs to be re-configured." }, boxes);
            Assert.Equal("Profile #3", d.ProfileManager.Profiles[2].Name);
        }
    }
}
