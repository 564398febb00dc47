/*
 * Holds several mostly independent helpers: JSON message types whose type field defaults to a
 * fixed string, a SHA-1 hasher that gathers bytes into 32-bit words, a decoder that removes type-2
 * padding from blocks produced by an inner jh engine, numeric value wrappers selected by kind
 * number, and a modal file-picking property editor. RemoteCheckClient sends a product query over
 * one shared HttpClient and compares the cleaned reply with an expected text. StartBackgroundCheck
 * and QueueCheck hand that work to FetchResultText and FetchResultTextAsync. CheckResultCode
 * repeats the same request but reduces the outcome to a 0/1 code. Fixed strings throughout come
 * from RuntimeProbe.zc with numeric keys.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using Newtonsoft.Json;

internal sealed partial class CallSiteHost
{
	/// <summary>
	/// Dynamic-binding call sites, typed by delegate shape: for example AddSite takes two object
	/// operands and yields an object, and IsTrueSite and EqualsSite reduce one object to a bool.
	/// Nothing in this class creates them, so each stays null until some other code assigns it.
	/// </summary>
	private static class CallSiteFields
	{
		public static CallSite<Func<CallSite, object, object, object>> AddSite;

		public static CallSite<Func<CallSite, object, bool>> IsTrueSite;

		public static CallSite<Func<CallSite, object, object>> GetItemSite;

		public static CallSite<Func<CallSite, object, object>> SetItemSite;

		public static CallSite<Func<CallSite, object, object>> ConvertSite;

		public static CallSite<Func<CallSite, object, bool>> EqualsSite;

		public static CallSite<Func<CallSite, object, object>> PropertySite;

		public static CallSite<Func<CallSite, object, System.Collections.IEnumerable>> EnumerableSite;
	}
}

/// <summary>
/// Works one block at a time and reuses one work buffer for every call, so a single instance should
/// not decode blocks from several threads at once.
/// </summary>
internal sealed class Pkcs1PaddingStream : IBlockTransform, IDisposable
{
	public Pkcs1PaddingStream(jh engine)
	{
		// Checks run in order: a null engine is rejected first, then an engine whose cyb() returns
		// true is refused before any state is stored.
		bool isMissing = engine == null;
		if (isMissing)
		{
			throw new ArgumentNullException();
		}
		bool isUnsupported = engine.cyb();
		if (isUnsupported)
		{
			throw new NotSupportedException();
		}
		this.inner = engine;
		// The work buffer is sized to the engine's full block, because DecryptBlock has the whole
		// unpadded block written into it before the padding is examined.
		this.workBuffer = new byte[engine.__n709c9bd2f0b00244e6c30704()];
		this.blockSize = this.ComputeBlockSize();
		this.keySize = this.ComputeKeySize();
	}

	private int ComputeBlockSize()
	{
		return this.inner.__nf73333ed0164304ec7871abb();
	}

	private int ComputeKeySize()
	{
		// Valid padding needs the separator at index 9 or later, so the payload is at most the
		// block length minus 10 bytes; for a 128-byte block that is 118 bytes.
		return this.inner.__n709c9bd2f0b00244e6c30704() - 10;
	}

	public int GetBlockSize()
	{
		return this.blockSize;
	}

	public int GetKeySize()
	{
		return this.keySize;
	}

	public int TransformBlock(byte[] encrypted, int inputOffset, int length, byte[] output, int outputOffset, RandomNumberGenerator random)
	{
		return this.DecryptBlock(encrypted, inputOffset, length, output, outputOffset, random);
	}

	/// <summary>
	/// Expects the block to start with type byte 2, followed by nonzero filler, a zero separator,
	/// then the payload, which is the PKCS #1 v1.5 encryption layout without its leading zero byte.
	/// </summary>
	private int DecryptBlock(byte[] encrypted, int inputOffset, int length, byte[] output, int outputOffset, RandomNumberGenerator random)
	{
		int blockLength = this.inner.__n709c9bd2f0b00244e6c30704();
		byte[] block = this.workBuffer;
		this.inner.__nf73333ed0164304ec7871abb(encrypted, inputOffset, length, block, 0, random);
		byte blockType = block[0];
		int expectedType = 2;
		bool wrongType = blockType != expectedType;
		// The search starts after the type byte. A missing separator returns -1, so start becomes
		// 0 and fails the test below the same way as a short filler does.
		int start = Pkcs1PaddingStream.FindSeparator(blockType, block, 0, blockLength);
		start++;
		// Both conditions are combined with a non-short-circuit OR. Example: type 2 with the
		// separator at index 5 gives start 6, which is below 10 and is rejected, because there are
		// fewer than 8 filler bytes.
		bool invalid = wrongType | start < 10;
		if (invalid)
		{
			string message = RuntimeProbe.zc(720590616);
			throw new InvalidOperationException(message);
		}
		// Example: blockLength 128 and the separator at index 120 give start 121, so 7 payload
		// bytes are copied; output needs that much room after outputOffset or BlockCopy throws.
		int count = blockLength - start;
		Buffer.BlockCopy(block, start, output, outputOffset, count);
		return count;
	}

	private static int FindSeparator(byte blockType, byte[] block, int offset, int length)
	{
		for (int i = offset + 1; i != offset + length; i++)
		{
			bool isSeparator = block[i] == 0;
			if (isSeparator)
			{
				return i;
			}
		}
		return -1;
	}

	/// <summary>
	/// Disposes the engine only once and then clears it, so a second Dispose does nothing. Any
	/// transform after this point has no engine to call.
	/// </summary>
	public void Dispose()
	{
		bool hasInner = this.inner != null;
		if (hasInner)
		{
			this.inner.Dispose();
			this.inner = null;
		}
	}

	private jh inner;

	private byte[] workBuffer;

	private readonly int blockSize;

	private readonly int keySize;
}

/// <summary>
/// JSON shape for a reply to a request: the JsonProperty names fix the camelCase keys, and Type is
/// filled with a fixed string at construction so it is written even when no caller sets it.
/// </summary>
internal sealed class ActionResponse : MessageHeader
{
	public ActionResponse()
	{
	}

	[JsonProperty("type")]
	public string Type
	{
		get
		{
			return this.type;
		}
		set
		{
			this.type = value;
		}
	}

	[JsonProperty("requestId")]
	public string RequestId
	{
		get
		{
			return this.requestId;
		}
		set
		{
			this.requestId = value;
		}
	}

	[JsonProperty("action")]
	public string Action
	{
		get
		{
			return this.action;
		}
		set
		{
			this.action = value;
		}
	}

	[JsonProperty("success")]
	public bool Success
	{
		get
		{
			return this.success;
		}
		set
		{
			this.success = value;
		}
	}

	[JsonProperty("message")]
	public string Message
	{
		get
		{
			return this.message;
		}
		set
		{
			this.message = value;
		}
	}

	private string requestId;

	private string action;

	private bool success;

	private string message;

	private string type = RuntimeProbe.zc(720625596);
}

internal sealed partial class RemoteCheckClient
{
	public RemoteCheckClient()
	{
	}

	/// <summary>
	/// Blocks the calling thread on .Result, so calling this on a UI thread freezes that thread for
	/// up to the timeout. Failures surface wrapped in an AggregateException and are caught below.
	/// </summary>
	internal static string FetchResultText(string product, Action onSuccess)
	{
		string result;
		try
		{
			string url = RuntimeProbe.zc(720528739) + Uri.EscapeDataString(product);
			// GetAsync with the default completion option buffers the whole body before it
			// completes, so this 10-second token covers both the connect and the download.
			using (CancellationTokenSource cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(10.0)))
			{
				HttpResponseMessage response = RemoteCheckClient.Client.GetAsync(url, cancellationTokenSource.Token).Result;
				response.EnsureSuccessStatusCode();
				// The reply is normalised by removing every occurrence of one fixed substring and
				// then trimming whitespace, before it is compared exactly with the expected text.
				string text = response.Content.ReadAsStringAsync().Result.Replace(RuntimeProbe.zc(720594934), string.Empty).Trim();
				bool isExpected = text == RuntimeProbe.zc(720589969);
				if (isExpected)
				{
					bool hasCallback = onSuccess != null;
					if (hasCallback)
					{
						// The callback runs inside the try block, so an exception it throws is
						// caught below and the method returns null even though the check matched.
						onSuccess();
					}
				}
				result = text;
			}
		}
		catch (Exception ex)
		{
			// Any failure, including a non-success status from EnsureSuccessStatusCode, is
			// reported through VolumeInfo.jgs with the exception message, and null tells the
			// caller that no reply text is available.
			VolumeInfo.jgs(RuntimeProbe.zc(720528527) + ex.Message);
			result = null;
		}
		return result;
	}

	/// <summary>
	/// Same request and normalisation as FetchResultText, but it only returns 0 when the text
	/// matches and 1 for a mismatch, a timeout or any other error. It invokes no callback and
	/// reports nothing.
	/// </summary>
	internal static int CheckResultCode(string product)
	{
		int result;
		try
		{
			string url = RuntimeProbe.zc(720528739) + Uri.EscapeDataString(product);
			using (CancellationTokenSource cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(10.0)))
			{
				HttpResponseMessage response = RemoteCheckClient.Client.GetAsync(url, cancellationTokenSource.Token).Result;
				response.EnsureSuccessStatusCode();
				string text = response.Content.ReadAsStringAsync().Result.Replace(RuntimeProbe.zc(720594934), string.Empty).Trim();
				result = ((text != RuntimeProbe.zc(720589969)) ? 1 : 0);
			}
		}
		catch (Exception)
		{
			result = 1;
		}
		return result;
	}

	/// <summary>
	/// Awaits without ConfigureAwait, so after each await it resumes on the caller's
	/// synchronization context if there is one. Otherwise it mirrors FetchResultText, returning
	/// null on failure.
	/// </summary>
	internal static async Task<string> FetchResultTextAsync(string product, Action onSuccess)
	{
		string result;
		try
		{
			string url = RuntimeProbe.zc(720528739) + Uri.EscapeDataString(product);
			using (CancellationTokenSource cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(10.0)))
			{
				HttpResponseMessage response = await RemoteCheckClient.Client.GetAsync(url, cancellationTokenSource.Token);
				response.EnsureSuccessStatusCode();
				string content = await response.Content.ReadAsStringAsync();
				string text = content.Replace(RuntimeProbe.zc(720594934), string.Empty).Trim();
				bool isExpected = text == RuntimeProbe.zc(720589969);
				if (isExpected)
				{
					bool hasCallback = onSuccess != null;
					if (hasCallback)
					{
						onSuccess();
					}
				}
				result = text;
			}
		}
		catch (Exception ex)
		{
			VolumeInfo.jgs(RuntimeProbe.zc(720528527) + ex.Message);
			result = null;
		}
		return result;
	}

	/// <summary>
	/// Runs the blocking fetch on a dedicated background thread, which does not keep the process
	/// alive. Both callbacks run on that thread, so code that updates Windows Forms controls must
	/// marshal back itself.
	/// </summary>
	internal static Thread StartBackgroundCheck(string product, Action onSuccess, Action<string> callback)
	{
		RemoteCheckClient.ThreadCheckArgs args = new RemoteCheckClient.ThreadCheckArgs();
		args.query = product;
		args.onSuccess = onSuccess;
		args.onResult = callback;
		Thread thread = new Thread(new ThreadStart(args.hah));
		thread.IsBackground = true;
		thread.Name = RuntimeProbe.zc(720528530);
		thread.Start();
		return thread;
	}

	/// <summary>
	/// Runs the async fetch on the thread pool and discards the returned task, so the caller gets
	/// no completion signal, and an exception thrown by the result callback stays inside that
	/// unobserved task.
	/// </summary>
	internal static void QueueCheck(string product, Action onSuccess, Action<string> callback)
	{
		RemoteCheckClient.CheckRunner runner = new RemoteCheckClient.CheckRunner();
		runner.query = product;
		runner.onSuccess = onSuccess;
		runner.onResult = callback;
		Task.Run(new Func<Task>(runner.RunAsync));
	}

	/// <summary>
	/// One HttpClient is shared by every check, so concurrent checks reuse its connections instead
	/// of each creating a client.
	/// </summary>
	private static readonly HttpClient Client = new HttpClient();

	/// <summary>
	/// Carries the arguments for QueueCheck into the pool task, then forwards the fetched text
	/// (null on failure) to onResult.
	/// </summary>
	private sealed class CheckRunner
	{
		public CheckRunner()
		{
		}

		public async Task RunAsync()
		{
			string text = await RemoteCheckClient.FetchResultTextAsync(this.query, this.onSuccess);
			bool hasCallback = this.onResult != null;
			if (hasCallback)
			{
				this.onResult(text);
			}
		}

		public string query;

		public Action onSuccess;

		public Action<string> onResult;
	}

	private sealed partial class ThreadCheckArgs
	{
		public ThreadCheckArgs()
		{
		}

		/// <summary>
		/// Thread body of StartBackgroundCheck: the blocking fetch, then the callback with its text
		/// (null when the check failed).
		/// </summary>
		public void hah()
		{
			string text = RemoteCheckClient.FetchResultText(this.query, this.onSuccess);
			bool hasCallback = this.onResult != null;
			if (hasCallback)
			{
				this.onResult(text);
			}
		}

		public string query;

		public Action onSuccess;

		public Action<string> onResult;
	}
}

/// <summary>
/// Computes SHA-1 incrementally. Bytes are packed big-endian into 32-bit words, and 16 words make
/// one 64-byte block that ProcessWords compresses into h1..h5. WriteHash pads the input, emits the
/// digest and resets the state.
/// </summary>
internal sealed class Sha1Hasher
{
	public Sha1Hasher()
	{
		this.wordBuffer = new byte[4];
		// Reset sets the standard SHA-1 initial values, so a new instance is ready to hash at
		// once.
		this.Reset();
	}

	public Sha1Hasher(Sha1Hasher other)
	{
		// The words array already exists from its field initializer when this runs, which
		// CopyState depends on for its Array.Copy.
		this.CopyState(other);
	}

	/// <summary>
	/// Each completed 4-byte group becomes one word through ProcessBlock, which names a single-word
	/// step despite its name.
	/// </summary>
	public void UpdateByte(byte input)
	{
		this.wordBuffer[this.wordBufferOffset++] = input;
		bool isFull = this.wordBufferOffset == this.wordBuffer.Length;
		if (isFull)
		{
			this.ProcessBlock(this.wordBuffer, 0);
			this.wordBufferOffset = 0;
		}
		this.byteCount += 1L;
	}

	/// <summary>
	/// Tops up a pending partial word first, then takes whole words straight from data, then
	/// buffers the tail. Example: 1 byte pending and length 10 gives 3 bytes to finish the word,
	/// limit (7 &amp; -4) + 3 = 7 for one direct word, and 3 bytes left buffered.
	/// </summary>
	public void UpdateRange(byte[] data, int offset, int length)
	{
		// A negative length is treated as zero, so nothing is read and byteCount does not change.
		length = Math.Max(0, length);
		int index = 0;
		bool hasPending = this.wordBufferOffset != 0;
		if (hasPending)
		{
			while (index < length)
			{
				this.wordBuffer[this.wordBufferOffset++] = data[offset + index++];
				bool isFull = this.wordBufferOffset == 4;
				if (isFull)
				{
					this.ProcessBlock(this.wordBuffer, 0);
					this.wordBufferOffset = 0;
					break;
				}
			}
		}
		int limit = ((length - index & -4) + index);
		while (index < limit)
		{
			this.ProcessBlock(data, offset + index);
			index += 4;
		}
		while (index < length)
		{
			this.wordBuffer[this.wordBufferOffset++] = data[offset + index++];
		}
		this.byteCount += (long)length;
	}

	public void Finish()
	{
		// The bit count is captured before the padding bytes are fed, because UpdateByte also
		// increases byteCount.
		long bitLength = this.byteCount << 3;
		// Example for the 3-byte input "abc": 0x80 completes the word, no zero bytes follow,
		// SetBitLength stores 0 and 24 in words 14 and 15, and ProcessWords compresses the single
		// block.
		this.UpdateByte(128);
		while (this.wordBufferOffset != 0)
		{
			this.UpdateByte(0);
		}
		this.SetBitLength(bitLength);
		this.ProcessWords();
	}

	public int GetBlockSize()
	{
		return 64;
	}

	private void CopyState(Sha1Hasher other)
	{
		this.wordBuffer = new byte[other.wordBuffer.Length];
		Buffer.BlockCopy(other.wordBuffer, 0, this.wordBuffer, 0, other.wordBuffer.Length);
		this.wordBufferOffset = other.wordBufferOffset;
		this.byteCount = other.byteCount;
		this.h1 = other.h1;
		this.h2 = other.h2;
		this.h3 = other.h3;
		this.h4 = other.h4;
		this.h5 = other.h5;
		Array.Copy(other.words, 0, this.words, 0, other.words.Length);
		this.wordOffset = other.wordOffset;
	}

	public int GetDigestSize()
	{
		return 20;
	}

	public void ProcessBlock(byte[] incoming, int inOff)
	{
		this.words[this.wordOffset] = Sha1Hasher.ReadUInt32(incoming, inOff);
		bool isFull = ++this.wordOffset == 16;
		if (isFull)
		{
			this.ProcessWords();
		}
	}

	public void SetBitLength(long bitLength)
	{
		// If word 15 or beyond is already used, the length has no room in this block, so the
		// current block is compressed first and the length goes into a fresh, zeroed block.
		bool noRoom = this.wordOffset > 14;
		if (noRoom)
		{
			this.ProcessWords();
		}
		this.words[14] = (uint)(bitLength >> 32);
		this.words[15] = (uint)bitLength;
	}

	/// <summary>
	/// output must hold 20 bytes from outOff. The state is reset afterwards, so the same instance
	/// can start a new hash at once.
	/// </summary>
	public int WriteHash(byte[] output, int outOff)
	{
		this.Finish();
		Sha1Hasher.WriteUInt32(this.h1, output, outOff);
		Sha1Hasher.WriteUInt32(this.h2, output, outOff + 4);
		Sha1Hasher.WriteUInt32(this.h3, output, outOff + 8);
		Sha1Hasher.WriteUInt32(this.h4, output, outOff + 12);
		Sha1Hasher.WriteUInt32(this.h5, output, outOff + 16);
		this.Reset();
		return 20;
	}

	public void Reset()
	{
		this.byteCount = 0L;
		this.wordBufferOffset = 0;
		Array.Clear(this.wordBuffer, 0, this.wordBuffer.Length);
		this.h1 = 1732584193U;
		this.h2 = 4023233417U;
		this.h3 = 2562383102U;
		this.h4 = 271733878U;
		this.h5 = 3285377520U;
		this.wordOffset = 0;
		Array.Clear(this.words, 0, this.words.Length);
	}

	/// <summary>
	/// SHA-1's round functions: Choose for rounds 0–19, Parity for rounds 20–39 and 60–79, Majority
	/// for rounds 40–59.
	/// </summary>
	private static uint Choose(uint x, uint y, uint z)
	{
		return (x & y) | (~x & z);
	}

	private static uint Parity(uint x, uint y, uint z)
	{
		return x ^ y ^ z;
	}

	private static uint Majority(uint x, uint y, uint z)
	{
		return (x & y) | (x & z) | (y & z);
	}

	private void ProcessWords()
	{
		// Expands the 16 input words into the 80-word schedule, with each new word being an XOR of
		// four earlier words rotated left by 1.
		for (int t = 16; t < 80; t++)
		{
			uint mixed = this.words[t - 3] ^ this.words[t - 8] ^ this.words[t - 14] ^ this.words[t - 16];
			this.words[t] = (mixed << 1 | mixed >> 31);
		}
		uint s1 = this.h1;
		uint s2 = this.h2;
		uint s3 = this.h3;
		uint s4 = this.h4;
		uint s5 = this.h5;
		int index = 0;
		// Each pass runs five rounds. Rather than shifting the five variables after every round,
		// their roles rotate, so after five rounds they are back in their starting positions. The
		// 32-bit additions wrap on overflow as SHA-1 requires.
		for (int i = 0; i < 4; i++)
		{
			s5 += (((s1 << 5) | (s1 >> 27)) + Sha1Hasher.Choose(s2, s3, s4) + this.words[index++] + 1518500249U);
			s2 = ((s2 << 30) | (s2 >> 2));
			s4 += (((s5 << 5) | (s5 >> 27)) + Sha1Hasher.Choose(s1, s2, s3) + this.words[index++] + 1518500249U);
			s1 = ((s1 << 30) | (s1 >> 2));
			s3 += (((s4 << 5) | (s4 >> 27)) + Sha1Hasher.Choose(s5, s1, s2) + this.words[index++] + 1518500249U);
			s5 = ((s5 << 30) | (s5 >> 2));
			s2 += (((s3 << 5) | (s3 >> 27)) + Sha1Hasher.Choose(s4, s5, s1) + this.words[index++] + 1518500249U);
			s4 = ((s4 << 30) | (s4 >> 2));
			s1 += (((s2 << 5) | (s2 >> 27)) + Sha1Hasher.Choose(s3, s4, s5) + this.words[index++] + 1518500249U);
			s3 = ((s3 << 30) | (s3 >> 2));
		}
		for (int j = 0; j < 4; j++)
		{
			s5 += (((s1 << 5) | (s1 >> 27)) + Sha1Hasher.Parity(s2, s3, s4) + this.words[index++] + 1859775393U);
			s2 = ((s2 << 30) | (s2 >> 2));
			s4 += (((s5 << 5) | (s5 >> 27)) + Sha1Hasher.Parity(s1, s2, s3) + this.words[index++] + 1859775393U);
			s1 = ((s1 << 30) | (s1 >> 2));
			s3 += (((s4 << 5) | (s4 >> 27)) + Sha1Hasher.Parity(s5, s1, s2) + this.words[index++] + 1859775393U);
			s5 = ((s5 << 30) | (s5 >> 2));
			s2 += (((s3 << 5) | (s3 >> 27)) + Sha1Hasher.Parity(s4, s5, s1) + this.words[index++] + 1859775393U);
			s4 = ((s4 << 30) | (s4 >> 2));
			s1 += (((s2 << 5) | (s2 >> 27)) + Sha1Hasher.Parity(s3, s4, s5) + this.words[index++] + 1859775393U);
			s3 = ((s3 << 30) | (s3 >> 2));
		}
		for (int k = 0; k < 4; k++)
		{
			s5 += (((s1 << 5) | (s1 >> 27)) + Sha1Hasher.Majority(s2, s3, s4) + this.words[index++] + 2400959708U);
			s2 = ((s2 << 30) | (s2 >> 2));
			s4 += (((s5 << 5) | (s5 >> 27)) + Sha1Hasher.Majority(s1, s2, s3) + this.words[index++] + 2400959708U);
			s1 = ((s1 << 30) | (s1 >> 2));
			s3 += (((s4 << 5) | (s4 >> 27)) + Sha1Hasher.Majority(s5, s1, s2) + this.words[index++] + 2400959708U);
			s5 = ((s5 << 30) | (s5 >> 2));
			s2 += (((s3 << 5) | (s3 >> 27)) + Sha1Hasher.Majority(s4, s5, s1) + this.words[index++] + 2400959708U);
			s4 = ((s4 << 30) | (s4 >> 2));
			s1 += (((s2 << 5) | (s2 >> 27)) + Sha1Hasher.Majority(s3, s4, s5) + this.words[index++] + 2400959708U);
			s3 = ((s3 << 30) | (s3 >> 2));
		}
		for (int l = 0; l < 4; l++)
		{
			s5 += (((s1 << 5) | (s1 >> 27)) + Sha1Hasher.Parity(s2, s3, s4) + this.words[index++] + 3395469782U);
			s2 = ((s2 << 30) | (s2 >> 2));
			s4 += (((s5 << 5) | (s5 >> 27)) + Sha1Hasher.Parity(s1, s2, s3) + this.words[index++] + 3395469782U);
			s1 = ((s1 << 30) | (s1 >> 2));
			s3 += (((s4 << 5) | (s4 >> 27)) + Sha1Hasher.Parity(s5, s1, s2) + this.words[index++] + 3395469782U);
			s5 = ((s5 << 30) | (s5 >> 2));
			s2 += (((s3 << 5) | (s3 >> 27)) + Sha1Hasher.Parity(s4, s5, s1) + this.words[index++] + 3395469782U);
			s4 = ((s4 << 30) | (s4 >> 2));
			s1 += (((s2 << 5) | (s2 >> 27)) + Sha1Hasher.Parity(s3, s4, s5) + this.words[index++] + 3395469782U);
			s3 = ((s3 << 30) | (s3 >> 2));
		}
		// Folds the block result into the running hash. Only the first 16 words are cleared,
		// because words 16..79 are always rewritten by the next expansion.
		this.h1 += s1;
		this.h2 += s2;
		this.h3 += s3;
		this.h4 += s4;
		this.h5 += s5;
		this.wordOffset = 0;
		Array.Clear(this.words, 0, 16);
	}

	private static void WriteUInt32(uint word, byte[] outBytes, int outOff)
	{
		outBytes[outOff] = (byte)(word >> 24);
		outBytes[outOff + 1] = (byte)(word >> 16);
		outBytes[outOff + 2] = (byte)(word >> 8);
		outBytes[outOff + 3] = (byte)word;
	}

	private static uint ReadUInt32(byte[] inBytes, int inOff)
	{
		return ((uint)inBytes[inOff] << 24) | ((uint)inBytes[inOff + 1] << 16) | ((uint)inBytes[inOff + 2] << 8) | (uint)inBytes[inOff + 3];
	}

	public Sha1Hasher Clone()
	{
		return new Sha1Hasher(this);
	}

	/// <summary>
	/// Overwrites this state with a snapshot taken from another instance, so hashing can resume
	/// from a saved prefix.
	/// </summary>
	public void RestoreFrom(Sha1Hasher other)
	{
		this.CopyState(other);
	}

	private byte[] wordBuffer;

	private int wordBufferOffset;

	private long byteCount;

	private uint h1;

	private uint h2;

	private uint h3;

	private uint h4;

	private uint h5;

	private int wordOffset;

	private uint[] words = new uint[80];
}

/// <summary>
/// JSON message with a fixed default type. Each factory below fills Action with its own fixed
/// string and stamps Timestamp with the current UTC time.
/// </summary>
internal sealed class ServiceMessage
{
	public ServiceMessage()
	{
	}

	[JsonProperty("type")]
	public string Type
	{
		get
		{
			return this.type;
		}
		set
		{
			this.type = value;
		}
	}

	[JsonProperty("requestId")]
	public string RequestId
	{
		get
		{
			return this.requestId;
		}
		set
		{
			this.requestId = value;
		}
	}

	[JsonProperty("success")]
	public bool Success
	{
		get
		{
			return this.success;
		}
		set
		{
			this.success = value;
		}
	}

	[JsonProperty("action")]
	public string Action
	{
		get
		{
			return this.action;
		}
		set
		{
			this.action = value;
		}
	}

	[JsonProperty("message")]
	public string Message
	{
		get
		{
			return this.message;
		}
		set
		{
			this.message = value;
		}
	}

	[JsonProperty("error")]
	public string Error
	{
		get
		{
			return this.error;
		}
		set
		{
			this.error = value;
		}
	}

	[JsonProperty("moduleName")]
	public string ModuleName
	{
		get
		{
			return this.moduleName;
		}
		set
		{
			this.moduleName = value;
		}
	}

	[JsonProperty("timestamp")]
	public DateTime Timestamp
	{
		get
		{
			return this.timestamp;
		}
		set
		{
			this.timestamp = value;
		}
	}

	[JsonProperty("conflict")]
	public ModuleConflict Conflict
	{
		get
		{
			return this.conflict;
		}
		set
		{
			this.conflict = value;
		}
	}

	public static ServiceMessage CreateSuccess(string data, string moduleName, string requestId)
	{
		return new ServiceMessage
		{
			Success = true,
			Action = RuntimeProbe.zc(720625410),
			Message = data,
			ModuleName = moduleName,
			Timestamp = DateTime.UtcNow,
			RequestId = requestId
		};
	}

	/// <summary>
	/// Failures carry their text in Error and leave Message null, unlike the success and info
	/// messages.
	/// </summary>
	public static ServiceMessage CreateFailure(string error, string moduleName, string requestId)
	{
		return new ServiceMessage
		{
			Success = false,
			Action = RuntimeProbe.zc(720625426),
			Error = error,
			ModuleName = moduleName,
			Timestamp = DateTime.UtcNow,
			RequestId = requestId
		};
	}

	public static ServiceMessage CreateInfo(string message, string moduleName, string requestId)
	{
		return new ServiceMessage
		{
			Success = true,
			Action = RuntimeProbe.zc(720625505),
			Message = message,
			ModuleName = moduleName,
			Timestamp = DateTime.UtcNow,
			RequestId = requestId
		};
	}

	/// <summary>
	/// Sends the conflict details together with a fixed message and marks the message as not
	/// successful.
	/// </summary>
	public static ServiceMessage CreateConflict(ModuleConflict conflict, string moduleName, string requestId)
	{
		return new ServiceMessage
		{
			Success = false,
			Action = RuntimeProbe.zc(720625527),
			Message = RuntimeProbe.zc(720625476),
			ModuleName = moduleName,
			Timestamp = DateTime.UtcNow,
			Conflict = conflict,
			RequestId = requestId
		};
	}

	public static ServiceMessage CreateAck(string moduleName, string requestId)
	{
		return new ServiceMessage
		{
			Success = true,
			Action = RuntimeProbe.zc(720625495),
			Message = RuntimeProbe.zc(720625322),
			ModuleName = moduleName,
			Timestamp = DateTime.UtcNow,
			RequestId = requestId
		};
	}

	private string requestId;

	private bool success;

	private string action;

	private string message;

	private string error;

	private string moduleName;

	private DateTime timestamp;

	private ModuleConflict conflict;

	private string type = RuntimeProbe.zc(720625456);
}

/// <summary>
/// Plain holder for one frame's fields. The payload array is kept by reference, and Length is
/// stored separately, so nothing here keeps the two consistent.
/// </summary>
internal sealed class FrameState : ReadOptions
{
	public FrameState()
	{
	}

	public int GetFrameKind()
	{
		return this.frameKind;
	}

	public void SetFrameKind(int value)
	{
		this.frameKind = value;
	}

	public byte[] GetPayload()
	{
		return this.payload;
	}

	public void SetPayload(byte[] value)
	{
		this.payload = value;
	}

	public long GetSequence()
	{
		return this.sequence;
	}

	public void SetSequence(long value)
	{
		this.sequence = value;
	}

	public int GetLength()
	{
		return this.length;
	}

	public void SetLength(int value)
	{
		this.length = value;
	}

	private int frameKind;

	private byte[] payload;

	private long sequence;

	private int length;
}

/// <summary>
/// Plain record of an alert: its title and text, which button was clicked, and when it was
/// detected.
/// </summary>
internal sealed class AlertInfo
{
	public AlertInfo()
	{
	}

	public string Title
	{
		get
		{
			return this.title;
		}
		set
		{
			this.title = value;
		}
	}

	public string Message
	{
		get
		{
			return this.message;
		}
		set
		{
			this.message = value;
		}
	}

	public string ClickedButton
	{
		get
		{
			return this.clickedButton;
		}
		set
		{
			this.clickedButton = value;
		}
	}

	public DateTime DetectedAt
	{
		get
		{
			return this.detectedAt;
		}
		set
		{
			this.detectedAt = value;
		}
	}

	private string title;

	private string message;

	private string clickedButton;

	private DateTime detectedAt;
}

/// <summary>
/// Integer wrapper that registers kind 23 with its base.
/// </summary>
internal sealed class IntegerValue : OpaqueDataValue
{
	public IntegerValue() : base(23)
	{
	}

	public new int GetValue()
	{
		return this.value;
	}

	public void SetValue(int value)
	{
		this.value = value;
	}

	public override DataValue AssignFrom(DataValue source)
	{
		// The tag is copied before the kind is checked, so a source of another kind leaves this
		// object with the new tag and then throws.
		this.SetTag(source.GetTag());
		if ((int)source.GetKind() == 23)
		{
			this.SetValue(((IntegerValue)source).GetValue());
		}
		else
		{
			throw new ArgumentOutOfRangeException();
		}
		return this;
	}

	public override DataValue Duplicate()
	{
		IntegerValue copy = new IntegerValue();
		copy.SetValue(this.value);
		copy.SetTag(base.GetTag());
		return copy;
	}

	private int value;
}

/// <summary>
/// Byte wrapper that registers kind 12. Narrowing from other types happens in SetBoxedValue and
/// AssignFrom.
/// </summary>
internal sealed class ByteValue3 : DataValue
{
	public ByteValue3() : base(12)
	{
	}

	public new byte GetValue()
	{
		return this.value;
	}

	public void SetValue(byte value)
	{
		this.value = value;
	}

	public override DataValue Duplicate()
	{
		ByteValue3 copy = new ByteValue3();
		copy.SetValue(this.value);
		copy.SetTag(base.GetTag());
		return copy;
	}

	public override object GetBoxedValue()
	{
		return this.GetValue();
	}

	/// <summary>
	/// The explicit casts keep only the low 8 bits in an unchecked context (int 300 becomes 44),
	/// and values from float or double out of range are not clamped. Other types, including byte
	/// and sbyte, go through Convert.ToByte, which throws OverflowException for out-of-range values
	/// such as sbyte -1.
	/// </summary>
	public override void SetBoxedValue(object boxed)
	{
		if (boxed is short)
		{
			this.SetValue((byte)((short)boxed));
		}
		else
		{
			if (boxed is int)
			{
				this.SetValue((byte)((int)boxed));
			}
			else
			{
				if (boxed is long)
				{
					this.SetValue((byte)((long)boxed));
				}
				else
				{
					if (boxed is ushort)
					{
						this.SetValue((byte)((ushort)boxed));
					}
					else
					{
						if (boxed is uint)
						{
							this.SetValue((byte)((uint)boxed));
						}
						else
						{
							if (boxed is ulong)
							{
								this.SetValue((byte)((ulong)boxed));
							}
							else
							{
								if (boxed is float)
								{
									this.SetValue((byte)((float)boxed));
								}
								else
								{
									if (boxed is double)
									{
										this.SetValue((byte)((double)boxed));
									}
									else
									{
										this.SetValue(Convert.ToByte(boxed));
									}
								}
							}
						}
					}
				}
			}
		}
	}

	public override DataValue AssignFrom(DataValue source)
	{
		// The tag is set before the switch, so an unsupported kind throws only after the tag has
		// already changed.
		this.SetTag(source.GetTag());
		switch ((int)source.GetKind())
		{
		case 15:
			// A bool becomes 1 or 0 through Convert.ToByte.
			this.SetValue(Convert.ToByte(((ByteValue)source).GetBool()));
			break;
		case 12:
			this.SetValue(((ByteValue3)source).GetValue());
			break;
		case 26:
			this.SetValue((byte)((DoubleValue)source).GetShort());
			break;
		case 1:
			this.SetValue((byte)((Int32Value)source).GetInt());
			break;
		case 13:
			this.SetValue((byte)((UInt32Value)source).GetLong());
			break;
		case 17:
			this.SetValue((byte)((SByteValue)source).GetSByteValue());
			break;
		case 19:
			// The enum goes through Convert.ToByte(object), which throws OverflowException for an
			// underlying value above 255 instead of truncating like the casts used for the other
			// kinds.
			this.SetValue(Convert.ToByte((object)((DateValue)source).GetEnum()));
			break;
		case 8:
			this.SetValue((byte)((ErrorValue)source).GetDouble());
			break;
		case 22:
			this.SetValue((byte)((ByteValue2)source).GetFloat());
			break;
		case 0:
			this.SetValue((byte)(int)((IntPtrValue)source).GetIntPtr());
			break;
		case 20:
			this.SetValue((byte)(uint)((NativeUIntValue)source).GetValue());
			break;
		case 16:
			this.SetValue((byte)((UInt16Value)source).GetValue());
			break;
		case 3:
			this.SetValue((byte)((UIntValue)source).Value());
			break;
		case 14:
			this.SetValue((byte)((ULongNode)source).GetULong());
			break;
		case 7:
			// Convert.ToByte(char) throws OverflowException for characters above 255.
			this.SetValue(Convert.ToByte(((CharValue)source).GetChar()));
			break;
		default:
			throw new ArgumentOutOfRangeException();
		}
		return this;
	}

	private byte value;
}

/// <summary>
/// Property-grid editor: the Modal style makes the grid show a button that opens a file dialog for
/// the value.
/// </summary>
internal sealed class FilePathEditor : UITypeEditor
{
	public FilePathEditor()
	{
	}

	public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
	{
		return UITypeEditorEditStyle.Modal;
	}

	public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
	{
		// Without a provider or an editor service, the value is returned unchanged. The service is
		// only checked for presence; the dialog itself is shown directly.
		if (provider != null)
		{
			IWindowsFormsEditorService windowsFormsEditorService = (IWindowsFormsEditorService)provider.GetService(typeof(IWindowsFormsEditorService));
			if (windowsFormsEditorService != null)
			{
				using (OpenFileDialog openFileDialog = new OpenFileDialog())
				{
					openFileDialog.Filter = RuntimeProbe.zc(720627664);
					// Opens with the current value as the starting file name, using an empty
					// string when the value is null.
					openFileDialog.FileName = ((value != null) ? value.ToString() : null) ?? string.Empty;
					if (openFileDialog.ShowDialog() == DialogResult.OK)
					{
						return openFileDialog.FileName;
					}
				}
			}
		}
		// Reached on cancel as well, so closing the dialog keeps the original value.
		return value;
	}
}
