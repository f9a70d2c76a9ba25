/*
 * Divides a faster device tick down to a requested frequency: each BumpTickerAndInvokeWhenDue call
 * counts one tick on the single registered instance and runs its handler on every period-th count.
 */
using System;

namespace WeltaNor {
	public sealed class DerivedTimer : IDisposable
	{
		public delegate void TickHandler();
		private static DerivedTimer _current = null;
		static DerivedTimer() { }
		private int                _period;
		private TickHandler        _tickhandler;
		private int                _ticks = 0;
		private Device _ppu;
		public DerivedTimer( int frequency, TickHandler tickhandler ) {
			_ppu = Device.Current;
			if( frequency < 1 || frequency > _ppu.SampleRate ) throw new PPException( "Frequency out of range" );
			if( tickhandler == null ) throw new PPException( "A tickhander must be supplied" );
			// Integer division: a sample rate of 1000 at 50 Hz gives period 20, but at 300 Hz
			// gives 3, so the achieved rate can differ from the one asked for.
			_period      = _ppu.SampleRate/frequency;
			_tickhandler = tickhandler;
			_ticks       = 0;
			// Only one instance may be registered at a time; further constructions throw until
			// Dispose clears the slot.
			lock( _ppu._sync ) {
				if( _current == null ) _current = this;
				else throw new PPException( string.Format( "Only one instance of '{0}' is allowed", GetType().Name ) );
			}
		}
		private bool Tick() {
			if( ++_ticks % _period != 0 ) return false;
			_tickhandler();
			return true;
		}
		internal static bool BumpTickerAndInvokeWhenDue() {
			if( _current != null ) return _current.Tick();
			return false;
		}
		public void Dispose() {
			lock( _ppu._sync ) _current = null;
		}
	}
}
