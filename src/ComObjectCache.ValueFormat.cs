/*
 * Turns late-bound values into strings and small property maps by invoking members through dynamic
 * call sites that are created lazily and then cached in ValueSites. ReadProperties reads three
 * members from a target and passes one of them through FormatValue. Binder and conversion failures
 * are caught, giving null or a fallback text.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;

internal sealed partial class ComObjectCache {
    private const int ExcelNone = -4142;

    /// <summary>
    /// Each field stays null until the helper it is passed to by ref creates the site, and later
    /// calls reuse it.
    /// </summary>
    private static class ValueSites {
      internal static CallSite<Func<CallSite, object, object>> TextCall;
      internal static CallSite<Func<CallSite, Type, object, object>> ConvertCall;
      internal static CallSite<Func<CallSite, object, object>> FirstMember;
      internal static CallSite<Func<CallSite, object, object>> SecondMember;
      internal static CallSite<Func<CallSite, object, object>> ThirdMember;
    }

    private static string FormatValue(object value) {
      try {
        if ((dynamic) value == null) {
          return null;
        }
        // A boxed int equal to ExcelNone gives null, and any other int is formatted without
        // masking, so -1 stays -1.
        if (value is int) {
          int code = (int) value;
          if (code == ExcelNone) {
            return null;
          }
          return string.Format(RuntimeProbe.zc(720596731), code);
        }
        // The dynamic result is converted to int at runtime, and a failing call or conversion
        // falls to the catch below.
        int number = InvokeStatic(ref ValueSites.ConvertCall, typeof (Convert), RuntimeProbe.zc(720596681), value);
        if (number == 0 && InvokeParameterless(value) == RuntimeProbe.zc(720589969)) {
          return RuntimeProbe.zc(720596703);
        }
        // Masking keeps the low 24 bits, so 0x12ABCDEF becomes 0xABCDEF and negative numbers
        // become non-negative.
        return string.Format(RuntimeProbe.zc(720596731), number & 0xFFFFFF);
      } catch {
        // This fallback call can itself throw out of the method.
        return value == null ? null : InvokeParameterless(value);
      }
    }

    private static Dictionary<string, object> ReadProperties(object value) {
      try {
        Dictionary<string, object> properties = new Dictionary<string, object>();
        properties[RuntimeProbe.zc(720596525)] = InvokeParameterless(GetMemberValue(ref ValueSites.FirstMember, RuntimeProbe.zc(720596513), value));
        properties[RuntimeProbe.zc(720596355)] = FormatValue(GetMemberValue(ref ValueSites.SecondMember, RuntimeProbe.zc(720600966), value));
        properties[RuntimeProbe.zc(720596490)] = InvokeParameterless(GetMemberValue(ref ValueSites.ThirdMember, RuntimeProbe.zc(720586078), value));
        return properties;
      } catch {
        return null;
      }
    }

    private static dynamic InvokeParameterless(object target) {
      if (ValueSites.TextCall == null) {
        ValueSites.TextCall = CallSite<Func<CallSite, object, object>>.Create(Binder.InvokeMember(CSharpBinderFlags.None, RuntimeProbe.zc(720600571), null, typeof (ComObjectCache), new CSharpArgumentInfo[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
      }
      return ValueSites.TextCall.Target(ValueSites.TextCall, target);
    }

    private static dynamic InvokeStatic(ref CallSite<Func<CallSite, Type, object, object>> site, Type type, string name, object argument) {
      if (site == null) {
        // The member name is bound when the site is created, so later calls that reuse this site
        // with another name still invoke the first one.
        site = CallSite<Func<CallSite, Type, object, object>>.Create(Binder.InvokeMember(CSharpBinderFlags.None, name, null, typeof (ComObjectCache), new CSharpArgumentInfo[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType, null), CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
      }
      return site.Target(site, type, argument);
    }

    private static object GetMemberValue(ref CallSite<Func<CallSite, object, object>> site, string name, object target) {
      if (site == null) {
        site = CallSite<Func<CallSite, object, object>>.Create(Binder.GetMember(CSharpBinderFlags.None, name, typeof (ComObjectCache), new CSharpArgumentInfo[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
      }
      return site.Target(site, target);
    }
}
