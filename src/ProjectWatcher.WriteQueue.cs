/*
 * Queues changed component text and later writes it out, and can also delete a named entry from a
 * JSON settings file under backupRoot. Store reads a key from each component by dynamic member
 * access. It drops the change if a pause is active, if the cached text is the same, or if the last
 * recorded write is inside debounceWindow. Otherwise it records a CacheEntry and schedules Refresh
 * on the thread pool. FlushPending waits, takes the whole pending batch, and sends each entry to a
 * kind-specific step. syncLock guards cacheEntries, contentCache and timestamps.
 */
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;

internal sealed partial class ProjectWatcher
{
	/// <summary>
	/// Holds the call sites Store uses; each is built when first found null and then reused.
	/// </summary>
	private static class BinderSites
	{
		public static CallSite<Func<CallSite, object, dynamic>> GetKey;

		public static CallSite<Func<CallSite, Dictionary<string, string>, object, object>> ContentLookup;

		public static CallSite<Func<CallSite, Dictionary<string, DateTime>, object, object>> TimestampLookup;
	}

	/// <summary>
	/// Holds the call sites FlushPending uses, built the same lazy way as BinderSites.
	/// </summary>
	private static class ConvertSites
	{
		public static CallSite<Func<CallSite, object, dynamic>> GetKey;

		public static CallSite<Func<CallSite, object, dynamic>> GetKind;

		public static CallSite<Action<CallSite, ProjectWatcher, object>> ProcessForm;

		public static CallSite<Action<CallSite, ProjectWatcher, object, string, string>> ProcessModule;
	}

	private void RemoveFromJson(string entryName)
	{
		try
		{
			// A missing file is not an error; the method just returns.
			string path = Path.Combine(backupRoot, RuntimeProbe.zc(720585540));
			if (!File.Exists(path))
			{
				return;
			}
			JObject settings = JObject.Parse(FileStore.ReadText(path));
			// The file is rewritten only when both the section and the entry exist, so the file
			// stays as it was when there is nothing to remove.
			if (settings[RuntimeProbe.zc(720585389)] != null && settings[RuntimeProbe.zc(720585389)][entryName] != null)
			{
				(settings[RuntimeProbe.zc(720585389)] as JObject)?.Remove(entryName);
				FileStore.SaveWithBackup(path, settings.ToString(Formatting.Indented));
			}
		}
		catch (Exception)
		{
		}
	}

