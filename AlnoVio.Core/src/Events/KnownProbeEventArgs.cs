/*
 * Event arguments carrying a known probe, set once in the constructor.
 */
using System;
using AlnoVio.Core.Models;

namespace AlnoVio.Core.Events
{
	public class KnownProbeEventArgs : EventArgs
	{
		public KnownProbe Probe { get; private set; }

		public KnownProbeEventArgs(KnownProbe probe)
		{
			Probe = probe;
		}
	}
}
