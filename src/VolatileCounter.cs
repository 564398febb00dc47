/*
 * Copies the volatile counter into a caller's variable of one of several widths, and clears arrays
 * or ranges of them.
 */
using System;

internal static class VolatileCounter
{
	private static volatile int _global;
	private static volatile int _hiddenGlobalBarrier;

	public static void LoadCounter(ref byte reference)
	{
		// Narrowing keeps the low bits: a counter of 300 is read into a byte as 44.
		reference = (byte)_global;
		_hiddenGlobalBarrier = reference;
	}

	public static void LoadCounter(ref int reference)
	{
		reference = _global;
		_hiddenGlobalBarrier = reference;
	}

	public static void LoadCounter(ref long reference)
	{
		reference = _global;
		_hiddenGlobalBarrier = (int)reference;
	}

	public static void LoadCounter(ref char reference)
	{
		reference = (char)_global;
		_hiddenGlobalBarrier = reference;
	}

	public static void ClearArray(Array values, int index, int count)
	{
		Array.Clear(values, index, count);
	}

	public static void ClearArray(Array values)
	{
		// Clears from index 0 as many elements as the first dimension holds, which is the whole
		// array when it has one dimension.
		ClearArray(values, 0, values.GetLength(0));
	}
}
