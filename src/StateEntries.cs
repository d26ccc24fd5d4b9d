using System;

internal interface IStateEntry
{
    bool HasValue();
    Object Value();
    void Reset();
}

internal interface IFlushable
{
    void Flush();
}

internal interface IEntryProvider
{
    IStateEntry GetEntry();
}

internal interface ITypedEntryProvider<T0>: IEntryProvider
{
    new ITypedEntry<T0> GetEntry();
}

/// <summary>
/// Typed entry that can be flushed.
/// </summary>
internal interface ITypedEntry<T0>: IStateEntry, IFlushable
{
    /// <summary>
    /// Keeps the Value method name as declared while hiding the untyped Value.
    /// </summary>
    [System.Runtime.CompilerServices.SpecialName]
    new T0 Value();
}
