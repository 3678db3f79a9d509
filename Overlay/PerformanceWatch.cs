/*
 * Measures spans in performance-counter ticks and, once per window of the given length, turns them
 * into one estimate. Start opens a span and may close the window, and Finish closes the span.
 * Pause and Resume exclude the time between them by shifting the span's start forward.
 */
using System;
using Ixrodor.Win32;

namespace Ixrodor.Overlay
{
	internal class PerformanceWatch
	{
		private readonly long duration;
		private long current;
		private int count;
		private long sum;
		private long min;
		private long t0, ts, tp;

		public PerformanceWatch(TimeSpan duration, long initialDuration)
		{
			this.duration = (long)(Kernel32.PerformanceFrequency * duration.TotalSeconds);
			current = initialDuration;
		}

		public long CurrentPerformance {
			get { return current; }
		}

		public void Start()
		{
			unchecked {
				Kernel32.QueryPerformanceCounter(out ts);
				if( ts - t0 >= duration ) {
					if( count > 0 ) {
						// The estimate is the mean of the average and the minimum: spans of 10, 12
						// and 20 ticks give (14 + 10) / 2 = 12. With no finished spans it falls
						// back to the window length in ticks.
						long avg = sum / count;
						current = (avg + min) / 2L;
					}
					else {
						current = duration;
					}
					count = 0;
					sum = 0;
					min = long.MaxValue;
					Kernel32.QueryPerformanceCounter(out t0);
					ts = t0;
				}
			}
		}

		public void Finish()
		{
			unchecked {
				long t1;
				Kernel32.QueryPerformanceCounter(out t1);
				long dt = t1 - ts;
				count++;
				sum += dt;
				if( min > dt ) {
					min = dt;
				}
			}
		}

		public void Pause()
		{
			Kernel32.QueryPerformanceCounter(out tp);
		}

		public void Resume()
		{
			unchecked {
				long tr;
				Kernel32.QueryPerformanceCounter(out tr);
				ts += tr - tp;
			}
		}
	}
}
