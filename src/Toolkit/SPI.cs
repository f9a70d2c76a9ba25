using System;
using System.Threading;

namespace WeltaNor.Toolkit
{
	/// <summary>
	/// Access object for SPI bus HID.
	/// </summary>
	public class SPI: IDisposable
	{
		#region Configuration

		/// <summary>
		/// A configuration container object.
		/// </summary>
		public class Configuration: IDisposable
		{
			#region Pins and Port

			/// <summary>
			/// The bus object for transfers.
			/// </summary>
			internal BusTransfer _trx;

			#endregion

			#region Settings

			/// <summary>
			/// Indication of CS active sense.
			/// </summary>
			public readonly bool csActiveHigh;

			/// <summary>
			/// Indication of clock active sense.
			/// </summary>
			public readonly bool clockActiveHigh;

			#endregion

			#region Settings indications

			/// <summary>
			/// True if the bus has a miso line, so it can read.
			/// </summary>
			public bool IsReadEnabled
			{
				// Pins map to bus bits in array order (cs 1, clock 2, mosi 4, miso 8), so only the
				// four-pin constructor gives a bus with miso.
				get { return _trx._bus.Width >= 4; }
			}

			#endregion

			#region Constructors

			/// <summary>
			/// Constructor for a port, six wire model.
			/// </summary>
			public Configuration(Device.Pin cs, Device.Pin clock, Device.Pin mosi, Device.Pin miso,
								bool csActiveHigh, bool clockActiveHigh)
				: this(new Port.Bus(new Device.Pin[] { cs, clock, mosi, miso }),
								csActiveHigh, clockActiveHigh)
			{ }

			/// <summary>
			/// Constructor for port, five wire model.
			/// </summary>
			public Configuration(Device.Pin cs, Device.Pin clock, Device.Pin mosi,
								bool csActiveHigh, bool clockActiveHigh)
						: this(new Port.Bus(new Device.Pin[] { cs, clock, mosi }),
										csActiveHigh, clockActiveHigh)
			{ }

			/// <summary>
			/// Constructor for a port, with a preset configuration.
			/// </summary>
			protected Configuration(Port.Bus bus, bool csActiveHigh, bool clockActiveHigh)
			{
				// Save our sense active state
				this.csActiveHigh = csActiveHigh;
				// Both sense flags must be set before BusTransfer is built, because its
				// constructor reads them to drive the idle levels.
				this.clockActiveHigh = clockActiveHigh;

				// Create a transfer object for tracking protected synchronous
				// access to the bus.
				_trx = new BusTransfer(this, bus);
			}

			#endregion

			#region IDisposable

			/// <summary>
			/// Clean up our port.
			/// </summary>
			public void Dispose()
			{
				// BusTransfer.Dispose calls back into this Dispose, and its _disposed flag ends
				// that cycle after one pass.
				_trx.Dispose();
			}

			#endregion
		}

		#endregion

		#region ReadWriteLock wrapper class

		/// <summary>
		/// A wrapper around a port.bus object.
		/// </summary>
		internal class BusTransfer: IDisposable
		{
			#region References

			/// <summary>
			/// A reference to our configuration.
			/// </summary>
			internal Configuration		_cfg;

			/// <summary>
			/// The bus we transfer over.
			/// </summary>
			internal Port.Bus			_bus;

			/// <summary>
			/// Set once we have been cleaned up.
			/// </summary>
			private bool				_disposed;

			#endregion

			#region Sync objects

			/// <summary>
			/// Our synchronization object.
			/// </summary>
			protected object _sync;

			#endregion

			#region SPI byte read/write

