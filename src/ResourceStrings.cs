using System;

/// <summary>
/// The types that ResolveString names. The module's string table and its decoder are not part of
/// the source, so these hold only what the build needs and decode nothing: ResolveString fails on
/// the missing resource before it reaches them.
/// </summary>
internal static partial class ResourceStrings
{
    private enum ResolverFlags
    {
        RuntimeInvoke,
        NoCaller,
        ForeignAssembly,
        SameAssembly
    }

    private static class IntegrityChecker
    {
        internal static long ComputeIntegrityToken()
        {
            throw new NotSupportedException();
        }
    }

    private static class IntegerSequences
    {
        internal sealed class ChainedSequence : ITypedEntryProvider<int>
        {
            internal int outerValue;

            internal ChainedSequence(int seed)
            {
            }

            public ITypedEntry<int> GetEntry()
            {
                throw new NotSupportedException();
            }

            IStateEntry IEntryProvider.GetEntry()
            {
                throw new NotSupportedException();
            }
        }
    }

    private static class ByteTransformer
    {
        internal static byte[] TransformBytes(byte[] key, byte[] data)
        {
            throw new NotSupportedException();
        }
    }
}
