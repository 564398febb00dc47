/*
 * Scans a rectangle named by a selector on a late-bound sheet object and builds a result
 * dictionary with one entry per distinct merge area found there. SearchRanges splits an optional
 * sheet prefix off the selector and clips the requested range to the sheet's used range. It then
 * walks the clipped rectangle cell by cell, stopping after 10000 cells. Every member read goes
 * through GetRangeMember, which creates one dynamic get-member call site per member name and
 * indexing mode. Those sites are kept in the static RangeMemberSites dictionary and reused by
 * later calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;

internal sealed partial class ComObjectCache
{
	/// <summary>
	/// Keys combine an indexing-mode prefix with the member name, so a name read both plainly and
	/// with an indexer gets two separate sites.
	/// </summary>
	private static readonly ConcurrentDictionary<string, CallSite<Func<CallSite, object, object>>> RangeMemberSites =
		new ConcurrentDictionary<string, CallSite<Func<CallSite, object, object>>>();

	/// <summary>解析字段选择器，并扫描范围内的合并单元格</summary>
	public static Dictionary<string, object> SearchRanges(WindowInfo info, string selector)
	{
		// 空对象安全：防止 NullReferenceException
		if (info?.Instance == null)
		{
			// Both argument checks run before the try block, so these exceptions reach the caller
			// without the wrapping applied further down.
			throw new InvalidOperationException("财务Sheet对象为null");
		}

		if (string.IsNullOrWhiteSpace(selector))
		{
			throw new ArgumentException("字段选择器不能为空", "selector");
		}

		// 初始化默认返回值（始终非null）
		Dictionary<string, object> result = new Dictionary<string, object>();
		try
		{
			// 解析工作表名称和字段选择器
			string sheetName = null;
			// Without a '!', the whole selector is the address and the sheet is read straight from
			// the instance.
			string address = selector;
			if (selector.Contains("!"))
			{
				// A split count of 2 keeps any later '!' inside the address; "'Data'!A1:C5" gives
				// sheet Data after stripping the quotes, and address A1:C5.
				string[] parts = selector.Split(new char[1] { '!' }, 2);
				sheetName = parts[0].Trim().Trim('\'', '"');
				address = parts[1].Trim();
			}

			string rowMember = RuntimeProbe.zc(720597080);
			string columnMember = RuntimeProbe.zc(720597074);
			string rowsMember = RuntimeProbe.zc(720600181);
			string columnsMember = RuntimeProbe.zc(720600142);
			string countMember = RuntimeProbe.zc(720600124);
			string rangeMember = RuntimeProbe.zc(720599541);
			string nameMember = RuntimeProbe.zc(720587885);
			string addressMember = RuntimeProbe.zc(720591688);
			string cellsMember = RuntimeProbe.zc(720600156);

			// 获取工作表对象
			object sheetContainer = GetRangeMember(info.Instance, RuntimeProbe.zc(720600622), false);
			object sheet;
			if (!string.IsNullOrEmpty(sheetName))
			{
				// The sheet name is used as an indexer key; if the lookup fails, the outer catch
				// wraps the exception.
				sheet = ((dynamic)GetRangeMember(sheetContainer, RuntimeProbe.zc(720585331), true))[sheetName];
			}
			else
			{
				sheet = GetRangeMember(info.Instance, RuntimeProbe.zc(720600091), false);
			}

			object usedRange = GetRangeMember(sheet, RuntimeProbe.zc(720600165), false);

			// 计算实际行列范围
			int usedFirstRow = (int)(dynamic)GetRangeMember(usedRange, rowMember, false);
			int usedFirstColumn = (int)(dynamic)GetRangeMember(usedRange, columnMember, false);
			// The last row is the first row plus the row count minus one; first row 3 with 10 rows
			// gives last row 12.
			int usedLastRow = (int)(usedFirstRow + (dynamic)GetRangeMember(GetRangeMember(usedRange, rowsMember, false), countMember, false) - 1);
			int usedLastColumn = (int)(usedFirstColumn + (dynamic)GetRangeMember(GetRangeMember(usedRange, columnsMember, false), countMember, false) - 1);

			object range = ((dynamic)GetRangeMember(sheet, rangeMember, true))[address];
			int rangeFirstRow = (int)(dynamic)GetRangeMember(range, rowMember, false);
			int rangeFirstColumn = (int)(dynamic)GetRangeMember(range, columnMember, false);
			int rangeLastRow = (int)(rangeFirstRow + (dynamic)GetRangeMember(GetRangeMember(range, rowsMember, false), countMember, false) - 1);
			int rangeLastColumn = (int)(rangeFirstColumn + (dynamic)GetRangeMember(GetRangeMember(range, columnsMember, false), countMember, false) - 1);

			// Intersects the requested range with the used range; requested rows 1–100 and used
			// rows 5–40 give rows 5–40.
			int startRow = Math.Max(rangeFirstRow, usedFirstRow);
			int startColumn = Math.Max(rangeFirstColumn, usedFirstColumn);
			int endRow = Math.Min(rangeLastRow, usedLastRow);
			int endColumn = Math.Min(rangeLastColumn, usedLastColumn);

			// 返回失败情况
			if (startRow > endRow || startColumn > endColumn)
			{
				// An empty intersection returns an error-state dictionary instead of throwing; the
				// match count is 0 and no scan count is stored.
				result[RuntimeProbe.zc(720599724)] = GetRangeMember(sheet, nameMember, false);
				result[RuntimeProbe.zc(720595650)] = GetRangeMember(range, addressMember, false);
				result[RuntimeProbe.zc(720597921)] = GetRangeMember(usedRange, addressMember, false);
				result[RuntimeProbe.zc(720597902)] = null;
				result["状态"] = "error";
				result["实际扫描范围"] = new List<Dictionary<string, object>>();
				result["匹配数量"] = 0;
				return result;
			}

			// 构建手动范围标识
			string manualRange = string.Format("{0}{1}:{2}{3}", new object[4]
			{
				ToColumnLetters(startColumn),
				startRow,
				ToColumnLetters(endColumn),
				endRow
			});

			// The address built from the clipped bounds, such as C5:F40, is looked up through the
			// same indexed range member as the selector address.
			object manualRangeObject = ((dynamic)GetRangeMember(sheet, rangeMember, true))[manualRange];

			// 获取工作表名称
			result[RuntimeProbe.zc(720599724)] = GetRangeMember(sheet, nameMember, false);
			result[RuntimeProbe.zc(720595650)] = GetRangeMember(range, addressMember, false);
			result[RuntimeProbe.zc(720597921)] = GetRangeMember(usedRange, addressMember, false);
			result[RuntimeProbe.zc(720597902)] = manualRange;
			result[RuntimeProbe.zc(720597792)] = startRow;
			result[RuntimeProbe.zc(720597768)] = startColumn;
			result[RuntimeProbe.zc(720597869)] = endRow;
			result[RuntimeProbe.zc(720597883)] = endColumn;
			List<Dictionary<string, object>> matches = new List<Dictionary<string, object>>();

			// A merge area covering several cells is met once per cell, so this set keeps a single
			// entry per area address.
			HashSet<string> seenAddresses = new HashSet<string>();
			int scanned = 0;
			// The cap counts cells, not rows, and both loops check it; with 200 columns, only the
			// first 50 rows are scanned.
			for (int row = startRow; row <= endRow && scanned < 10000; row++)
			{
				for (int column = startColumn; column <= endColumn && scanned < 10000; column++)
				{
					scanned++;
					// A failure on one cell is swallowed so the scan continues, but that cell
					// still counts toward the cap.
					try
					{
						object cell = ((dynamic)GetRangeMember(sheet, cellsMember, true))[row, column];
						if ((bool)(dynamic)GetRangeMember(cell, RuntimeProbe.zc(720597751), false))
						{
							object mergeArea = GetRangeMember(cell, RuntimeProbe.zc(720597719), false);
							string mergeAddress = (string)(dynamic)GetRangeMember(mergeArea, addressMember, false);
							if (!seenAddresses.Contains(mergeAddress))
							{
								seenAddresses.Add(mergeAddress);
								int areaFirstRow = (int)(dynamic)GetRangeMember(mergeArea, rowMember, false);
								int areaFirstColumn = (int)(dynamic)GetRangeMember(mergeArea, columnMember, false);
								int areaLastRow = (int)(areaFirstRow + (dynamic)GetRangeMember(GetRangeMember(mergeArea, rowsMember, false), countMember, false) - 1);
								int areaLastColumn = (int)(areaFirstColumn + (dynamic)GetRangeMember(GetRangeMember(mergeArea, columnsMember, false), countMember, false) - 1);
								// Tests the area against the clipped bounds; the final flag in the
								// entry records whether the area lies entirely inside them. Area
								// rows 4–6 against start row 5 overlap but are not contained.
								bool overlaps = areaLastRow >= startRow && areaFirstRow <= endRow && areaLastColumn >= startColumn && areaFirstColumn <= endColumn;
								if (overlaps)
								{
									// The stored value is read from the area's top-left cell, at
									// relative index [1,1].
									object firstCell = ((dynamic)GetRangeMember(mergeArea, cellsMember, true))[1, 1];
									object value = GetRangeMember(firstCell, RuntimeProbe.zc(720600144), false);
									matches.Add(new Dictionary<string, object>
									{
										["单元格地址"] = mergeAddress,
										["起始行"] = areaFirstRow,
										["起始列"] = areaFirstColumn,
										["结束行"] = areaLastRow,
										["结束列"] = areaLastColumn,
										[RuntimeProbe.zc(720598235)] = GetRangeMember(GetRangeMember(mergeArea, rowsMember, false), countMember, false),
										[RuntimeProbe.zc(720598056)] = GetRangeMember(GetRangeMember(mergeArea, columnsMember, false), countMember, false),
										["数据"] = value,
										[RuntimeProbe.zc(720595463)] = GetRangeMember(GetRangeMember(mergeArea, cellsMember, false), countMember, false),
										[RuntimeProbe.zc(720595479)] = areaFirstRow >= startRow && areaLastRow <= endRow && areaFirstColumn >= startColumn && areaLastColumn <= endColumn
									});
								}
							}
						}
					}
					catch
					{
					}
				}
			}
			result["实际扫描范围"] = matches;
			result["匹配数量"] = matches.Count;
			// Records how many cells were visited, including cells whose reads failed.
			result["扫描状态"] = scanned;
			// The warning is added whenever the counter reached the 10000-cell cap.
			if (scanned >= 10000)
			{
				result["警告"] = string.Format("扫描范围超过 {0} 行，仅扫描前 {0} 行", 10000);
			}
		}
		catch (Exception ex)
		{
			// Any failure inside the block, such as an unknown sheet or a bad address, is rethrown
			// with a message prefix and kept as the inner exception.
			throw new InvalidOperationException("解析范围时发生错误: " + ex.Message, ex);
		}

		return result;
	}

	private static object GetRangeMember(object target, string name, bool resultIndexed)
	{
		// The prefix keeps plain and indexed bindings of the same name apart, because the binder
		// flags differ.
		string key = (resultIndexed ? "1:" : "0:") + name;
		// The site binds a get-member operation with ComObjectCache as the access context and one
		// argument, the target.
		CallSite<Func<CallSite, object, object>> site = RangeMemberSites.GetOrAdd(key, _ =>
			CallSite<Func<CallSite, object, object>>.Create(Binder.GetMember(
				resultIndexed ? CSharpBinderFlags.ResultIndexed : CSharpBinderFlags.None,
				name,
				typeof(ComObjectCache),
				new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) })));
		// A call-site delegate takes the site itself as its first argument, followed by the object
		// whose member is read.
		return site.Target(site, target);
	}
}