			/// <summary>
			/// Write a byte to the SPI device while reading one back.
			/// The received data is sent back in the rb reference.
			/// </summary>
			/// <param name="wb">The output byte.</param>
			/// <param name="rb">The input byte.</param>
			public void WriteReadByte(byte wb, out byte rb)
			{
				// Validate that we have bits to read
				if(_bus.Width < 4)
					throw new PPException("SPI bus must have miso for write-read operations");

				// Initial responses to any failed read.
				rb = 0;

				// Track our pin states as we work
				byte	b;

				// Track our loop of bits
				int		i;

				try
				{
					// Enter our critical section to synchronize our clock pulses
					Monitor.Enter(_sync);

					// For each bit...
					for(i = 0; i < 8; i++)
					{
						// Set the clock with the desired bit low first.
						b = _SetClock(((wb & 0x80) != 0) ? 4 : 0, false);
						// The mosi bit is driven with the clock idle, before the active edge, so
						// it is stable when the device samples it. Bits go out most significant
						// first.
						_bus.Value = b;

						// Now pulse the clock
						_bus.Value = _SetClock(b, true);

						// OR in the new bit
						rb <<= 1;
						// Miso (mask 8) is sampled after the active edge and shifted in from the
						// right, so the first bit received ends in bit 7.
						rb |= (byte) ((_bus.Value & 8) == 0 ? 0 : 1);

						// wb is a by-value copy, so shifting it leaves the caller's byte alone.
						wb <<= 1;
					}
				}
				finally
				{
					// Make sure we're clean, exit the monitor.
					Monitor.Exit(_sync);
				}
			}

			#endregion

			#region Implementation

			/// <summary>
			/// Constructor for our bus transfer wrapper.
			/// </summary>
			/// <param name="cfg">Configuration to use.</param>
			/// <param name="bus">The bus access.</param>
			public BusTransfer(Configuration cfg, Port.Bus bus)
			{
				// Our sync object
				_sync = new object();

				// Save our reference to the configuration
				_cfg = cfg;

				// Save our bus access, and set the initial CS and clock states.
				_bus = bus;
				// Idle state is CS inactive and clock idle. For active-low CS and active-high
				// clock this writes 1, which is CS high and clock low.
				_bus.Value = (byte) (
								((_cfg.csActiveHigh)
									? 0
									: 1)
								|
								((_cfg.clockActiveHigh)
									? 0
									: 2)
						);
			}

			#endregion

			#region Read Byte

			/// <summary>
			/// Read a byte from the SPI bus.
			/// </summary>
			/// <param name="rb">Byte read in.</param>
			public void ReadByte(out byte rb)
			{
				// Validate that we have bits to read
				if(_bus.Width < 4)
					throw new PPException("SPI bus must have miso for read operations");

				// Initial responses to any failed read.
				rb = 0;

				// Track or loop of bits
				int i;

				try
				{
					// Enter our critical section to synchronize our clock pulses
					Monitor.Enter(_sync);

					// For each bit...
					for(i = 0; i < 8; i++)
					{
						// Clock low, and then high, sending in the data
						// one bit at a time. Default to low on write.
						_bus.Value = _SetClock(0, false);
						// Mosi stays 0 throughout, so a pure read sends 0x00.
						_bus.Value = _SetClock(0, true);

						// OR in the new bit
						rb <<= 1;
						rb |= (byte) ((_bus.Value & 8) == 0 ? 0 : 1);
					}
				}
				finally
				{
					// Make sure we're clean, exit the monitor.
					Monitor.Exit(_sync);
				}
			}

			#endregion

			#region Write Byte

			/// <summary>
			/// Write a byte over the SPI bus.
			/// </summary>
			/// <param name="wb">Byte to write.</param>
			public void WriteByte(byte wb)
			{
				// Track our pin states as we work
				byte	b;

				// Track our loop of bits
				int		i;

				try
				{
					// Enter our critical section to synchronize our clock pulses
					Monitor.Enter(_sync);

					// For each bit...
					for(i = 0; i < 8; i++)
					{
						// Set the clock with the desired bit low first.
						b = _SetClock(((wb & 0x80) != 0) ? 4 : 0, false);
						_bus.Value = b;
						wb <<= 1;

						// Now pulse the clock
						_bus.Value = _SetClock(b, true);
					}
				}
				finally
				{
					// Make sure we're clean, exit the monitor.
					Monitor.Exit(_sync);
				}
			}

			#endregion

			#region Common

			/// <summary>
			/// Do our pin setup, taking into account CS polarity.
			/// </summary>
			/// <param name="b">Additional bits to set, preserving existing values.</param>
			/// <param name="clock">Clock state, high or low.</param>
			/// <returns>The byte to be set in the port, accounding for sense.</returns>
			protected byte _SetClock(int b, bool clock)
			{
				// First determine what we should set.
				b |= ((_cfg.csActiveHigh) ? 1 : 0);
				// The CS bit is OR'd in only for active-high CS, so every clocked value also holds
				// CS asserted. Other bits of b are kept.
				if(_cfg.clockActiveHigh)
					return (byte) ((clock)
										? (b | 2)
										: (b & ~2));
				// With active-low CS and clock and b = 4, clock true gives 4 (clock line low) and
				// false gives 6.
				return (byte) ((clock)
									? (b & ~2)
									: (b | 2));
			}

