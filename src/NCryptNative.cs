/*
 * Declares P/Invoke entry points into the Windows ncrypt.dll for opening a key storage provider,
 * importing a key blob and encrypting with that key, together with safe handle types that free
 * these objects through NCryptFreeObject. Each import returns the raw status code, which callers
 * hand to ThrowIfFailed to turn any nonzero result into an exception.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// Windows 原生 NCrypt 封装
/// </summary>
internal static class NCryptNative
{
	#region Windows 原生 API 定义

	/// <summary>释放密钥/Provider 句柄</summary>
	[DllImport("ncrypt.dll", EntryPoint = "NCryptFreeObject")]
	public static extern uint FreeObject(IntPtr hObject);

	/// <summary>加解密核心接口</summary>
	[DllImport("ncrypt.dll", EntryPoint = "NCryptEncrypt")]
	public static extern uint Encrypt(
		NCryptKeyHandle hKey,
		[MarshalAs(UnmanagedType.LPArray)] byte[] pbInput,
		int cbInput,
		IntPtr pPaddingInfo,
		[MarshalAs(UnmanagedType.LPArray)] byte[] pbOutput,
		int cbOutput,
		out int pcbResult,
		int dwFlags);

	/// <summary>密钥导入接口</summary>
	[DllImport("ncrypt.dll", EntryPoint = "NCryptImportKey", CharSet = CharSet.Unicode)]
	public static extern uint ImportKey(
		NCryptProviderHandle hProvider,
		IntPtr hImportKey,
		string pszBlobType,
		IntPtr pParameterList,
		out NCryptKeyHandle phKey,
		[MarshalAs(UnmanagedType.LPArray)] byte[] pbData,
		int cbData,
		uint dwFlags);

	/// <summary>打开密钥存储提供程序</summary>
	[DllImport("ncrypt.dll", EntryPoint = "NCryptOpenStorageProvider", CharSet = CharSet.Unicode)]
	public static extern uint OpenStorageProvider(
		out NCryptProviderHandle phProvider,
		string pszProviderName,
		uint dwFlags);

	#endregion

	#region 内部安全句柄类
	/// <summary>密钥安全句柄</summary>
	[SecurityCritical]
	public sealed class NCryptKeyHandle : SafeHandleZeroOrMinusOneIsInvalid
	{
		public NCryptKeyHandle() : base(true) { }
		/// <summary>
		/// Only a zero handle counts as invalid here, replacing the base class rule that also
		/// rejects -1.
		/// </summary>
		public override bool IsInvalid => handle == IntPtr.Zero;
		/// <summary>
		/// Reports a successful release only when NCryptFreeObject returns 0.
		/// </summary>
		protected override bool ReleaseHandle() => FreeObject(handle) == 0;
	}

	/// <summary>Provider 安全句柄</summary>
	[SecurityCritical]
	public sealed class NCryptProviderHandle : SafeHandleZeroOrMinusOneIsInvalid
	{
		public NCryptProviderHandle() : base(true) { }
		public override bool IsInvalid => handle == IntPtr.Zero;
		protected override bool ReleaseHandle() => FreeObject(handle) == 0;
	}
	#endregion

	/// <summary>密钥数据头</summary>
	public struct NativeKeyHeader
	{
		/// <summary>
		/// Six 4-byte fields in the default sequential layout, so the header occupies 24 bytes.
		/// </summary>
		public uint Version;
		public int KeyLength;
		public int Flags;
		public int Reserved1;
		public int Reserved2;
		public int Reserved3;
	}

	/// <summary>Win32错误校验</summary>
	public static void ThrowIfFailed(uint result)
	{
		// The message is the status in decimal, so a status written in hex elsewhere has to be
		// converted to match it.
		if (result != 0)
			throw new InvalidOperationException(result.ToString());
	}
}
