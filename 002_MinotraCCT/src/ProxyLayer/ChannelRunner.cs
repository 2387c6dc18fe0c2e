using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics.CodeAnalysis;

namespace Minotra.CCT.ProxyLayer
{
    static class ChannelRunner
    {
		#region Private members

		/// <summary>
		/// Created stopped (infinite due time and period); ScheduleChannel starts it once the first
		/// channel is added.
		/// </summary>
		static Timer g_channelTimer = new Timer(OnTimerCallback, null, Timeout.Infinite, Timeout.Infinite);

		static List<CCTChannel> g_scheduledChannels = new List<CCTChannel>();

		#endregion

		static void OnTimerCallback(Object state)
		{
			List<CCTChannel> channelsToProcess;
			lock (g_scheduledChannels)
			{
				// Takes a snapshot under the lock so channels can schedule or unschedule
				// themselves while the loop runs without altering the list being enumerated.
				channelsToProcess = new List<CCTChannel>(g_scheduledChannels);
			}

			foreach (CCTChannel channel in channelsToProcess)
			{
				RunChannel(channel);
			}
		}

		public static void RunChannel(CCTChannel channel)
		{
			WaitCallback cb = channel.GetChannelProgressCallback();
			
			//If the channel returns null for the callback, then the channel considers itself done.
			if (cb != null)
			{
				// The work runs on the thread pool, not on the timer thread, so slow channel work
				// does not hold up the 50 ms tick for other channels.
				ThreadPool.QueueUserWorkItem(cb, null);
			}
		}

		[ExcludeFromCodeCoverage]
		public static void ScheduleChannel(CCTChannel channel)
		{
			int scheduledChannels;

			lock (g_scheduledChannels)
			{
				// Add the channel to the scheduled channels list
				g_scheduledChannels.Add(channel);
				// The count is read inside the lock so the value traced below agrees with the
				// timer start decision.
				scheduledChannels = g_scheduledChannels.Count;

				//If there were no scheduled channels prior to this operation, then we must start the timer.
				//If there are already scheduled channels then the timer is running already.
				if (scheduledChannels == 1)
				{
					// Ticks every 50 ms, first after 50 ms. Adding the same channel twice puts it
					// in the list twice, so it is run twice per tick.
					g_channelTimer.Change(50, 50);
				}
			}
			Toolkit.Trace("ChannelRunner", "ScheduleChannel: Number of scheduled channels is now: {0}", scheduledChannels);
		}

		[ExcludeFromCodeCoverage]
		public static void UnscheduleChannel(CCTChannel channel)
		{
			int scheduledChannels;

			lock (g_scheduledChannels)
			{
				// Remove the channel from the scheduled channels list
				g_scheduledChannels.Remove(channel);
				scheduledChannels = g_scheduledChannels.Count;

				//If the last scheduled channel was this one, then we can stop the channel timer.
				if (scheduledChannels == 0)
				{
					// Stops the timer when the list becomes empty. List.Remove deletes only one
					// entry, so a channel added twice is still scheduled after one removal.
					g_channelTimer.Change(Timeout.Infinite, Timeout.Infinite);
				}
			}
			Toolkit.Trace("ChannelRunner", "UnscheduleChannel: Number of scheduled channels is now: {0}", scheduledChannels);
		}
    }
}
