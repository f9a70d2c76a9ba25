	/*
	 * Wraps a periodic winmm multimedia timer that calls a TickHandler every Period milliseconds.
	 * Start registers the callback with timeSetEvent and Stop kills it with timeKillEvent. The
	 * Period setter restarts a running timer so the new value takes effect. The callback runs on a
	 * thread owned by winmm and passes each tick on only while the timer is marked running and not
	 * disposed. Device timer limits are read once into Caps when the class is first used.
	 */
	using System;
	using System.Windows.Forms;
	using System.Runtime.InteropServices;
	using Microsoft.Win32;
	using System.Security;
	using System.Security.Principal;
	
	namespace WeltaNor
	{
	   internal class Win32Timer : IDisposable {
	
	      private const int    TIMERR_NOERROR = 0;
	      private const int    TIME_PERIODIC = 1;
	      private const int    TIME_KILL_SYNCHRONOUS = 256;
	      private const int    Accuracy = 0;
	      public static TimerCaps Caps = _getcaps();
	      
	      // Public interface
	      public Win32Timer(TickHandler tickhandler, int period)
	      {
	         // The delegate is kept in a field so it stays reachable while winmm holds a pointer
	         // to it; if it were collected, winmm would call freed code.
	         _timeproc = new TimeProc(TimerPeriodicEventCallback);
	         _period = period;
	         _tickhandler = tickhandler;
	      }
	
	      // Will throw PPException on error
	      public void Start()
	      {
	         // A running timer is killed first, so a second Start leaves no timer firing unseen.
	         Stop();
	         try {
			 	// A period of zero leaves the timer stopped, so IsRunning stays false and a later
			 	// Stop does nothing.
			 	if (_period == 0) {
					return;
				}
	            _timerId = timeSetEvent(_period, 10, _timeproc, 0, Win32Timer.TIME_PERIODIC);
	            if (_timerId == 0) {
	               throw new PPException("Win32 call to timeSetEvent failed");         
	            }
	         }
	         catch (Exception ex)
	         {
	            // The failure thrown just above is also caught here, so callers get it wrapped
	            // inside this exception.
	            throw new PPException("Unable to start internal timer", ex);
	         }
	
	         _running = true;
	      }
	
	      public void Stop()
	      {
			 if (!IsRunning) {
				 return;
			 }
	         // The flag is cleared before the kill, so ticks arriving in between skip the handler.
	         _running = false;
	         timeKillEvent(_timerId);         
	      }
	   
	      public bool IsRunning {get {return _running;}}
	
	      public int Period {
			  get {return _period;}
			  set {
				  if (value < 0 || value > Win32Timer.Caps.periodMax) {
					  throw new ArgumentOutOfRangeException("Period", value, "Period out of range.");
				  }
				  _period = value;
				  if (IsRunning) {
					  Stop();
					  Start();
				  }
			  }
		  }
		  
		  public class Win32TimerEventArgs : EventArgs {}
		  public delegate void TickHandler (Win32Timer sender, Win32Timer.Win32TimerEventArgs e);
		  
	      // Clean exit
	      public void Dispose()
	      {
	         if (disposed)
	            return;
	
	         Stop();
	         
	         disposed = true;
	      }
	   
	      // Destructor - cleanup, if you skipped the Stop method...
	      ~Win32Timer()
	      {
	         Dispose();
	      }
	
	      private volatile int    _timerId;
	      private volatile int    _period;
	      private volatile bool   _running;
	      private Win32TimerEventArgs _eventargs = new Win32TimerEventArgs();
	      private TimeProc _timeproc;
	      private TickHandler _tickhandler;
	
	      private delegate void TimeProc (int id, int msg, int user, int param1, int param2);
	      [DllImport("winmm.dll")]
	         static extern int timeSetEvent(int delay, int resolution, TimeProc proc, int user, int mode);
	         
	      [DllImport("winmm.dll")]
	         static extern int timeKillEvent(int id);
	   
	      [DllImport("winmm.dll")]
	         static extern int timeGetDevCaps(ref TimerCaps caps, int sizeOfTimerCaps);   
	      
	      private void TimerPeriodicEventCallback(int id, int msg, int user, int param1, int param2)
	      {
	    		if(_running && !disposed) {
					_tickhandler.Invoke(this, _eventargs); 
				}
	      }
	      
	      /// <summary>
	      /// Field order and size match the two values timeGetDevCaps fills in, and Marshal.SizeOf
	      /// passes this struct's size.
	      /// </summary>
	      public struct TimerCaps
	      {
	         public int periodMin;
	         public int periodMax;
	      }
	
	      private static TimerCaps
			_getcaps() {
				TimerCaps c = new TimerCaps();
				timeGetDevCaps(ref c, Marshal.SizeOf(c));
				return c;
			}
	      
	      private bool disposed = false;
	   }
	
	
	}
