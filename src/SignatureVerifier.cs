/*
 * Holds small mutable value containers, a JSON request type, and a static helper built around a
 * lazily created cipher engine. VerifyChecksum first screens null and empty input, then calls
 * EnsureEngine so the shared engine exists before ValueEncoder uses it, and compares the encoded
 * result with the supplied bytes. ComputeChecksum concatenates the encoding of each list element
 * and passes those bytes, with the file bytes, to a length-prefixed reader.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.IO;

internal sealed class ValueHolder
{
    private byte byteValue;
    private int intValue;
    private ValueBase innerValue;

    public byte GetByteValue() => byteValue;
    public void SetByteValue(byte value) { byteValue = value; }
    public int GetIntValue() => intValue;
    public void SetIntValue(int value) { intValue = value; }
    public ValueBase GetInnerValue() => innerValue;
    public void SetInnerValue(ValueBase value) { innerValue = value; }
}
internal sealed class IntPairValue : ValueBase
{
    private int firstValue;
    private int secondValue;

    public int GetFirstValue() => firstValue;
    public void SetFirstValue(int value) { firstValue = value; }
    public int GetSecondValue() => secondValue;
    public void SetSecondValue(int value) { secondValue = value; }

    /// <summary>
    /// Always reports kind code 3, whatever the two stored ints hold.
    /// </summary>
    public override byte GetKindCode()
    {
        return 3;
    }
}
/// <summary>
/// Abstract base that stores a target Type next to the type code passed to OpaqueDataValue.
/// Subclasses must supply value access and a compatibility test against another node.
/// </summary>
internal abstract class TypedNode : OpaqueDataValue {
    private Type targetType;
    public TypedNode(int typeCode) : base(typeCode) { }
    public Type GetTargetType() => targetType;
    public void SetTargetType(Type value) { targetType = value; }
    public abstract override object GetValue();
    public abstract override void SetValue(object val);
    public abstract bool IsCompatibleWith(TypedNode other);
}
internal sealed class ModuleOperationRequest : MessageHeader {
    [JsonProperty("type")]
    public string Type { get; set; } = RuntimeProbe.DecodeString(720625636);

    [JsonProperty("requestId")]
    public string RequestId { get; set; }

    [JsonProperty("operationType")]
    public string OperationType { get; set; }

    [JsonProperty("direction")]
    public string Direction { get; set; }

    [JsonProperty("moduleName")]
    public string ModuleName { get; set; }

    [JsonProperty("newModuleName")]
    public string NewModuleName { get; set; }

    [JsonProperty("moduleType")]
    public string ModuleType { get; set; }

    [JsonProperty("content")]
    public string Content { get; set; }

    [JsonProperty("sourceClientId")]
    public string SourceClientId { get; set; }
}
static internal class SignatureVerifier {
    static private BlockCipherEngine engine;
    static private bool initialized;
    static private readonly BigNumber PublicExponent = BigNumber.biv(65537UL);
    static private readonly byte[] ModulusBytes = LoadModulus();
    static private readonly object EncryptLock = new object();
    /// <summary>
    /// Uses double-checked initialisation. The unlocked flag test skips the lock once the engine is
    /// built, and the second test inside the lock stops a thread that was waiting from building it
    /// again. initialized is set last, so it only becomes true after engine is assigned.
    /// </summary>
    static private void EnsureEngine()
    {
        if (initialized)
        {
            return;
        }
        lock (EncryptLock)
        {
            if (initialized)
            {
                return;
            }
            BigNumber modulus = new BigNumber(1, ModulusBytes);
            SourceBlob keyParameters = new SourceBlob(false, modulus, PublicExponent);
            engine = new BlockCipherEngine(true, keyParameters, false);
            initialized = true;
        }
    }
    private static byte[] LoadModulus() => null;
    /// <summary>
    /// A null mac returns false before anything else. For an empty message, verifyType 0 returns
    /// false, 1 throws ArgumentNullException, 2 throws NullReferenceException, and any other value
    /// throws ArgumentOutOfRangeException. Otherwise the message is encoded with macLen and the
    /// shared engine, and the result is true only on an exact byte match.
    /// </summary>
    public static bool VerifyChecksum(object message, byte[] mac, ulong macLen, int verifyType)
    {
        if (mac == null)
        {
            return false;
        }
        if (IsEmptyValue(message))
        {
            switch (verifyType)
            {
                case 1:
                    throw new ArgumentNullException(RuntimeProbe.DecodeString(720590695));
                case 2:
                    throw new NullReferenceException(RuntimeProbe.DecodeString(720590695));
                case 0:
                    return false;
                default:
                    throw new ArgumentOutOfRangeException(RuntimeProbe.DecodeString(720590715));
            }
        }
        EnsureEngine();
        byte[] computed = ValueEncoder.Encode(message, macLen, engine, null);
        return BytesEqual(mac, computed);
    }
    /// <summary>
    /// 验证两个字节数组是否相等
    /// </summary>
    private static bool BytesEqual(byte[] as1, byte[] as2)
    {
        // Different lengths fail at once. Otherwise the first differing byte returns false, so
        // only identical arrays return true.
        if (as1.Length != as2.Length)
        {
            return false;
        }
        for (int i = 0; i < as1.Length; i++)
        {
            if (as1[i] != as2[i])
            {
                return false;
            }
        }
        return true;
    }
    /// <summary>
    /// Throws for a null list or a null file. An empty list yields an empty byte array, which is
    /// still passed to the reader.
    /// </summary>
    public static byte[] ComputeChecksum(object[] list, byte[] file, ulong maxResults)
    {
        if (list == null)
        {
            throw new ArgumentNullException(RuntimeProbe.DecodeString(720590656));
        }
        if (file == null)
        {
            throw new ArgumentNullException(RuntimeProbe.DecodeString(720590677));
        }
        byte[] keyBytes;
        byte[] signatureBytes;
        using (var accounts = new MemoryStream())
        {
            foreach (object ele in list)
            {
                keyBytes = ValueEncoder.Encode(ele);
                accounts.Write(keyBytes, 0, keyBytes.Length);
            }
            signatureBytes = accounts.ToArray();
        }
        // maxResults is cast from ulong to long, so a value above long.MaxValue becomes negative
        // in an unchecked context.
        LengthPrefixedReader reader = new LengthPrefixedReader(signatureBytes, (long)maxResults);
        return reader.ReadPayload(file);
    }
    /// <summary>
    /// Treats null as empty and searches non-string sequences recursively. For example, {1, {2,
    /// null}} counts as empty, while an empty list does not, because it has no item to find.
    /// Strings are excluded so they are never walked character by character.
    /// </summary>
    internal static bool IsEmptyValue(object message)
    {
        if (message == null)
        {
            return true;
        }
        if (!(message is string) && message is IEnumerable enumerable)
        {
            foreach (object item in enumerable)
            {
                if (IsEmptyValue(item))
                {
                    return true;
                }
            }
        }
        return false;
    }
}