	private void Store(object component, string source, string content)
	{
		if (IsPauseActive())
		{
			return;
		}
		if (BinderSites.GetKey == null)
		{
			BinderSites.GetKey = CallSite<Func<CallSite, object, dynamic>>.Create(Binder.GetMember(CSharpBinderFlags.None, RuntimeProbe.zc(720587885), typeof(ProjectWatcher), new CSharpArgumentInfo[1]
			{
				CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
			}));
		}
		// The key is read outside the lock, because it depends only on the component.
		dynamic key = BinderSites.GetKey.Target(BinderSites.GetKey, component);
		lock (syncLock)
		{
			if (BinderSites.ContentLookup == null)
			{
				BinderSites.ContentLookup = CallSite<Func<CallSite, Dictionary<string, string>, object, object>>.Create(Binder.InvokeMember(CSharpBinderFlags.None, RuntimeProbe.zc(720585622), null, typeof(ProjectWatcher), new CSharpArgumentInfo[2]
				{
					CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null),
					CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
				}));
			}
			// Both lookups named by a hidden id are the dictionary's ContainsKey, the method of that
			// shape (a key in, a bool out, guarding the indexer read after it).
			dynamic known = contentCache.ContainsKey(key);
			// The && short-circuits when the key is absent, so the indexer is never read for a
			// missing key.
			if (known && contentCache[key] == content)
			{
				return;
			}
			if (BinderSites.TimestampLookup == null)
			{
				BinderSites.TimestampLookup = CallSite<Func<CallSite, Dictionary<string, DateTime>, object, object>>.Create(Binder.InvokeMember(CSharpBinderFlags.None, RuntimeProbe.zc(720585622), null, typeof(ProjectWatcher), new CSharpArgumentInfo[2]
				{
					CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null),
					CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
				}));
			}
			dynamic stamped = timestamps.ContainsKey(key);
			if (stamped)
			{
				// For example, with a 2 s window and a stamp taken 1 s ago, the change is dropped
				// rather than queued.
				if (DateTime.Now - timestamps[key] < debounceWindow)
				{
					return;
				}
			}
			CacheEntry entry = new CacheEntry
			{
				Payload = component
			};
			entry.SetSource(source);
			entry.SetContent(content);
			entry.SetTimestamp(DateTime.Now);
			// A later Store for the same key before a flush replaces the earlier entry, so only
			// the newest content is written.
			cacheEntries[key] = entry;
		}
		// This runs after the lock is released, so the scheduled work never waits on this caller.
		ThreadPool.QueueUserWorkItem(Refresh);
	}

	private void FlushPending()
	{
		// The delay lets a burst of Store calls gather into one batch; it is 250 ms after recent
		// activity and 500 ms otherwise.
		Thread.Sleep(HasRecentActivity() ? 250 : 500);
		if (IsPauseActive())
		{
			return;
		}
		object lockObject = syncLock;
		bool lockTaken = false;
		List<CacheEntry> pending;
		try
		{
			Monitor.Enter(lockObject, ref lockTaken);
			// The batch is copied and cleared under the lock. Stores that arrive during processing
			// go into a fresh batch, and the slow work below runs without holding syncLock.
			pending = new List<CacheEntry>(cacheEntries.Values);
			cacheEntries.Clear();
		}
		finally
		{
			if (lockTaken)
			{
				Monitor.Exit(lockObject);
			}
		}
		foreach (CacheEntry item in pending)
		{
			// The batch was already cleared, so entries skipped while paused are not queued again.
			if (IsPauseActive())
			{
				continue;
			}
			// A failure on one entry, such as a key that is not a string, is swallowed and the
			// loop moves on to the next.
			try
			{
				object component = item.Payload;
				if (ConvertSites.GetKey == null)
				{
					ConvertSites.GetKey = CallSite<Func<CallSite, object, dynamic>>.Create(Binder.GetMember(CSharpBinderFlags.None, RuntimeProbe.zc(720587885), typeof(ProjectWatcher), new CSharpArgumentInfo[1]
					{
						CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
					}));
				}
				string key = ConvertSites.GetKey.Target(ConvertSites.GetKey, component);
				if (ConvertSites.GetKind == null)
				{
					ConvertSites.GetKind = CallSite<Func<CallSite, object, dynamic>>.Create(Binder.GetMember(CSharpBinderFlags.None, RuntimeProbe.zc(720587800), typeof(ProjectWatcher), new CSharpArgumentInfo[1]
					{
						CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
					}));
				}
				if ((int)ConvertSites.GetKind.Target(ConvertSites.GetKind, component) == 3)
				{
					if (ConvertSites.ProcessForm == null)
					{
						ConvertSites.ProcessForm = CallSite<Action<CallSite, ProjectWatcher, object>>.Create(Binder.InvokeMember(CSharpBinderFlags.InvokeSimpleName | CSharpBinderFlags.ResultDiscarded, RuntimeProbe.zc(720585428), null, typeof(ProjectWatcher), new CSharpArgumentInfo[2]
						{
							CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null),
							CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
						}));
					}
					ConvertSites.ProcessForm.Target(ConvertSites.ProcessForm, this, component);
					// Recording the written content and time is what lets a later Store return
					// early at the equality and debounce checks.
					object cacheLock = syncLock;
					bool cacheLockTaken = false;
					try
					{
						Monitor.Enter(cacheLock, ref cacheLockTaken);
						contentCache[key] = item.GetContent();
						timestamps[key] = DateTime.Now;
					}
					finally
					{
						if (cacheLockTaken)
						{
							Monitor.Exit(cacheLock);
						}
					}
				}
				else
				{
					if (ConvertSites.ProcessModule == null)
					{
						ConvertSites.ProcessModule = CallSite<Action<CallSite, ProjectWatcher, object, string, string>>.Create(Binder.InvokeMember(CSharpBinderFlags.InvokeSimpleName | CSharpBinderFlags.ResultDiscarded, RuntimeProbe.zc(720585257), null, typeof(ProjectWatcher), new CSharpArgumentInfo[4]
						{
							CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null),
							CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
							CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null),
							CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null)
						}));
					}
					// The module step named by a hidden id is WriteFile, the method of that shape.
					WriteFile(component, item.GetSource(), item.GetContent());
				}
			}
			catch (Exception)
			{
			}
		}
	}
}
