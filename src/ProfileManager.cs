/*
 * Keeps eight device profiles in step with a 224-byte EEPROM image, a per-device registry cache
 * and .ppp files. The image is a 16-byte GUID, three Int32 version numbers, the current profile
 * index and three zero bytes (32 bytes in all), followed by eight 24-byte profile records. Reload
 * fills the collection from the cache when its GUID matches the one in EEPROM, and otherwise from
 * EEPROM itself. When a record's CRC fails, Reload formats the EEPROM. StoreOnDevice writes the
 * image back under a fresh GUID and caches it, and Import and Export move the same image to and
 * from files. Assigning ProfileCollection.Current pushes that profile to the device and raises
 * OnProfileApplied.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.IO.Ports;
using System.Windows.Forms;
using static WeltaNor.PPHID;

namespace WeltaNor
{
    /// <summary>
    /// Owns the EEPROM accessor and the profile collection for one Device, and reloads the
    /// collection whenever the device reports a connection.
    /// </summary>
    public sealed class ProfileManager : IDisposable
    {
        
        /// <summary>
        /// Whole image size: 32 header bytes plus 8 × 24-byte records, so 32 + 192 = 224.
        /// </summary>
        private const int TotalSize = 224;

        #region "Members"
        private bool disposed = false;

        private Device.EEPROM _eeprom;
        private ProfileManager.ProfileCollection _profiles;
        internal Device _ppu;

        #endregion

        public ProfileCollection Profiles
        {
            get { return _profiles; }
        }

        /// <summary>
        /// Formats the first 224 EEPROM bytes, then reloads through the same cache check a
        /// connection uses.
        /// </summary>
        public void RestoreDefaults()
        {
            _eeprom.Format(TotalSize);
            Reload();
        }

        /// <summary>
        /// Writes the image layout: the cache GUID, then the hardware, firmware and software
        /// versions, the current profile's index as one byte, three zero padding bytes and every
        /// profile record. It needs _pc, which only Reload and StoreOnDevice set.
        /// </summary>
        internal void SaveToStream(Stream s)
        {
            s.Write(_pc.guid.ToByteArray(), 0, 16);
            Device.EEPROM.BinaryStream.WriteInt32(_ppu.HwVersion, s);
            Device.EEPROM.BinaryStream.WriteInt32(_ppu.FwVersion, s);
            Device.EEPROM.BinaryStream.WriteInt32(_ppu.SwVersion, s);
            s.WriteByte((byte)Profiles.Current.Index);
            s.WriteByte(0);
            s.WriteByte(0);
            s.WriteByte(0);
            _profiles.SaveToStream(s);
        }

        /// <summary>
        /// Registry cache for the loaded image; its GUID is the one written at the start of the
        /// image.
        /// </summary>
        private CachedProfiles _pc;
        /// <summary>
        /// A cache with a new random GUID is made first so SaveToStream stamps the new image with
        /// it. After the EEPROM write, Save stores the same bytes and reads the GUID back from
        /// their first 16 bytes, so the next Reload finds cache and EEPROM matching.
        /// </summary>
        internal void StoreOnDevice()
        {
            _pc = new CachedProfiles(_ppu);
            var stream = new Device.EEPROM.BinaryStream(TotalSize);
            SaveToStream(stream);
            _eeprom.Write(stream);
            _pc.Save(stream.ToArray());
        }

        /// <summary>
        /// Writes the full image, GUID included, to a file that is created or truncated. It returns
        /// true, and I/O exceptions propagate.
        /// </summary>
        public bool Export(string path)
        {
            using (FileStream io = File.Open(path, FileMode.Create, FileAccess.ReadWrite))
            {
                SaveToStream(io);
                io.Close();
            }
            return true;
        }

        /// <summary>
        /// The dialog caption is the owner window's text plus " - Export". Returns Abort when the
        /// dialog is cancelled or the write reports failure.
        /// </summary>
        public DialogResult Export(IWin32Window owner)
        {
            // prompt user for a destination file
            var caption = owner != null ? Control.FromHandle(owner.Handle).Text : "WeltaNor"; 
            caption = string.Format("{0} - {1}", caption, "Export");
            var dlg = new SaveFileDialog
            {
                Title = caption,
                FileName = "PeakyPokey.ppp",
                DefaultExt = "*.ppp",
                OverwritePrompt = true,
                CheckPathExists = true,
                Filter = "WeltaNor export files (*.ppp)|*.ppp|All files (*.*)|*.*"
            };

            // bail out if user cancels
            if (dlg.ShowDialog(owner) != DialogResult.OK ||
                !Export(dlg.FileName))
                return DialogResult.Abort;

            return DialogResult.OK;
        }

        /// <summary>
        /// Loads a file written by Export and stores it on the device. Returns false and keeps the
        /// earlier profiles when any record's CRC fails.
        /// </summary>
        public bool Import(string path)
        {
            using (FileStream io = File.Open(path, FileMode.Open, FileAccess.Read))
            {
                // The file's GUID is skipped; StoreOnDevice stamps a new one afterwards.
                io.Seek(16, SeekOrigin.Begin);
                // Snapshot of the current image, taken before LoadFromStream clears the
                // collection.
                var before = new MemoryStream();
                SaveToStream(before);
                try{
                    LoadFromStream(io);
                }
                catch(Profile.CRCException)
                {
                    // a damaged file brings back the profiles held before the import
                    before.Seek(16, SeekOrigin.Begin);
                    // LoadFromStream reassigns Current, so restoring also sends the earlier
                    // current profile back to the device.
                    LoadFromStream(before);
                    return false;
                }
                // Only an import whose every record passed its CRC reaches the EEPROM and the
                // registry cache.
                StoreOnDevice();
            }
            return true;
        }

        /// <summary>
        /// Returns Abort if the file dialog is cancelled, if the confirmation is not answered Yes
        /// (No is the default button), or if Import finds a bad CRC.
        /// </summary>
        public DialogResult Import(IWin32Window owner)
        {
            // prompt user for a source file
            var caption = owner != null ? Control.FromHandle(owner.Handle).Text : "WeltaNor"; 
            caption = string.Format("{0} - {1}", caption, "Import");
            var dlg = new OpenFileDialog
            {
                Title = caption,
                DefaultExt = "*.ppp",
                CheckPathExists = true,
                Filter = "WeltaNor export files (*.ppp)|*.ppp|All files (*.*)|*.*"
            };

            // bail out if user cancels or declines to replace the profiles
            if (dlg.ShowDialog(owner) != DialogResult.OK ||
                MessageBox.Show(owner, 
                    "This will replace existing profiles on the device.\n\n" +
                    "Proceed with import?",
                    caption, 
                    MessageBoxButtons.YesNo, 
                    MessageBoxIcon.Exclamation, 
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes ||
                    !Import(dlg.FileName))
                return DialogResult.Abort;

            return DialogResult.OK;
        }

        /// <summary>
        /// Disposing the collection pops any pushed profile states back onto the device. The flag
        /// makes repeat calls, such as the one from the finalizer, do nothing.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            _profiles.Dispose();
            disposed = true;
        }

        ~ProfileManager()
        {
            Dispose();
        }

        internal ProfileManager(Device ppu)
        {
            _ppu = ppu;
            _eeprom = new Device.EEPROM(_ppu);
            _profiles = new ProfileCollection(this);

            // rebuild profile collection when device is connected
            _ppu.OnConnectionChanged += _ppu_OnConnectionChanged;
            // Calls the handler once with the present state so an already connected device loads
            // at once. If the device is disconnected, nothing is read until the event fires.
            _ppu_OnConnectionChanged(null, new ConnectionChangedEventArgs(_ppu.IsConnected, false));
        }

        private void _ppu_OnConnectionChanged(object sender, ConnectionChangedEventArgs e)
        {
            if (!e.IsConnected) return;
            Reload();
        }

        /// <summary>
        /// Loops until all eight records pass their CRC. Each pass rebuilds the cache check against
        /// the EEPROM GUID, so a format made in the previous pass is what gets compared.
        /// </summary>
        internal void Reload()
        {
            for (int n=0;;n++)
            {
                _pc = new CachedProfiles(_ppu, _eeprom);

                Device.EEPROM.BinaryStream stream;
                // On a cache hit the registry bytes are copied into a stream, avoiding a full
                // EEPROM read. On a miss the EEPROM is read and what was read is cached.
                if (_pc.IsCached)
                {
                    stream = new Device.EEPROM.BinaryStream(TotalSize);
                    stream.Write(_pc.Data, 0, TotalSize);
                }
                else
                {
                    stream = _eeprom.Read(TotalSize);
                    _pc.Save(stream.ToArray());
                }

                // Skips the GUID. It also rewinds the cache-filled stream, whose position sits at
                // 224 after the Write.
                stream.Seek(16, SeekOrigin.Begin);
                try{
                    LoadFromStream(stream);
                }
                catch(Profile.CRCException)
                {
                    // The first pass only warns. From the second pass on, Cancel ends the loop
                    // with a PPException and Retry formats again.
                    if (n==0)
                        // first time around - indicate our failure, retry format
                        MessageBox.Show("Your device needs to be re-configured.", "WeltaNor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    else if (MessageBox.Show("Attempt to reconfigure device failed", "WeltaNor", MessageBoxButtons.RetryCancel, MessageBoxIcon.Error) == DialogResult.Cancel)
                        throw new PPException("Reconfiguration failed, please disconnect from USB host and check your hardware");

                    // Formats the EEPROM, caches the formatted image and starts the next pass.
                    _pc.Save(_eeprom.Format(TotalSize).ToArray());
                    continue;
                }
                break;
            }
        }

        /// <summary>
        /// Reads from the stream's current position, which must be just past the GUID. The version
        /// fields are set straight onto the device object.
        /// </summary>
        private void LoadFromStream(Stream s)
        {
            _ppu.HwVersion = Device.EEPROM.BinaryStream.ReadInt32(s);
            _ppu.FwVersion = Device.EEPROM.BinaryStream.ReadInt32(s);
            _ppu.SwVersion = Device.EEPROM.BinaryStream.ReadInt32(s);
            int currentProfile = s.ReadByte();
            s.ReadByte();
            s.ReadByte();
            s.ReadByte();
            // Clear throws a PPException while pushed profile states remain on the stack, so no
            // load can happen during a push.
            _profiles.Clear();
            for(int n=0; n < 8; n++) // profile count is 8 - hard coded to maintain compatibility
            {
                _profiles.Add( new Profile(this, n, s) );
            }
            // An index outside 0..7, such as 255, makes the indexer return null. Current then
            // becomes null and nothing is applied to the device.
            _profiles.Current = _profiles[currentProfile];
        }

        // holds profiles on disk to avoid excessive reads from EEPROM
        private class CachedProfiles
        {
            /// <summary>
            /// The registry value name is the device id, so each device keeps its own cached image.
            /// </summary>
            readonly string _regvaluename;
            private Guid _guid;

            private byte[] _data;

            /// <summary>
            /// Starts with a fresh random GUID and no data; used when a new image is about to be
            /// written.
            /// </summary>
            public CachedProfiles(Device ppu)
            {
                _guid = Guid.NewGuid();
                _regvaluename = ppu.DeviceId;
            }

            /// <summary>
            /// Keeps the registry bytes only when their first 16 bytes equal the GUID read from
            /// EEPROM, and then adopts that GUID. Otherwise the data is dropped and the random GUID
            /// stays.
            /// </summary>
            public CachedProfiles(Device ppu, Device.EEPROM eeprom) : this(ppu)
            {
                Guid deviceGuid = guidFromData(eeprom.Read(16).ToArray());
                _data = Util.WinReg.Current[_regvaluename];
                if (_data != null && deviceGuid.Equals(guidFromData(_data)))
                {
                    _guid = deviceGuid;
                }
                else
                    _data = null;
            }

            /// <summary>
            /// Builds a Guid from the first 16 bytes, so the array must hold at least 16.
            /// </summary>
            private Guid guidFromData(byte[] data)
            {
                byte[] guiddata = new byte[16];
                Buffer.BlockCopy(data, 0, guiddata, 0, 16);
                return new Guid(guiddata);
            }

            public Guid guid { get { return _guid; } }

            public bool IsCached { get { return _data != null; } }

            public byte[] Data { get { return _data; } }

            /// <summary>
            /// Replaces the cached image in memory and in the registry, and takes the GUID from the
            /// image itself.
            /// </summary>
            public void Save(byte[] data)
            {
                _data = data;
                _guid = guidFromData(_data);
                Util.WinReg.Current[_regvaluename] = _data;
            }
        }

        // holds list of profiles, tracks current profile position in the list and handles chains
        public sealed class ProfileCollection : IEnumerable<Profile>, IDisposable
        {
            private ProfileManager _mgr;
            private bool disposed = false;

            #region "Events"
            public delegate void ProfileApplied(object sender, ProfileAppliedEventArgs e);
            public sealed class ProfileAppliedEventArgs
            {
                public readonly DateTime date;
                public readonly Profile profile;
                internal ProfileAppliedEventArgs(Profile profile)
                {
                    this.date = DateTime.Now;
                    this.profile = profile;
                }
            }
            /// <summary>
            /// Raised after each non-null assignment to Current, once the profile has been applied
            /// to the device.
            /// </summary>
            public event ProfileApplied OnProfileApplied;
            #endregion

            #region "Members"

            private List<Profile> _list;
            private Profile _current;
            private Stack<string> _profile_stack;

            #endregion

            public Profile Current 
            { 
                get { return _current; }
                // Null is stored without touching the device. Any other value, even the same
                // profile again, is sent with ApplyProfile, and PopCurrent relies on that.
                set
                {
                    _current = value;
                    if (_current == null)
                        return;
                    _mgr._ppu.ApplyProfile(_current);
                    if (OnProfileApplied != null)
                        OnProfileApplied(this, new ProfileAppliedEventArgs(_current));
                }
            }

            internal void SaveToStream(Stream s)
            {
                foreach(Profile p in _list)
                    p.SaveToStream(s);
            }

            /// <summary>
            /// Saves the current profile's 24-byte record as hex; pairs with PopCurrent.
            /// </summary>
            public void PushCurrent()
            {
                _profile_stack.Push(Current.HexData);
            }

            /// <summary>
            /// Writes the last pushed record into whichever profile is current now, which may not
            /// be the one pushed. It then reassigns Current so the device gets the restored
            /// settings, and throws if the stack is empty.
            /// </summary>
            public void PopCurrent()
            {
                Current.HexData = _profile_stack.Pop();
                Current = Current;
            }

            /// <summary>
            /// Unwinds every push first, so the device ends with the earliest pushed settings, then
            /// drops the list and the stack.
            /// </summary>
            public void Dispose()
            {
                if (disposed) return;
                while (_profile_stack.Count > 0) PopCurrent();
                _profile_stack.Clear();
                _profile_stack = null;
                _list.Clear();
                _list = null;
                disposed = true;
            }

            ~ProfileCollection()
            {
                Dispose();
            }

            internal ProfileCollection(ProfileManager mgr)
            {
                _mgr = mgr;
                _list = new List<Profile>();
                _profile_stack = new Stack<string>();
                // Placeholder current profile with index -1, named "Profile #0". It is set through
                // the field, so nothing is applied to the device before loading.
                _current = new Profile(_mgr, -1);
            }

            internal void Clear()
            {
                if (_profile_stack.Count > 0)
                    throw new PPException("There are items on the stack");
                _list.Clear();
                _current = null;
            }

            #region "IEnumerable implementation"
            IEnumerator<Profile> IEnumerable<Profile>.GetEnumerator()
            {
                return _list.GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return _list.GetEnumerator();
            }
            #endregion

            public int Count
            {
                get { return _list.Count; }
            }

            #region "Item access"
            /// <summary>
            /// Returns null rather than throwing when the index is out of range.
            /// </summary>
            public Profile this[int index]
            {
                get
                {
                    if (index < 0 || index >= Count)
                        return null;
                    return _list[index];
                }
            }

            /// <summary>
            /// Case-insensitive match on Name; returns the first in list order, or null when none
            /// matches.
            /// </summary>
            public Profile this[string name]
            {
                get
                {
                    return _list.Find(p => p.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
                }
            }
            #endregion

            internal void Add(Profile profile)
            {
                _list.Add(profile);
            }
        }

        // represents a profile
        public sealed class Profile
        {
            /// <summary>
            /// Record size: 16 name bytes, 4 mask bytes, a 2-byte divisor and a 2-byte CRC, which
            /// makes 24.
            /// </summary>
            internal const int dataSize = 24;
            private readonly ProfileManager _mgr;
            internal readonly int Index;

            /// <summary>
            /// With a stream, reads the next 24-byte record and throws CRCException on a mismatch.
            /// Without one, builds the defaults for that index.
            /// </summary>
            internal Profile(ProfileManager mgr, int index, Stream s = null)
            {
                _mgr = mgr;
                Index = index;
                if (s != null) {
                    LoadFromStream(s);
                    return;
                }

                // initialize default profile
                Name = string.Format("Profile #{0}", index + 1);
                GpioDirMask = (1<<7)|(1<<6)|(1<<5)|(1<<4)|(1<<3)|(1<<2)|(1<<1)|(1<<0); // inputs
                GpioAltMask = 0; // defaults to GPIO mode
                GpioDefMask = 0; // default OD and 3VT off
                GpioOptMask = 0; // HW flow control and invert TX/RX off;
                // Snaps the default rate to one the divisor can express exactly, so saving and
                // loading give back the same value.
                Baudrate = Device.BaudrateFromDivisor(Device.DivisorFromBaudrate(Device.DefaultBaudrate));
            }

            internal void Apply()
            {
                _mgr.Profiles.Current = this;
            }

            /// <summary>
            /// Writes a 24-byte record at the stream's position. The CRC is computed from the 22
            /// bytes just written, so the stream must also allow seeking back. Characters outside
            /// ASCII in Name are written as '?'.
            /// </summary>
            internal void SaveToStream(Stream s)
            {
                // write 16bytes naame (pad and cut at 16 long)
                char[] charary = Name.PadRight(16,'\0').Substring(0,16).ToCharArray();
                // NUL padding is stripped again by LoadFromStream.
                s.Write(Encoding.ASCII.GetBytes(charary), 0, charary.Length);

                // write GPIO masks
                s.WriteByte(GpioDirMask);
                s.WriteByte(GpioAltMask);
                s.WriteByte(GpioDefMask);
                s.WriteByte(GpioOptMask);

                // write baudrate as divisor
                Device.EEPROM.BinaryStream.WriteInt16(Device.DivisorFromBaudrate(Baudrate), s);

                // calculate and write CRC
                var crc = new Util.CRC(0);
                crc.Consume(s, -22L, 22L);
                Device.EEPROM.BinaryStream.WriteInt16((int)crc.Consume(22), s);
            }

            internal string HexData
            {
                get {
                    // The buffer is fixed at 24 bytes, and the MemoryStream over it cannot grow,
                    // so it holds exactly one record.
                    byte[] buffer = new byte[dataSize];
                    SaveToStream(new MemoryStream(buffer));
                    return Util.ToHex(buffer, false);
                }
                set {
                    // Takes 48 hex digits, which is 24 bytes, and ignores anything after them. A
                    // CRC mismatch throws after the fields have already been read into this
                    // profile.
                    var data = Util.FromHex(value.Substring(0, 48)); // 48 is length of profile dataSizein hex
                    var ms = new MemoryStream(data);
                    ms.Seek(0, SeekOrigin.Begin);
                    LoadFromStream(ms);
                }
            }

            internal void LoadFromStream(Stream s)
            {
                byte[] buffer = new byte[16];
                s.Read(buffer, 0, buffer.Length);
                Name = Encoding.ASCII.GetString(buffer, 0, buffer.Length);
                // The name ends at the first NUL; for example, "Profile #1" is 10 characters
                // followed by 6 NULs. A name filling all 16 bytes has no NUL and is kept whole.
                int len = Name.IndexOf('\0', 0, 16);
                Name = Name.Substring(0, len >= 0 ? len : 16);

                GpioDirMask = (byte)s.ReadByte();
                GpioAltMask = (byte)s.ReadByte();
                GpioDefMask = (byte)s.ReadByte();
                GpioOptMask = (byte)s.ReadByte();
                Baudrate = Device.BaudrateFromDivisor(Device.EEPROM.BinaryStream.ReadInt16(s));

                // calculate CRC
                var crc = new Util.CRC(s, -22, 22, 0);

                crc.Consume(22);

                ushort newCrcValue = crc.UInt16Value;
                int storedCrc = Device.EEPROM.BinaryStream.ReadInt16(s);

                // Comparing the stored CRC with the computed one is the only integrity check a
                // record gets.
                if (storedCrc != newCrcValue)
                    throw new CRCException("Profile CRC does not match");
            }

            public DialogResult Export(string path)
            {
                return Export(null, path);
            }

            /// <summary>
            /// Writes only this profile's 24-byte record, without the 32-byte header that
            /// ProfileManager.Import expects. With a path, the dialog is skipped and that file is
            /// opened directly; without one, the user picks a file, with Name.ppp as the default.
            /// </summary>
            public DialogResult Export(IWin32Window owner, string path = null)
            {
                // prompt user for a destination file
                var dlg = new SaveFileDialog
                {
                    FileName = path ?? Name + ".ppp",
                    Title = string.Format("Export {0}", Name),
                    DefaultExt = "*.ppp",
                    OverwritePrompt = true,
                    CheckPathExists = true,
                };

                // bail out if user cancels; a given path is written without asking
                var rt = path != null ? DialogResult.OK : dlg.ShowDialog(owner);
                if (rt != DialogResult.OK) return rt;

                // open selected file and save to it
                using (Stream s = dlg.OpenFile())
                {
                    SaveToStream(s);
                }
                return rt;
            }

            #region "General profile commands"
            public bool IsCurrent { 
                get { return _mgr.Profiles.Current == this; } 
            }

            /// <summary>
            /// Copies a freshly built default profile of the same index through its hex record.
            /// Only this object changes; nothing is applied to the device or stored.
            /// </summary>
            public void RestoreDefaults()
            {
                HexData = new Profile(_mgr, Index).HexData;
            }
            #endregion

            #region "Profile attributes"

            public string Name { get; set; }
            public byte GpioDirMask { get; set; }
            public byte GpioAltMask { get; set; }
            public byte GpioDefMask { get; set; }
            public byte GpioOptMask { get; set; }
            public int Baudrate { get; set; }
            // Both flags live in the option mask (bit 0 hardware flow control, bit 1 inverted UART
            // logic), so they are saved and loaded with it.
            public bool InvertUartLogic {
                get { return (GpioOptMask & 2) != 0; }
                set { GpioOptMask = (byte)(value ? GpioOptMask | 2 : GpioOptMask & ~2); }
            }
            public bool HwFlowControl {
                get { return (GpioOptMask & 1) != 0; }
                set { GpioOptMask = (byte)(value ? GpioOptMask | 1 : GpioOptMask & ~1); }
            }

            #endregion

            /// <summary>
            /// Raised when a record's stored CRC differs from the computed one; Import and Reload
            /// catch it to restore or reformat.
            /// </summary>
            internal class CRCException : System.Exception
            {
                public CRCException(string message) : base(message) { }
            }
        }
    }
}
