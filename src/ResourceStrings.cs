using System;
using System.Collections;
using System.Collections.Generic;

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
        internal sealed class ChainedSequence : IEnumerable<int>
        {
            internal int outerValue;

            internal ChainedSequence(int seed)
            {
            }

            public IEnumerator<int> GetEnumerator()
            {
                throw new NotSupportedException();
            }

            IEnumerator IEnumerable.GetEnumerator()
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
