/*
 * Manages exclusive access to one HID device matched by vendor and product ID, reserving it across
 * processes with a named semaphore keyed on the device path. Opening walks the enumerated devices,
 * reserves the first one it can, opens it exclusively, and raises OnConnectionChanged only when
 * the connected state flips. An unexpected loss, such as a read/write failure, Disconnect or a
 * failed initial open, closes the handle but keeps the reservation and starts a timer that retries
 * every 200 ms until a device opens. Public entry points and the timer serialize on _sync, and
 * Dispose tears everything down once.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.Management; //System.Management.dll

namespace WeltaNor {
  public abstract class PPHID : IDisposable {

    /// <summary>
    /// Set exactly once by Dispose's CompareExchange; the reconnection tick checks it so it does
    /// not reopen after disposal.
    /// </summary>
    protected Object disposed; // = null until object is disposed;

    protected readonly int _packetsize;

    public delegate void ConnectionChanged(object sender, ConnectionChangedEventArgs e);
    public sealed class ConnectionChangedEventArgs : EventArgs {
      public readonly DateTime Date;
      public readonly bool IsConnected;
      public readonly bool IsSurprise;

      internal ConnectionChangedEventArgs(bool conn, bool surprise) {
        this.Date = DateTime.Now;
        this.IsConnected = conn;
        this.IsSurprise = surprise;
      }
    }

    public event ConnectionChanged OnConnectionChanged;

    private int _vid;
    private int _pid;
    internal object _sync = new object();

    private HIDDevice _device;
    private string _device_id;
    private Semaphore _device_lock;
    private System.Threading.Timer _conn_timer;

    /// <summary>
    /// Starts at -1 so the first notification always fires, since a real status is only 0 or 1.
    /// </summary>
    private int _priorstatus = -1;

    /// <summary>
    /// Opens with surprise=true, so if no device is available the timer starts polling right away:
    /// first after 500 ms, then every 200 ms.
    /// </summary>
    internal PPHID(int vid, int pid, int packetsize) {
      this._vid = vid;
      this._pid = pid;
      this._packetsize = packetsize;
      this._conn_timer = new System.Threading.Timer(reconnectionTimer);

      _openDevice(true);

      Application.ApplicationExit += new EventHandler(Application_ApplicationExit);
    }

    public string DeviceId {
      get { return this._device_id; }
    }

    void Application_ApplicationExit(object sender, EventArgs e) {
      Dispose();
    }

    /// <summary>
    /// Returns false at once if a device is already open. Once _device_id is set, _lockDevice
    /// accepts only that same path, so later opens stay pinned to the reserved device.
    /// </summary>
    private bool _openDevice(bool surprise) {
      if (this._device != null)
        return false;

      HIDDevice.DeviceInfoList list = HIDDevice.EnumerateDevices(_vid, _pid);
      foreach (HIDDevice.DeviceInfo di in list) {
        if (_lockDevice(di)) {
	  try {
	    _device = new HIDDevice(di, HIDDevice.OpenMode.Exclusive | HIDDevice.OpenMode.Overlapped);
          } catch { continue; }
	  _notifyConnectionStatus(surprise);
          _device.OnReadWriteFailed += new EventHandler(_device_OnReadWriteFailed);
          return true;
	}
      }

      // Nothing opened: with surprise the reservation is kept and polling is armed; otherwise the
      // reservation is released and no retry happens.
      _closeDevice(surprise);
      return false;
    }

    /// <summary>
    /// Runs the surprise close, so a failing device is retried by the timer instead of being given
    /// up.
    /// </summary>
    private void _device_OnReadWriteFailed(object sender, EventArgs e) {
      lock (_sync) {
        _closeDevice(true);
      }
    }

    private string MakeDeviceId(HIDDevice.DeviceInfo di) {
      // Hex of the path's ASCII bytes, safe to embed in the semaphore name so every process
      // derives the same name for the same device.
      return Util.ToHex(System.Text.Encoding.ASCII.GetBytes(di.Path), false);
    }

    private bool _lockDevice(HIDDevice.DeviceInfo di) {
      try {
        string id = MakeDeviceId(di);

        if (_device_id != null)
          return _device_id.Equals(id);

        bool first;
        // Created with count 0, so the creating process holds the reservation. If the name already
        // exists, WaitOne waits up to 100 ms for its holder to release it.
        _device_lock = new Semaphore(0, 1, String.Format("pp_devicelock-{0}", id), out first);
        if (first)
          _device_id = id;
        else
          if ((_device_lock != null) && (_device_lock.WaitOne(100)))
          _device_id = id;
          else {
            // The reservation is another's: its semaphore is let go, never released.
            _device_lock.Close();
            _device_lock = null;
          }

        return (_device_id != null);
      } catch { return false; }
    }

    public virtual void Dispose() {
      // Only the first caller among Dispose, the finalizer and ApplicationExit passes this check.
      if (Interlocked.CompareExchange(ref disposed, new object(), null) != null) return;

      Application.ApplicationExit -= new EventHandler(Application_ApplicationExit);
      // Under the lock, so a reconnection tick past its disposed check still finds its timer.
      lock (_sync) {
        if (_conn_timer != null) {
          _conn_timer.Dispose();
          _conn_timer = null;
        }

        if (_device != null) {
          _device.Dispose();
          _device = null;
        }

        _unlockDevice();
      }
    }

    ~PPHID() {
      this.Dispose();
    }

    /// <summary>
    /// A surprise close keeps the reservation, reports the disconnect and re-arms polling. A plain
    /// close only releases the reservation and reports nothing.
    /// </summary>
    private void _closeDevice(bool surprise) {
      if (_device != null) {
        _device.Dispose();
        _device = null;
      }

      if (!surprise) {
        _unlockDevice();
      } else {
        _notifyConnectionStatus(true);
        _conn_timer.Change(500, 200);
      }
    }

    private void _notifyConnectionStatus(bool surprise) {
      bool conn = this.IsConnected;
      int status = conn ? 1 : 0;
      if (status != _priorstatus) {
        _priorstatus = status;
        OnConnectionChanged?.Invoke(this, new ConnectionChangedEventArgs(conn, surprise));
      }
    }

    private void _unlockDevice() {
      if (_device_lock != null) {
        // Release restores the count to 1 so another process's WaitOne can take the device.
        // Clearing _device_id lets the next open pick any path.
        _device_lock.Release();
        _device_lock.Close();
        _device_lock.Dispose();
        _device_lock = null;
        _device_id = null;
      }
    }

    /// <summary>
    /// Uses the surprise path, so the timer reconnects on its own shortly afterward.
    /// </summary>
    public virtual void Disconnect() {
      lock (_sync) {
        if (this.IsConnected) {
          _closeDevice(true);
        }
      }
    }

    /// <summary>
    /// The non-surprise open: a failure releases the reservation and starts no polling.
    /// </summary>
    public virtual bool Connect() {
      lock (_sync) {
        return _openDevice(false);
      }
    }

    private void reconnectionTimer(Object nil) {
      lock (_sync) {
        if (disposed != null)
          return;
        if (_openDevice(true))
          _conn_timer.Change(Timeout.Infinite, Timeout.Infinite);
      }
    }

    /// <summary>
    /// Silently drops the packet while disconnected.
    /// </summary>
    internal void Write(byte[] pkt) {
      lock (_sync) {
        if (this.IsConnected)
          _device.Write(pkt);
      }
    }

    internal void Read(byte[] pkt) {
      lock (_sync) {
        if (this.IsConnected)
          _device.Read(pkt);
      }
    }

    public bool IsConnected {
      get {
        // Monitor locks are re-entrant, so this is safe from methods already holding _sync.
        lock (_sync) {
	  return _device != null;
        }
      }
    }
  }
}