			#endregion

			#region IDisposable

			/// <summary>
			/// Cleanup our bus transfer object.
			/// </summary>
			public void Dispose()
			{
				// Enter our critical section and dispose our configuration.
				try
				{
					Monitor.Enter(_sync);
					if(_disposed)
						return;
					// Set before calling _cfg.Dispose, which comes straight back here. Monitor is
					// reentrant on the same thread, so that call returns at the check above.
					_disposed = true;
					_cfg.Dispose();
					// The bus goes too, so it no longer follows the device's pin changes.
					_bus.Dispose();
				}
				finally
				{
					// Make sure we're clean, exit the monitor.
					Monitor.Exit(_sync);
				}
			}

			#endregion
		}

		#endregion

		#region State variables

		/// <summary>
		/// The bus transfer object from our configuration.
		/// </summary>
		private BusTransfer _trx;

		/// <summary>
		/// The configuration for our control, and the bus for transfers.
		/// </summary>
		public Configuration Config
		{
			get { return _trx._cfg; }
		}

		#endregion

		#region Implementation

		/// <summary>
		/// Constructor, as always just wrapping the config bus.
		/// </summary>
		public SPI(Configuration config)
		{
			// Save our reference to the configuration bus transfer.
			_trx = config._trx;
		}

		#endregion

		#region Read/Write

		/// <summary>
		/// Read into an existing buffer, for the desired length.
		/// </summary>
		public void Read(byte[] data, int offset, int length)
		{
			// Copy the data through to our bus for each element
			int		i = offset;
			// Each clocked byte asserts CS, and it is released only after the last one. A zero
			// length clocks nothing but still drives CS inactive.
			for(int j = 0; j < length; j++)
			{
				_trx.ReadByte(out data[i]);
				i++;
			}

			// At the end of a transaction, mark the CS line (positive or
			// negative based upon configuration).
			_Select(false);
		}

		/// <summary>
		/// Write from an existing buffer, for the desired length.
		/// </summary>
		public void Write(byte[] data, int offset, int length)
		{
			// Copy the data through to our bus for each element
			int		i = offset;
			for(int j = 0; j < length; j++)
			{
				_trx.WriteByte(data[i]);
				i++;
			}

			// At the end of a transaction, mark the CS line (positive or
			// negative based upon configuration).
			_Select(false);
		}

		/// <summary>
		/// Write/Read, manually controlling the skip length.
		/// </summary>
		public void WriteRead(byte[] writeData, int writeOffset, int writeLength,
									byte[] readData, int readOffset, int readLength,
									int readSkipOffset)
		{
			// Index and loop trackers for our data
			int		tw = writeOffset;
			int		i;
			int		o;

			// Loop through the data
			for(i = 0, o = 0; i < writeLength; i++)
			{
				// The first readSkipOffset bytes are write-only, and later bytes also capture a
				// reply until readLength are stored. With writeLength 5, skip 2 and readLength 2,
				// bytes 2 and 3 land at readData[readOffset] and [readOffset + 1], while bytes 0,
				// 1 and 4 are write-only.
				if( (i >= readSkipOffset)
				&&  (o < readLength)
				)
					_trx.WriteReadByte(writeData[tw], out readData[o++ + readOffset]);
				else
					_trx.WriteByte(writeData[tw]);
				tw++;
			}

			// At the end of a transaction, mark the CS line (positive or
			// negative based upon configuration).
			_Select(false);
		}

		/// <summary>
		/// Do our select setup, taking into account CS polarity.
		/// </summary>
		/// <param name="set">Enable or disable CS?</param>
		private void _Select(bool set)
		{
			// This writes the whole port value, so the clock and mosi bits go to 0 along with the
			// CS level.
			if(set)
				_trx._bus.Value = (byte) (
								(_trx._cfg.csActiveHigh)
									? 1
									: 0
				);
			else
				_trx._bus.Value = (byte) (
								(_trx._cfg.csActiveHigh)
									? 0
									: 1
				);
		}

		#endregion

		#region IDisposable

		/// <summary>
		/// Cleanup.
		/// </summary>
		public void Dispose()
		{
			// Pass this to our config to cleanup for us.
			_trx.Dispose();
		}

		#endregion
	}
}
