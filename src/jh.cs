using System;
using System.Security.Cryptography;

/// <summary>
/// A block engine as Pkcs1PaddingStream uses it: cyb() tells whether the engine pads its own blocks
/// (the padding stream refuses such an engine), __n709c9bd2f0b00244e6c30704() is the output block
/// length, __nf73333ed0164304ec7871abb() the input block length, and its six-argument overload
/// processes one block into the output array and returns the bytes written.
/// </summary>
internal interface jh : IDisposable
{
    bool cyb();

    int __n709c9bd2f0b00244e6c30704();

    int __nf73333ed0164304ec7871abb();

    int __nf73333ed0164304ec7871abb(byte[] input, int inputOffset, int length, byte[] output, int outputOffset, RandomNumberGenerator random);
}
