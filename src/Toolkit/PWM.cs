	using System;
	using System.Threading;
	using System.IO.Ports;
	
	namespace WeltaNor.Toolkit {
	    /// <summary>
	    /// Drives the board's serial port from a background worker thread that is paused and
	    /// resumed through the _sync event.
	    /// </summary>
	    public class PWM : IDisposable
		{
	        private Device      _ppu;
	        private SerialPort  _sp;
	        private ushort		_duty = 0xffff;
	        private int			_set_duty;
	        private Thread		_workerthread;
	        private bool		_running;
	        private bool		_was_running;
	        private ManualResetEvent	_sync = new ManualResetEvent(false);
	        private static byte[] _buf = new byte[0x400];
	        /// <summary>
	        /// Table index is derived from DutyCycle 0..99 in the DutyCycle setter; each entry is
	        /// written out as one 16-bit word.
	        /// </summary>
	        private static UInt16[]    _bits = new UInt16[] {
	            0xffff,
	            0xff7f,
	            0xff3f,
	            0xff1f,
	            0xff0f,
	            0xff07,
	            0xff03,
	            0xff01,
	            0xff00,
	            0x7f00,
	            0x3f00,
	            0x1f00,
	            0x0f00,
	            0x0700,
	            0x0300,
	            0x0100,
	        };
	
			public PWM() : this(0, false)
			{
			}
	
			public PWM(int dutycycle) : this(dutycycle, false)
			{
			}

			public PWM(int dutycycle, bool start)
			{
				if (_pwm != null) {
					throw new PPException("A PWM generator has already been created");
				}
				_ppu = Device.Current;
				OpenPort();
				_ppu.OnConnectionChanged += new PPHID.ConnectionChanged(OnConnectionChanged);
				DutyCycle = dutycycle;
				_workerthread = new Thread(new ThreadStart(_pwmcycle));
				// In the background, so a generator never disposed does not keep the program alive.
				_workerthread.IsBackground = true;
				_workerthread.Start();
				if (start) {
					Start();
				}
				_pwm = this;
			}

	        private void OnConnectionChanged(object sender, PPHID.ConnectionChangedEventArgs e)
	        {
	            // Locks on the event object itself, like Start, Stop and OpenPort, so connection
	            // changes and start/stop calls do not interleave.
	            lock(_sync) {
	                if (e.IsConnected) {
	                    OpenPort();
	                    if (_was_running) {
	                        Start();
	                    }
	                } else {
	                    // Captured before Stop clears _running, so a later reconnect can resume
	                    // generation.
	                    _was_running = _running;
	                    Stop();
	                    // Errors while disposing are ignored; _sp is always nulled so OpenPort
	                    // acquires a fresh port on reconnect.
	                    try {
	                        _sp.Dispose();
	                    } catch {
	                    } finally {
	                        _sp = null;
	                    } 
	                }
	            }
	        }

			// Open the serial port if it's not open already
	        private void OpenPort()
	        {
	            lock(_sync) {
					// If the device offers no port, _sp stays null and no exception is thrown.
					if (_sp == null) {
						try {
	                        _sp = _ppu.SerialPort;                  
	                        if (_sp != null) {
	                            _sp.BaudRate = 921600;
	                            _sp.StopBits = StopBits.One;
	                            _sp.DataBits = 8;
	                            _sp.Open();
	                        }
						} catch (Exception ex) {						
							// Reset so a later OpenPort call tries again instead of keeping a
							// half-configured port.
							_sp = null;
							throw new PPException("Could not open serial port", ex);
						}
					}
				}				
			} 

			// Start generating cycles.
			// Returns immediately; cycles are generated in an independent thread
			public void Start()
			{
				lock(_sync) {
					if (_running || !_ppu.IsConnected) 
						return;
					// Releases the worker blocked in WaitOne; done under the lock so _running
					// always matches the event state.
					_sync.Set();
					_running = true;
				}
			}

			// Stop generating cycles.
			// Returns immediately; cycle generation will stop after the current cycle has finished
			public void Stop()
			{
				lock(_sync) {
					if (!_running)
						return;
					_sync.Reset();
					_running = false;
				}
			}

			public bool IsRunning 
			{
	            get {
	                lock(_sync) {
	                    return _running;
	                }
	            }
		   }

			public int DutyCycle
			{
				get {return _set_duty;}
		
				set {
					// Mapped through a lookup table to
					// reduce computation in pwmcycle.
		
					if (value >= 100) {
						// 100 or more sends 0 and reports 100; negatives send 0xffff, the same as
						// table entry 0, and report 0.
						_duty = 0;
						_set_duty = 100;
					} else if (value < 0) {
						_duty = 0xffff;
						_set_duty = 0;
					} else {	
						_set_duty = value;
						// Index range is 0..15. For example, 50 gives (16*50)/100 = 8, and 99
						// gives 1584/100 = 15, the last entry.
						_duty = _bits[(16 * _set_duty)/100];
					}
				}
			}
	    
		   // Worker thread function
		   private void _pwmcycle()
		   {
	            byte[] txbuf = _buf;
		        while (!_abort) {
		            // Blocks while stopped. Dispose sets the event so this returns and the loop
		            // can see _abort.
		            _sync.WaitOne();
		            // Packed 16 bits...
		            for (int i = 0; i < txbuf.Length; i += 2) {
		                // High byte first. The 0x400-byte buffer holds 512 copies, rebuilt each
		                // pass so a DutyCycle change applies on the next write.
		                txbuf[i] = (byte) (_duty >> 8);
		                txbuf[i+1] = (byte) (_duty & 0xff);
		            }
	                // The buffer is written four times per pass whether or not the writes succeed;
	                // each failed write waits 300 ms.
	                for (int tries = 0; tries < 4; ++tries) {
	                    try {
	                        _sp.BaseStream.Write(txbuf,0,txbuf.Length);
	                    } catch {
	                        Thread.Sleep(300);
	                    }
	                }
            	}
		   }
			
			// Clean exit
			public virtual void Dispose ()
			{
			   // A refused generator never started its worker and owns nothing to tear down.
			   if (disposed || _workerthread == null)
			      return;
			   
		        // Order matters: leave the device's connection changes, flag the abort, wake the
		        // worker, and join it before the event and port it uses are disposed.
		        _ppu.OnConnectionChanged -= new PPHID.ConnectionChanged(OnConnectionChanged);
		        _abort = true;
		        _sync.Set();
		        _workerthread.Join();
		        _workerthread = null;
		        _sync.Dispose();
		            
		        if (_sp != null) {
		            if (_sp.IsOpen) {
		                _sp.Close();
		            }
		            _sp.Dispose();
		            _sp = null;
		        }
				_pwm = null;
				disposed = true;
			}
	 
		   // Destructor - cleanup, if you skipped the Dispose method...
		   ~PWM()
		   {
		      Dispose();
		   }
	
	        private static PWM _pwm;
	        private bool _abort;
	        protected bool disposed;
	    }
	}
