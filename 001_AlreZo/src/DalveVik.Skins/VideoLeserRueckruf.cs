/*
 * Passes reader callbacks on to a VideoLeserSitzung. Each read result or flush goes to the
 * session, events are ignored, and every callback returns 0. VideoLeserPaket only holds the fields
 * of one read result.
 */
using System;
using System.Runtime.InteropServices;

namespace DalveVik.Skins
{
	public sealed class VideoLeserPaket
	{
		public int	Epoche;
		public int	Nr;
		public int	Hr;
		public uint	Flags;
		public long	Zeit100ns;
		public bool	ZeitDa;
		public IntPtr Sample;
		public VideoLeserPaket() { }
	}

	[ComVisible(true)]
	public sealed class VideoLeserRueckruf : ILeserRueckruf
	{
		readonly VideoLeserSitzung sitzung;

		public VideoLeserRueckruf(VideoLeserSitzung sitzung) { this.sitzung = sitzung; }

		public int OnReadSample(int hr, uint stream, uint flags, long timestamp, IntPtr sample)
		{
			// A sample counts as present when the pointer is non-null or when any bit of the 258u
			// mask is set in flags.
			bool sampleDa = sample != IntPtr.Zero
				|| (flags & 258u) != 0;
			sitzung.RueckrufSample(hr, flags, timestamp, sampleDa, sample);
			return 0;
		}

		public int OnFlush(uint stream)
		{
			sitzung.RueckrufFlush();
			return 0;
		}

		public int OnEvent(uint stream, IntPtr ereignis)
		{
			return 0;
		}
	}
}
