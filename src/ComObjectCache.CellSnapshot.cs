/*
 * Copies a late-bound object into a nested dictionary of plain values by reading members whose
 * names come from RuntimeProbe.zc. BuildSnapshot stores row and column first, then runs one try
 * block per section; most sections build a child dictionary and attach it only once every read in
 * it has succeeded. SnapshotSites supplies the dynamic call sites for member reads, indexed reads,
 * instance calls and static calls on ComObjectCache. Its caches are static and shared by every
 * caller: finding or creating a site happens under one lock, and the site itself is invoked
 * outside it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;

internal sealed partial class ComObjectCache
{
	/// <summary>
	/// Builds the snapshot dictionary from a late-bound cell; row and column are stored as
	/// given. Each section sits in its own try block, so a failing lookup leaves only its
	/// keys absent. An exception outside those blocks stops the remaining sections and is recorded
	/// under a single error key.
	/// </summary>
	private static Dictionary<string, object> BuildSnapshot(object cell, int row, int column)
	{
		Dictionary<string, object> dictionary = new Dictionary<string, object>();
		dictionary[RuntimeProbe.zc(720597847)] = row;
		dictionary[RuntimeProbe.zc(720597673)] = column;
		// This read sits outside every try block, so an exception here leaves BuildSnapshot
		// instead of becoming the error entry.
		dictionary[RuntimeProbe.zc(720599740)] = SnapshotSites.Get(cell, RuntimeProbe.zc(720591688));
		try
		{
			// These two reads are covered only by the outer catch, so a failure here skips every
			// later section and records the error entry instead.
			dictionary[RuntimeProbe.zc(720590695)] = SnapshotSites.Get(cell, RuntimeProbe.zc(720600144));
			dictionary[RuntimeProbe.zc(720597730)] = SnapshotSites.Get(cell, RuntimeProbe.zc(720587166));
			try
			{
				// The cast through dynamic needs a boolean result; any other type throws and drops
				// this block. The flag is stored before the branch, so a failure inside the branch
				// still leaves it set.
				bool flag = (bool)(dynamic)SnapshotSites.Get(cell, RuntimeProbe.zc(720597751));
				dictionary[RuntimeProbe.zc(720597702)] = flag;
				if (flag)
				{
					object source = SnapshotSites.Get(cell, RuntimeProbe.zc(720597719));
					Dictionary<string, object> section = new Dictionary<string, object>();
					section[RuntimeProbe.zc(720599740)] = SnapshotSites.Get(source, RuntimeProbe.zc(720591688));
					section[RuntimeProbe.zc(720597559)] = SnapshotSites.Get(source, RuntimeProbe.zc(720597080));
					section[RuntimeProbe.zc(720597508)] = SnapshotSites.Get(source, RuntimeProbe.zc(720597074));
					section[RuntimeProbe.zc(720598235)] = SnapshotSites.Get(SnapshotSites.Get(source, RuntimeProbe.zc(720600181)), RuntimeProbe.zc(720600124));
					section[RuntimeProbe.zc(720598056)] = SnapshotSites.Get(SnapshotSites.Get(source, RuntimeProbe.zc(720600142)), RuntimeProbe.zc(720600124));
					dynamic first = SnapshotSites.Get(source, RuntimeProbe.zc(720597080));
					dynamic firstCount = SnapshotSites.Get(SnapshotSites.Get(source, RuntimeProbe.zc(720600181)), RuntimeProbe.zc(720600124));
					// The end index is start + count - 1: a start of 3 with a count of 4 gives 6,
					// and a count of 0 gives start - 1. The operands are dynamic, so the
					// arithmetic binds at run time to whatever numeric types the reads return.
					section[RuntimeProbe.zc(720597526)] = first + firstCount - 1;
					dynamic second = SnapshotSites.Get(source, RuntimeProbe.zc(720597074));
					dynamic secondCount = SnapshotSites.Get(SnapshotSites.Get(source, RuntimeProbe.zc(720600142)), RuntimeProbe.zc(720600124));
					section[RuntimeProbe.zc(720597605)] = second + secondCount - 1;
					// The section is attached before the comparison below, so a failure there
					// keeps the section and drops only the equality key.
					dictionary[RuntimeProbe.zc(720597543)] = section;
					// True only when both start values read from the cell equal the matching
					// values read from source.
					bool same = (dynamic)SnapshotSites.Get(cell, RuntimeProbe.zc(720597080)) == (dynamic)SnapshotSites.Get(source, RuntimeProbe.zc(720597080))
						&& (dynamic)SnapshotSites.Get(cell, RuntimeProbe.zc(720597074)) == (dynamic)SnapshotSites.Get(source, RuntimeProbe.zc(720597074));
					dictionary[RuntimeProbe.zc(720597621)] = same;
				}
			}
			catch
			{
			}
			try
			{
				// The text is kept only when it is non-empty and begins with the prefix from
				// zc(720600924); otherwise no key is written. A non-string result makes the cast
				// throw, which also leaves the key absent.
				string text = (string)(dynamic)SnapshotSites.Get(cell, RuntimeProbe.zc(720600999));
				if (!string.IsNullOrEmpty(text) && text.StartsWith(RuntimeProbe.zc(720600924)))
				{
					dictionary[RuntimeProbe.zc(720597569)] = text;
				}
			}
			catch
			{
			}
			try
			{
				dictionary[RuntimeProbe.zc(720597591)] = SnapshotSites.Get(cell, RuntimeProbe.zc(720601013));
			}
			catch
			{
			}
			try
			{
				object selection = SnapshotSites.Get(cell, RuntimeProbe.zc(720586219));
				Dictionary<string, object> section = new Dictionary<string, object>();
				section[RuntimeProbe.zc(720596405)] = SnapshotSites.Get(selection, RuntimeProbe.zc(720587885));
				section[RuntimeProbe.zc(720596366)] = SnapshotSites.Get(selection, RuntimeProbe.zc(720585985));
				section[RuntimeProbe.zc(720585891)] = SnapshotSites.Get(selection, RuntimeProbe.zc(720586010));
				section[RuntimeProbe.zc(720585908)] = SnapshotSites.Get(selection, RuntimeProbe.zc(720586095));
				section[RuntimeProbe.zc(720585867)] = SnapshotSites.Get(selection, RuntimeProbe.zc(720586082));
				// CallStatic binds a static method on ComObjectCache by name at run time, so that
				// method must exist on this class and accept the value read here as its single
				// argument.
				section[RuntimeProbe.zc(720596355)] = SnapshotSites.CallStatic(RuntimeProbe.zc(720596375), SnapshotSites.Get(selection, RuntimeProbe.zc(720600966)));
				dictionary[RuntimeProbe.zc(720596384)] = section;
			}
			catch
			{
			}
			try
			{
				object current = SnapshotSites.Get(cell, RuntimeProbe.zc(720600986));
				Dictionary<string, object> section = new Dictionary<string, object>();
				section[RuntimeProbe.zc(720596355)] = SnapshotSites.CallStatic(RuntimeProbe.zc(720596470), SnapshotSites.Get(current, RuntimeProbe.zc(720600966)));
				// Call invokes a parameterless method on the value read from current.
				section[RuntimeProbe.zc(720596427)] = SnapshotSites.Call(SnapshotSites.Get(current, RuntimeProbe.zc(720596441)), RuntimeProbe.zc(720600571));
				section[RuntimeProbe.zc(720596271)] = SnapshotSites.CallStatic(RuntimeProbe.zc(720596280), SnapshotSites.Get(current, RuntimeProbe.zc(720596237)));
				dictionary[RuntimeProbe.zc(720596456)] = section;
			}
			catch
			{
			}
			try
			{
				// Reads the same member path as the selection block, but in its own try, so this
				// key can be present even when that block failed.
				dictionary[RuntimeProbe.zc(720596254)] = SnapshotSites.CallStatic(RuntimeProbe.zc(720596324), SnapshotSites.Get(SnapshotSites.Get(cell, RuntimeProbe.zc(720586219)), RuntimeProbe.zc(720600966)));
			}
			catch
			{
			}
			try
			{
				Dictionary<string, object> section = new Dictionary<string, object>();
				section[RuntimeProbe.zc(720596297)] = SnapshotSites.Call(SnapshotSites.Get(cell, RuntimeProbe.zc(720596312)), RuntimeProbe.zc(720600571));
				section[RuntimeProbe.zc(720596130)] = SnapshotSites.Call(SnapshotSites.Get(cell, RuntimeProbe.zc(720596147)), RuntimeProbe.zc(720600571));
				section[RuntimeProbe.zc(720596123)] = SnapshotSites.Get(cell, RuntimeProbe.zc(720596200));
				dictionary[RuntimeProbe.zc(720596345)] = section;
			}
			catch
			{
			}
			try
			{
				Dictionary<string, object> section = new Dictionary<string, object>();
				// GetIndexed reads the member as an indexed property with arguments 7 to 10, and
				// each result goes through its own static converter. One failure drops all four
				// entries.
				object entry = SnapshotSites.GetIndexed(cell, RuntimeProbe.zc(720596217), 7);
				section[RuntimeProbe.zc(720596175)] = SnapshotSites.CallStatic(RuntimeProbe.zc(720596160), entry);
				entry = SnapshotSites.GetIndexed(cell, RuntimeProbe.zc(720596217), 8);
				section[RuntimeProbe.zc(720596181)] = SnapshotSites.CallStatic(RuntimeProbe.zc(720596015), entry);
				entry = SnapshotSites.GetIndexed(cell, RuntimeProbe.zc(720596217), 9);
				section[RuntimeProbe.zc(720596000)] = SnapshotSites.CallStatic(RuntimeProbe.zc(720596023), entry);
				entry = SnapshotSites.GetIndexed(cell, RuntimeProbe.zc(720596217), 10);
				section[RuntimeProbe.zc(720595976)] = SnapshotSites.CallStatic(RuntimeProbe.zc(720595996), entry);
				dictionary[RuntimeProbe.zc(720595985)] = section;
			}
			catch
			{
			}
			try
			{
				object sheets = SnapshotSites.Get(cell, RuntimeProbe.zc(720596071));
				// The count is compared dynamically; a count of zero or less writes no list key.
				if ((dynamic)SnapshotSites.Get(sheets, RuntimeProbe.zc(720600124)) > 0)
				{
					List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
					// Indexing is 1-based and capped at ten items, and the count is re-read on
					// every pass. For example, a count of 25 reads items 1 to 10.
					for (int i = 1; i <= (dynamic)SnapshotSites.Get(sheets, RuntimeProbe.zc(720600124)) && i <= 10; i++)
					{
						try
						{
							// Each item has its own try, so a failing item is skipped without
							// stopping the loop, and the list can be shorter than the count.
							object item = ((dynamic)sheets)[i];
							Dictionary<string, object> section = new Dictionary<string, object>();
							section[RuntimeProbe.zc(720590447)] = SnapshotSites.Call(SnapshotSites.Get(item, RuntimeProbe.zc(720587800)), RuntimeProbe.zc(720600571));
							section[RuntimeProbe.zc(720596044)] = SnapshotSites.Get(item, RuntimeProbe.zc(720596061));
							section[RuntimeProbe.zc(720596050)] = SnapshotSites.Get(item, RuntimeProbe.zc(720600629));
							section[RuntimeProbe.zc(720596899)] = SnapshotSites.CallStatic(RuntimeProbe.zc(720596879), SnapshotSites.Get(SnapshotSites.Get(item, RuntimeProbe.zc(720600986)), RuntimeProbe.zc(720600966)));
							list.Add(section);
						}
						catch
						{
						}
					}
					// The list is attached even when every item failed, which leaves an empty
					// list.
					dictionary[RuntimeProbe.zc(720596864)] = list;
				}
			}
			catch
			{
			}
			try
			{
				object item = SnapshotSites.Get(cell, RuntimeProbe.zc(720596971));
				// The null check runs first, so the dynamic read never sees a null receiver. A
				// zero value skips the section.
				if (item != null && (dynamic)SnapshotSites.Get(item, RuntimeProbe.zc(720587800)) != 0)
				{
					Dictionary<string, object> section = new Dictionary<string, object>();
					section[RuntimeProbe.zc(720590447)] = SnapshotSites.Call(SnapshotSites.Get(item, RuntimeProbe.zc(720587800)), RuntimeProbe.zc(720600571));
					section[RuntimeProbe.zc(720596044)] = SnapshotSites.Get(item, RuntimeProbe.zc(720596061));
					section[RuntimeProbe.zc(720596050)] = SnapshotSites.Get(item, RuntimeProbe.zc(720600629));
					section[RuntimeProbe.zc(720596929)] = SnapshotSites.Get(item, RuntimeProbe.zc(720596944));
					section[RuntimeProbe.zc(720596770)] = SnapshotSites.Get(item, RuntimeProbe.zc(720596751));
					section[RuntimeProbe.zc(720596760)] = SnapshotSites.Get(item, RuntimeProbe.zc(720596837));
					dictionary[RuntimeProbe.zc(720596986)] = section;
				}
			}
			catch
			{
			}
			try
			{
				object item = SnapshotSites.Get(cell, RuntimeProbe.zc(720596854));
				if (item != null)
				{
					// Only one value is taken from item, and only when item is non-null.
					dictionary[RuntimeProbe.zc(720596804)] = SnapshotSites.Get(item, RuntimeProbe.zc(720587166));
				}
			}
			catch
			{
			}
			try
			{
				// Both reads share one try: if the first fails, neither is stored; if the second
				// fails, the first stays.
				dictionary[RuntimeProbe.zc(720596826)] = SnapshotSites.Get(cell, RuntimeProbe.zc(720596650));
				dictionary[RuntimeProbe.zc(720596666)] = SnapshotSites.Get(cell, RuntimeProbe.zc(720596612));
			}
			catch
			{
			}
		}
		catch (Exception ex)
		{
			// The message is appended to the prefix from zc(720596630). Keys written before the
			// exception stay in the dictionary.
			dictionary[RuntimeProbe.zc(720597692)] = RuntimeProbe.zc(720596630) + ex.Message;
		}
		return dictionary;
	}

	/// <summary>
	/// Keeps one cache per binding kind, keyed by member name, so each name gets one call site that
	/// is created once and then reused. Each site keeps its own run-time binding cache per receiver
	/// type.
	/// </summary>
	private static class SnapshotSites
	{
		/// <summary>
		/// Guards all four dictionaries and the shared indexer field.
		/// </summary>
		private static readonly object sync = new object();

		private static readonly Dictionary<string, CallSite<Func<CallSite, object, object>>> getters = new Dictionary<string, CallSite<Func<CallSite, object, object>>>();

		/// <summary>
		/// Kept apart from getters because the same name is bound here with ResultIndexed, which
		/// yields a different site than a plain member read.
		/// </summary>
		private static readonly Dictionary<string, CallSite<Func<CallSite, object, object>>> indexedGetters = new Dictionary<string, CallSite<Func<CallSite, object, object>>>();

		private static readonly Dictionary<string, CallSite<Func<CallSite, object, object>>> methods = new Dictionary<string, CallSite<Func<CallSite, object, object>>>();

		private static readonly Dictionary<string, CallSite<Func<CallSite, Type, object, object>>> staticMethods = new Dictionary<string, CallSite<Func<CallSite, Type, object, object>>>();

		/// <summary>
		/// One index site serves every name. It is created lazily, and its index argument is bound
		/// as a constant of compile-time type int.
		/// </summary>
		private static CallSite<Func<CallSite, object, int, object>> indexer;

		public static object Get(object target, string name)
		{
			CallSite<Func<CallSite, object, object>> site = Lookup(getters, name, () => CallSite<Func<CallSite, object, object>>.Create(Binder.GetMember(CSharpBinderFlags.None, name, typeof(ComObjectCache), Args(CSharpArgumentInfoFlags.None))));
			// The lock covers only the lookup; the site runs without it.
			return site.Target(site, target);
		}

		public static object GetIndexed(object target, string name, int index)
		{
			CallSite<Func<CallSite, object, object>> member = Lookup(indexedGetters, name, () => CallSite<Func<CallSite, object, object>>.Create(Binder.GetMember(CSharpBinderFlags.ResultIndexed, name, typeof(ComObjectCache), Args(CSharpArgumentInfoFlags.None))));
			CallSite<Func<CallSite, object, int, object>> site;
			lock (sync)
			{
				if (indexer == null)
				{
					indexer = CallSite<Func<CallSite, object, int, object>>.Create(Binder.GetIndex(CSharpBinderFlags.None, typeof(ComObjectCache), Args(CSharpArgumentInfoFlags.None, CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.Constant)));
				}
				site = indexer;
			}
			// The member is read first, then the shared indexer applies index to that result.
			return site.Target(site, member.Target(member, target), index);
		}

		public static object Call(object target, string name)
		{
			// The null type-argument list means the call has no generic arguments. The context
			// type ComObjectCache decides which members are accessible to the binder.
			CallSite<Func<CallSite, object, object>> site = Lookup(methods, name, () => CallSite<Func<CallSite, object, object>>.Create(Binder.InvokeMember(CSharpBinderFlags.None, name, null, typeof(ComObjectCache), Args(CSharpArgumentInfoFlags.None))));
			return site.Target(site, target);
		}

		public static object CallStatic(string name, object argument)
		{
			// The first argument is flagged as a static type, so typeof(ComObjectCache) is treated
			// as the type itself and the call binds to one of its static methods.
			CallSite<Func<CallSite, Type, object, object>> site = Lookup(staticMethods, name, () => CallSite<Func<CallSite, Type, object, object>>.Create(Binder.InvokeMember(CSharpBinderFlags.None, name, null, typeof(ComObjectCache), Args(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType, CSharpArgumentInfoFlags.None))));
			return site.Target(site, typeof(ComObjectCache), argument);
		}

		/// <summary>
		/// create runs inside the lock, so concurrent callers asking for the same name all receive
		/// the same site. The key is only the name, so the separate dictionaries keep binding kinds
		/// apart.
		/// </summary>
		private static T Lookup<T>(Dictionary<string, T> cache, string name, Func<T> create)
		{
			lock (sync)
			{
				T site;
				if (!cache.TryGetValue(name, out site))
				{
					site = create();
					cache[name] = site;
				}
				return site;
			}
		}

		/// <summary>
		/// Produces one CSharpArgumentInfo per flag, in order, with the receiver first; the null
		/// names make every argument positional.
		/// </summary>
		private static CSharpArgumentInfo[] Args(params CSharpArgumentInfoFlags[] flags)
		{
			CSharpArgumentInfo[] result = new CSharpArgumentInfo[flags.Length];
			for (int i = 0; i < flags.Length; i++)
			{
				result[i] = CSharpArgumentInfo.Create(flags[i], null);
			}
			return result;
		}
	}
}
