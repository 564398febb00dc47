/*
 * Runs a named macro through a late-bound COM application instance and reports the outcome as a
 * string-keyed dictionary. It fills the result with defaults, returns early when there is no
 * instance or no macro name, and saves the foreground window and two boolean properties of the
 * application before switching both properties off. It then tries to find the open workbook whose
 * path matches workbookPath, which decides how the macro name is qualified and which object the
 * DialogWatcher watches. While the macro runs, the watcher's Poll method runs on a background
 * thread and queues alerts. Afterwards the alerts are forwarded to the application and copied into
 * the result, the export file is read, and the saved properties and foreground window are
 * restored. Each dynamic call site lives in BinderSiteCache, is built the first time it is needed,
 * and is reused on later calls.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.CSharp.RuntimeBinder;

internal sealed partial class ComObjectCache
{
	/// <summary>
	/// Failures inside the main body are caught and written into the returned dictionary instead of
	/// being thrown, so callers read the outcome from its entries.
	/// </summary>
	public static Dictionary<string, object> RunMacro(WindowInfo window, string workbookPath, string macroName, List<object> arguments)
	{
		// Four entries to start: the macro name (or a fallback string when it is null), a flag
		// that starts false, an empty message and a null output. The same keys are overwritten
		// later, so every return path carries all four.
		Dictionary<string, object> dictionary = new Dictionary<string, object>
		{
			{
				RuntimeProbe.zc(720598816),
				macroName ?? RuntimeProbe.zc(720598832)
			},
			{
				RuntimeProbe.zc(720600887),
				false
			},
			{
				RuntimeProbe.zc(720600837),
				string.Empty
			},
			{
				RuntimeProbe.zc(720598791),
				null
			}
		};
		if (BinderSiteCache.InstanceIsTrueSite == null)
		{
			BinderSiteCache.InstanceIsTrueSite = CallSite<Func<CallSite, object, bool>>.Create(Binder.UnaryOperation(CSharpBinderFlags.None, ExpressionType.IsTrue, typeof(ComObjectCache), new CSharpArgumentInfo[1] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
		}
		if (BinderSiteCache.InstanceEqualsSite == null)
		{
			BinderSiteCache.InstanceEqualsSite = CallSite<Func<CallSite, object, object, object>>.Create(Binder.BinaryOperation(CSharpBinderFlags.None, ExpressionType.Equal, typeof(ComObjectCache), new CSharpArgumentInfo[2]
			{
				CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
				CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.Constant, null)
			}));
		}
		// The null test goes through dynamic Equal and then IsTrue because Instance is compared as
		// an object. A null window yields null through ?. and takes this same early return, so
		// window is non-null from here on.
		if (BinderSiteCache.InstanceIsTrueSite.Target(BinderSiteCache.InstanceIsTrueSite, BinderSiteCache.InstanceEqualsSite.Target(BinderSiteCache.InstanceEqualsSite, (object)(window?.Instance), null)))
		{
			dictionary[RuntimeProbe.zc(720600837)] = RuntimeProbe.zc(720598806);
			dictionary[RuntimeProbe.zc(720598791)] = RuntimeProbe.zc(720598903);
			return dictionary;
		}
		// A blank or whitespace-only name returns before any application state is read or changed.
		if (string.IsNullOrWhiteSpace(macroName))
		{
			dictionary[RuntimeProbe.zc(720600837)] = RuntimeProbe.zc(720598864);
			dictionary[RuntimeProbe.zc(720598791)] = RuntimeProbe.zc(720598711);
			return dictionary;
		}
		object application = window.Instance;
		string exportPath = null;
		// Both saved values default to true, so if reading a property fails, the final restore
		// writes true.
		bool previousFirstSetting = true;
		bool previousSecondSetting = true;
		// IntPtr.Zero means no window was captured, and the final restore checks for it to skip
		// the call.
		IntPtr previousForegroundWindow = IntPtr.Zero;
		try
		{
			// The watcher's fields are all filled in below, and they must be set before Poll
			// starts on its thread.
			DialogWatcher watcher = new DialogWatcher();
			try
			{
				// Capturing the foreground window is optional, so a failure here only turns off
				// the restore at the end.
				previousForegroundWindow = GetForegroundWindow();
			}
			catch
			{
			}
			try
			{
				if (BinderSiteCache.FirstSettingToBoolSite == null)
				{
					BinderSiteCache.FirstSettingToBoolSite = CallSite<Func<CallSite, object, bool>>.Create(Binder.Convert(CSharpBinderFlags.None, typeof(bool), typeof(ComObjectCache)));
				}
				if (BinderSiteCache.GetFirstSettingSite == null)
				{
					BinderSiteCache.GetFirstSettingSite = CallSite<Func<CallSite, object, object>>.Create(Binder.GetMember(CSharpBinderFlags.None, RuntimeProbe.zc(720599560), typeof(ComObjectCache), new CSharpArgumentInfo[1]
					{
						CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
					}));
				}
				// Reads the property and converts it to bool through a dynamic Convert site. If
				// either step throws, previousFirstSetting keeps its default of true.
				previousFirstSetting = BinderSiteCache.FirstSettingToBoolSite.Target(BinderSiteCache.FirstSettingToBoolSite, BinderSiteCache.GetFirstSettingSite.Target(BinderSiteCache.GetFirstSettingSite, application));
			}
			catch
			{
			}
			try
			{
				if (BinderSiteCache.SecondSettingToBoolSite == null)
				{
					BinderSiteCache.SecondSettingToBoolSite = CallSite<Func<CallSite, object, bool>>.Create(Binder.Convert(CSharpBinderFlags.None, typeof(bool), typeof(ComObjectCache)));
				}
				if (BinderSiteCache.GetSecondSettingSite == null)
				{
					BinderSiteCache.GetSecondSettingSite = CallSite<Func<CallSite, object, object>>.Create(Binder.GetMember(CSharpBinderFlags.None, RuntimeProbe.zc(720598678), typeof(ComObjectCache), new CSharpArgumentInfo[1]
					{
						CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
					}));
				}
				previousSecondSetting = BinderSiteCache.SecondSettingToBoolSite.Target(BinderSiteCache.SecondSettingToBoolSite, BinderSiteCache.GetSecondSettingSite.Target(BinderSiteCache.GetSecondSettingSite, application));
			}
			catch
			{
			}
			try
			{
				if (BinderSiteCache.SwitchOffFirstSettingSite == null)
				{
					BinderSiteCache.SwitchOffFirstSettingSite = CallSite<Func<CallSite, object, bool, object>>.Create(Binder.SetMember(CSharpBinderFlags.None, RuntimeProbe.zc(720599560), typeof(ComObjectCache), new CSharpArgumentInfo[2]
					{
						CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
						CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.Constant, null)
					}));
				}
				// Sets the property to false. The argument is a literal, so its binder is flagged
				// Constant, while the restore site further down is not. A failure is ignored
				// because the outer finally restores whatever value was saved.
				BinderSiteCache.SwitchOffFirstSettingSite.Target(BinderSiteCache.SwitchOffFirstSettingSite, application, false);
			}
			catch
			{
			}
			try
			{
				if (BinderSiteCache.SwitchOffSecondSettingSite == null)
				{
					BinderSiteCache.SwitchOffSecondSettingSite = CallSite<Func<CallSite, object, bool, object>>.Create(Binder.SetMember(CSharpBinderFlags.None, RuntimeProbe.zc(720598678), typeof(ComObjectCache), new CSharpArgumentInfo[2]
					{
						CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
						CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.Constant, null)
					}));
				}
				BinderSiteCache.SwitchOffSecondSettingSite.Target(BinderSiteCache.SwitchOffSecondSettingSite, application, false);
			}
			catch
			{
			}
			// workbook stays null when the path is blank, when no open workbook matches, or when
			// enumerating the collection throws.
			object workbook = null;
			if (!string.IsNullOrWhiteSpace(workbookPath))
			{
				try
				{
					string normalizedPath = PathResolver.NormalizePath(workbookPath);
					if (BinderSiteCache.WorkbooksToEnumerableSite == null)
					{
						BinderSiteCache.WorkbooksToEnumerableSite = CallSite<Func<CallSite, object, IEnumerable>>.Create(Binder.Convert(CSharpBinderFlags.None, typeof(IEnumerable), typeof(ComObjectCache)));
					}
					if (BinderSiteCache.GetWorkbooksSite == null)
					{
						BinderSiteCache.GetWorkbooksSite = CallSite<Func<CallSite, object, object>>.Create(Binder.GetMember(CSharpBinderFlags.None, RuntimeProbe.zc(720600462), typeof(ComObjectCache), new CSharpArgumentInfo[1]
						{
							CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
						}));
					}
					// The collection property is converted to IEnumerable, and each candidate's
					// path is normalized the same way as the target before the two are compared.
					// The first match wins. A candidate whose path lookup throws is skipped, and
					// the loop goes on.
					foreach (object candidate in BinderSiteCache.WorkbooksToEnumerableSite.Target(BinderSiteCache.WorkbooksToEnumerableSite, BinderSiteCache.GetWorkbooksSite.Target(BinderSiteCache.GetWorkbooksSite, application)))
					{
						try
						{
							if (PathResolver.NormalizePath(PathResolver.GetWorkbookPath(candidate)) == normalizedPath)
							{
								workbook = candidate;
								break;
							}
						}
						catch
						{
						}
					}
				}
				catch (Exception)
				{
				}
			}
			if (BinderSiteCache.WorkbookIsTrueSite == null)
			{
				BinderSiteCache.WorkbookIsTrueSite = CallSite<Func<CallSite, object, bool>>.Create(Binder.UnaryOperation(CSharpBinderFlags.None, ExpressionType.IsTrue, typeof(ComObjectCache), new CSharpArgumentInfo[1] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
			}
			if (BinderSiteCache.WorkbookNotEqualsSite == null)
			{
				BinderSiteCache.WorkbookNotEqualsSite = CallSite<Func<CallSite, object, object, object>>.Create(Binder.BinaryOperation(CSharpBinderFlags.None, ExpressionType.NotEqual, typeof(ComObjectCache), new CSharpArgumentInfo[2]
				{
					CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
					CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.Constant, null)
				}));
			}
			string qualifiedMacroName;
			// With a matched workbook, the name is built from a format string that combines the
			// workbook's name property with macroName. Otherwise macroName is passed through
			// unchanged.
			if (BinderSiteCache.WorkbookIsTrueSite.Target(BinderSiteCache.WorkbookIsTrueSite, BinderSiteCache.WorkbookNotEqualsSite.Target(BinderSiteCache.WorkbookNotEqualsSite, workbook, null)))
			{
				if (BinderSiteCache.GetWorkbookNameSite == null)
				{
					BinderSiteCache.GetWorkbookNameSite = CallSite<Func<CallSite, object, object>>.Create(Binder.GetMember(CSharpBinderFlags.None, RuntimeProbe.zc(720587885), typeof(ComObjectCache), new CSharpArgumentInfo[1]
					{
						CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
					}));
				}
				qualifiedMacroName = string.Format(RuntimeProbe.zc(720598731), BinderSiteCache.GetWorkbookNameSite.Target(BinderSiteCache.GetWorkbookNameSite, workbook), macroName);
			}
			else
			{
				qualifiedMacroName = macroName;
			}
			// With no workbook, the watcher gets a null target, which is also the value passed to
			// the open-dialog handler below.
			if (workbook == null)
			{
				watcher.target = null;
			}
			else
			{
				if (BinderSiteCache.GetWatchTargetSite == null)
				{
					BinderSiteCache.GetWatchTargetSite = CallSite<Func<CallSite, object, object>>.Create(Binder.GetMember(CSharpBinderFlags.None, RuntimeProbe.zc(720600478), typeof(ComObjectCache), new CSharpArgumentInfo[1]
					{
						CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
					}));
				}
				watcher.target = BinderSiteCache.GetWatchTargetSite.Target(BinderSiteCache.GetWatchTargetSite, workbook);
			}
			// Vbe stays null unless both the property read and the explicit conversion to the VBE
			// interop interface succeed.
			watcher.Vbe = null;
			try
			{
				if (BinderSiteCache.ToVbeSite == null)
				{
					BinderSiteCache.ToVbeSite = CallSite<Func<CallSite, object, Microsoft.Vbe.Interop.VBE>>.Create(Binder.Convert(CSharpBinderFlags.ConvertExplicit, typeof(Microsoft.Vbe.Interop.VBE), typeof(ComObjectCache)));
				}
				if (BinderSiteCache.GetVbeSite == null)
				{
					BinderSiteCache.GetVbeSite = CallSite<Func<CallSite, object, object>>.Create(Binder.GetMember(CSharpBinderFlags.None, RuntimeProbe.zc(720598747), typeof(ComObjectCache), new CSharpArgumentInfo[1]
					{
						CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
					}));
				}
				watcher.Vbe = BinderSiteCache.ToVbeSite.Target(BinderSiteCache.ToVbeSite, BinderSiteCache.GetVbeSite.Target(BinderSiteCache.GetVbeSite, application));
			}
			catch
			{
			}
			// processId stays 0 if the handle cannot be read. Otherwise the handle property is
			// converted to int, wrapped in an IntPtr, and mapped to its owning process.
			watcher.processId = 0u;
			try
			{
				if (BinderSiteCache.WindowHandleToIntSite == null)
				{
					BinderSiteCache.WindowHandleToIntSite = CallSite<Func<CallSite, object, int>>.Create(Binder.Convert(CSharpBinderFlags.ConvertExplicit, typeof(int), typeof(ComObjectCache)));
				}
				if (BinderSiteCache.GetWindowHandleSite == null)
				{
					BinderSiteCache.GetWindowHandleSite = CallSite<Func<CallSite, object, object>>.Create(Binder.GetMember(CSharpBinderFlags.None, RuntimeProbe.zc(720586298), typeof(ComObjectCache), new CSharpArgumentInfo[1]
					{
						CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
					}));
				}
				watcher.processId = NativeWindowFinder.GetProcessIdOf(new IntPtr(BinderSiteCache.WindowHandleToIntSite.Target(BinderSiteCache.WindowHandleToIntSite, BinderSiteCache.GetWindowHandleSite.Target(BinderSiteCache.GetWindowHandleSite, application))));
			}
			catch
			{
			}
			// An existing export file is emptied before the run so that the later ReadOutputFile
			// sees only what this run writes. A missing file is not created here.
			exportPath = PathResolver.GetExportScriptPath(workbookPath);
			if (!string.IsNullOrEmpty(exportPath) && System.IO.File.Exists(exportPath))
			{
				System.IO.File.WriteAllText(exportPath, string.Empty);
			}
			string shortMacroName = macroName;
			// shortMacroName keeps the text that starts one character after the last occurrence of
			// the separator, or the whole name when there is no separator.
			if (macroName.Contains(RuntimeProbe.zc(720592573)))
			{
				shortMacroName = macroName.Substring(macroName.LastIndexOf(RuntimeProbe.zc(720592573)) + 1);
			}
			try
			{
				if (BinderSiteCache.PreRunSite == null)
				{
					BinderSiteCache.PreRunSite = CallSite<Action<CallSite, object, string, string>>.Create(Binder.InvokeMember(CSharpBinderFlags.ResultDiscarded, RuntimeProbe.zc(720598573), null, typeof(ComObjectCache), new CSharpArgumentInfo[3]
					{
						CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
						CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.Constant, null),
						CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null)
					}));
				}
				// This pre-run call passes the short name, not the qualified one, along with a
				// constant first argument. If it fails, the run still goes ahead.
				BinderSiteCache.PreRunSite.Target(BinderSiteCache.PreRunSite, application, RuntimeProbe.zc(720598567), shortMacroName);
			}
			catch (Exception)
			{
			}
			// A fresh queue, the running flag and a zeroed poll time are set before the thread
			// starts, so Poll never sees state left over from an earlier run. IsBackground keeps
			// the thread from holding the process open.
			watcher.Results = new ConcurrentQueue<AlertInfo>();
			watcher.isRunning = true;
			watcher.lastPollTicks = 0L;
			Thread thread = new Thread(new ThreadStart(watcher.Poll))
			{
				IsBackground = true
			};
			thread.Start();
			try
			{
				try
				{
					// If a dialog is already open before the run, a static member of
					// ComObjectCache, resolved at runtime, is given the watch target and the VBE.
					// The 600 ms sleep follows that call.
					if (NativeWindowFinder.IsErrorDialogOpen())
					{
						if (BinderSiteCache.HandleOpenDialogSite == null)
						{
							BinderSiteCache.HandleOpenDialogSite = CallSite<Action<CallSite, Type, object, Microsoft.Vbe.Interop.VBE>>.Create(Binder.InvokeMember(CSharpBinderFlags.ResultDiscarded, RuntimeProbe.zc(720598580), null, typeof(ComObjectCache), new CSharpArgumentInfo[3]
							{
								CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType, null),
								CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
								CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null)
							}));
						}
						BinderSiteCache.HandleOpenDialogSite.Target(BinderSiteCache.HandleOpenDialogSite, typeof(ComObjectCache), watcher.target, watcher.Vbe);
						Thread.Sleep(600);
					}
				}
				catch (Exception)
				{
				}
				// With a non-empty argument list, the qualified name is followed by the list as an
				// object array. A null or empty list uses the single-argument call.
				if (arguments != null && arguments.Count > 0)
				{
					if (BinderSiteCache.RunWithArgumentsSite == null)
					{
						BinderSiteCache.RunWithArgumentsSite = CallSite<Action<CallSite, object, string, object[]>>.Create(Binder.InvokeMember(CSharpBinderFlags.ResultDiscarded, RuntimeProbe.zc(720598573), null, typeof(ComObjectCache), new CSharpArgumentInfo[3]
						{
							CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
							CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null),
							CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null)
						}));
					}
					BinderSiteCache.RunWithArgumentsSite.Target(BinderSiteCache.RunWithArgumentsSite, application, qualifiedMacroName, arguments.ToArray());
				}
				else
				{
					if (BinderSiteCache.RunSite == null)
					{
						BinderSiteCache.RunSite = CallSite<Action<CallSite, object, string>>.Create(Binder.InvokeMember(CSharpBinderFlags.ResultDiscarded, RuntimeProbe.zc(720598573), null, typeof(ComObjectCache), new CSharpArgumentInfo[2]
						{
							CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
							CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null)
						}));
					}
					BinderSiteCache.RunSite.Target(BinderSiteCache.RunSite, application, qualifiedMacroName);
				}
				// The flag becomes true only when the run call returns without throwing. The
				// message is built around the unqualified macroName.
				dictionary[RuntimeProbe.zc(720600887)] = true;
				dictionary[RuntimeProbe.zc(720600837)] = RuntimeProbe.zc(720598537) + macroName + RuntimeProbe.zc(720598530);
			}
			finally
			{
				// This inner finally runs after both a successful and a failed run, before the
				// outer catch sees any exception. Clearing isRunning asks Poll to stop, and Join
				// waits at most 500 ms before the method carries on whether or not the thread has
				// ended.
				watcher.isRunning = false;
				thread.Join(500);
				List<AlertInfo> alerts = new List<AlertInfo>();
				AlertInfo dequeued;
				// Draining into a list keeps the alerts in queue order, so they can be logged and
				// then turned into result rows.
				while (watcher.Results.TryDequeue(out dequeued))
				{
					alerts.Add(dequeued);
				}
				foreach (AlertInfo alert in alerts)
				{
					try
					{
						// Each alert becomes a four-field line (time, title, message, button),
						// with empty strings for nulls. A failure while logging one alert skips
						// only that alert.
						string logLine = string.Format(RuntimeProbe.zc(720598637), new object[4]
						{
							alert.DetectedAt,
							alert.Title ?? string.Empty,
							alert.Message ?? string.Empty,
							alert.ClickedButton ?? string.Empty
						});
						if (BinderSiteCache.LogAlertSite == null)
						{
							BinderSiteCache.LogAlertSite = CallSite<Action<CallSite, object, string, string>>.Create(Binder.InvokeMember(CSharpBinderFlags.ResultDiscarded, RuntimeProbe.zc(720598573), null, typeof(ComObjectCache), new CSharpArgumentInfo[3]
							{
								CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
								CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.Constant, null),
								CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null)
							}));
						}
						BinderSiteCache.LogAlertSite.Target(BinderSiteCache.LogAlertSite, application, RuntimeProbe.zc(720597406), logLine);
					}
					catch (Exception)
					{
					}
				}
				try
				{
					if (BinderSiteCache.PostRunSite == null)
					{
						BinderSiteCache.PostRunSite = CallSite<Action<CallSite, object, string>>.Create(Binder.InvokeMember(CSharpBinderFlags.ResultDiscarded, RuntimeProbe.zc(720598573), null, typeof(ComObjectCache), new CSharpArgumentInfo[2]
						{
							CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
							CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.Constant, null)
						}));
					}
					// The post-run call takes a single constant argument, and a failure in it is
					// ignored.
					BinderSiteCache.PostRunSite.Target(BinderSiteCache.PostRunSite, application, RuntimeProbe.zc(720597487));
				}
				catch (Exception)
				{
				}
				// The output entry is set from the export file even when the run threw. exportPath
				// is always assigned by this point, because the inner try starts after it.
				dictionary[RuntimeProbe.zc(720598791)] = ReadOutputFile(exportPath);
				if (alerts.Count > 0)
				{
					List<Dictionary<string, object>> alertRows = new List<Dictionary<string, object>>();
					foreach (AlertInfo alert in alerts)
					{
						// Each row uses the message key shared with the top-level result, and its
						// detection time is formatted with a fixed format string.
						alertRows.Add(new Dictionary<string, object>
						{
							{
								RuntimeProbe.zc(720597474),
								alert.Title ?? string.Empty
							},
							{
								RuntimeProbe.zc(720600837),
								alert.Message ?? string.Empty
							},
							{
								RuntimeProbe.zc(720597494),
								alert.ClickedButton ?? string.Empty
							},
							{
								RuntimeProbe.zc(720597442),
								alert.DetectedAt.ToString(RuntimeProbe.zc(720597293))
							}
						});
					}
					dictionary[RuntimeProbe.zc(720597303)] = alertRows;
					// The message is replaced by the last alert's message (or a fallback) only
					// when the flag is still false and the message is blank.
					if (!(dictionary[RuntimeProbe.zc(720600887)] as bool?).GetValueOrDefault() && string.IsNullOrWhiteSpace(dictionary[RuntimeProbe.zc(720600837)] as string))
					{
						dictionary[RuntimeProbe.zc(720600837)] = ((alertRows[alertRows.Count - 1][RuntimeProbe.zc(720600837)]?.ToString()) ?? RuntimeProbe.zc(720597250));
					}
				}
			}
		}
		catch (Exception ex)
		{
			// Any exception from the main body clears the flag and puts the exception text into
			// the message entry.
			dictionary[RuntimeProbe.zc(720600887)] = false;
			dictionary[RuntimeProbe.zc(720600837)] = RuntimeProbe.zc(720597345) + ex.Message;
			// Output read in the inner finally is kept. Only a still-null output gets the error
			// text, wrapped in a fixed prefix and suffix.
			if (dictionary[RuntimeProbe.zc(720598791)] == null)
			{
				dictionary[RuntimeProbe.zc(720598791)] = RuntimeProbe.zc(720597324) + ex.Message + RuntimeProbe.zc(720598184);
			}
		}
		finally
		{
			try
			{
				if (BinderSiteCache.RestoreFirstSettingSite == null)
				{
					BinderSiteCache.RestoreFirstSettingSite = CallSite<Func<CallSite, object, bool, object>>.Create(Binder.SetMember(CSharpBinderFlags.None, RuntimeProbe.zc(720599560), typeof(ComObjectCache), new CSharpArgumentInfo[2]
					{
						CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
						CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null)
					}));
				}
				// Writes back the value read before the run, or true if that read failed. This
				// site is not flagged Constant because its argument is a variable.
				BinderSiteCache.RestoreFirstSettingSite.Target(BinderSiteCache.RestoreFirstSettingSite, application, previousFirstSetting);
			}
			catch
			{
			}
			try
			{
				if (BinderSiteCache.RestoreSecondSettingSite == null)
				{
					BinderSiteCache.RestoreSecondSettingSite = CallSite<Func<CallSite, object, bool, object>>.Create(Binder.SetMember(CSharpBinderFlags.None, RuntimeProbe.zc(720598678), typeof(ComObjectCache), new CSharpArgumentInfo[2]
					{
						CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
						CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null)
					}));
				}
				BinderSiteCache.RestoreSecondSettingSite.Target(BinderSiteCache.RestoreSecondSettingSite, application, previousSecondSetting);
			}
			catch
			{
			}
			try
			{
				// Focus is handed back only when a window was captured and a different window is
				// now in front. Failures are ignored so that they cannot replace the result.
				if (previousForegroundWindow != IntPtr.Zero && GetForegroundWindow() != previousForegroundWindow)
				{
					SetForegroundWindow(previousForegroundWindow);
				}
			}
			catch
			{
			}
		}
		// The early returns above hand back the dictionary directly. Every other path ends here
		// with its entries already set.
		return dictionary;
	}
}
