using System;
using System.Runtime.CompilerServices;
using System.IO;
using Microsoft.CSharp.RuntimeBinder;

namespace soldador
{
	public partial class VbaModuleManager
	{
		/// <summary>
		/// Checks run in a fixed order and the first match returns, so a name matching several
		/// groups gets the label of the earliest one; reordering the groups changes results.
		/// </summary>
		private string EvaluateModuleState(object component)
		{
			// Both checks on the component itself come before any name test, so they override
			// whatever the name says.
			if (this.InvokeOwn(StringDecoder.zc(720522155), component))
			{
				return StringDecoder.zc(720614563);
			}
			if (this.InvokeOwn(StringDecoder.zc(720522172), component))
			{
				return StringDecoder.zc(720614721);
			}
			object text = this.InvokeOwn(StringDecoder.zc(720522161), component);
			// An unusable name gets the same label as the final fallback, so the marker groups
			// never see it.
			if (InvokeStatic(typeof(string), StringDecoder.zc(720586687), text))
			{
				return StringDecoder.zc(720587860);
			}
			// From here on, every test runs on this call's result, not on the raw name.
			text = InvokeMember(text, StringDecoder.zc(720522122));
			// The extension test comes before the marker groups, so a matching extension wins over
			// any marker.
			if ((string)InvokeStatic(typeof(Path), StringDecoder.zc(720522136), text) == StringDecoder.zc(720585959))
			{
				return StringDecoder.zc(720614563);
			}
			// Every marker test below calls this one member with a different marker; a single
			// change here changes them all.
			string memberName = StringDecoder.zc(720522855);
			if (InvokeMember(text, memberName, StringDecoder.zc(720594392))
				|| InvokeMember(text, memberName, StringDecoder.zc(720594221))
				|| InvokeMember(text, memberName, StringDecoder.zc(720594209))
				|| InvokeMember(text, memberName, StringDecoder.zc(720524725))
				|| InvokeMember(text, memberName, StringDecoder.zc(720524704))
				|| InvokeMember(text, memberName, StringDecoder.zc(720525909)))
			{
				return StringDecoder.zc(720614721);
			}
			// This group returns the same label as the first check and the extension test.
			if (InvokeMember(text, memberName, StringDecoder.zc(720579254))
				|| InvokeMember(text, memberName, StringDecoder.zc(720579231))
				|| InvokeMember(text, memberName, StringDecoder.zc(720579211))
				|| InvokeMember(text, memberName, StringDecoder.zc(720579300))
				|| InvokeMember(text, memberName, StringDecoder.zc(720579219))
				|| InvokeMember(text, memberName, StringDecoder.zc(720522218))
				|| InvokeMember(text, memberName, StringDecoder.zc(720522239)))
			{
				return StringDecoder.zc(720614563);
			}
			if (InvokeMember(text, memberName, StringDecoder.zc(720522224))
				|| InvokeMember(text, memberName, StringDecoder.zc(720522181))
				|| InvokeMember(text, memberName, StringDecoder.zc(720522201)))
			{
				return StringDecoder.zc(720522029);
			}
			if (InvokeMember(text, memberName, StringDecoder.zc(720522044))
				|| InvokeMember(text, memberName, StringDecoder.zc(720522033)))
			{
				return StringDecoder.zc(720521988);
			}
			return StringDecoder.zc(720587860);
		}

		/// <summary>
		/// The member is resolved by name at run time; an unknown name throws
		/// RuntimeBinderException instead of failing at compile time. A new call site is built on
		/// every call.
		/// </summary>
		private dynamic InvokeOwn(string methodName, object argument)
		{
			CallSite<Func<CallSite, VbaModuleManager, object, object>> site = CallSite<Func<CallSite, VbaModuleManager, object, object>>.Create(Binder.InvokeMember(CSharpBinderFlags.InvokeSimpleName, methodName, null, typeof(VbaModuleManager), new CSharpArgumentInfo[]
			{
				CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null),
				CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
			}));
			return site.Target(site, this, argument);
		}

		private static dynamic InvokeStatic(Type type, string methodName, object argument)
		{
			CallSite<Func<CallSite, Type, object, object>> site = CallSite<Func<CallSite, Type, object, object>>.Create(Binder.InvokeMember(CSharpBinderFlags.None, methodName, null, typeof(VbaModuleManager), new CSharpArgumentInfo[]
			{
				CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType, null),
				CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
			}));
			return site.Target(site, type, argument);
		}

		private static dynamic InvokeMember(object target, string methodName)
		{
			CallSite<Func<CallSite, object, object>> site = CallSite<Func<CallSite, object, object>>.Create(Binder.InvokeMember(CSharpBinderFlags.None, methodName, null, typeof(VbaModuleManager), new CSharpArgumentInfo[]
			{
				CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
			}));
			return site.Target(site, target);
		}

		/// <summary>
		/// The argument is bound as a compile-time string constant.
		/// </summary>
		private static dynamic InvokeMember(object target, string methodName, string argument)
		{
			CallSite<Func<CallSite, object, string, object>> site = CallSite<Func<CallSite, object, string, object>>.Create(Binder.InvokeMember(CSharpBinderFlags.None, methodName, null, typeof(VbaModuleManager), new CSharpArgumentInfo[]
			{
				CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
				CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.Constant, null)
			}));
			return site.Target(site, target, argument);
		}
	}
}
