using System;

/// <summary>
/// A call-site delegate whose last argument is passed by reference (CallSiteHost's lookup by path
/// hands back the found name through it).
/// </summary>
internal delegate TResult ValueProducer<T1, T2, T3, T4, T5, TResult>(T1 arg1, T2 arg2, T3 arg3, T4 arg4, ref T5 arg5);
