/*
 * Looks up strings by integer id from a resource stream embedded in the assembly, and uses them as
 * command names for DotNetNuke data calls and as values for a schedule setup during module
 * upgrade. ResourceStrings.ResolveString first checks a static open-addressing cache. On a miss it
 * opens the stream once and builds a key from caller checks, the assembly's public key token and
 * an integrity token. It then seeks to an entry whose position comes from the id and that key,
 * unmasks the entry, and may decompress and decode it. All of this shared static state is changed
 * only under a lock on the cache; PageCacheData and ViewStateController only pass resolved names
 * and arguments onward.
 */
using DotNetNuke.Data;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Services.Exceptions;
using DotNetNuke.Services.Scheduling;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

internal static partial class ResourceStrings {
    /// <summary>
    /// Strings already resolved, keyed by id. Its monitor is also the lock that serializes every
    /// resolve and every change to the other static fields.
    /// </summary>
    private static StringCache cache;
    private static byte[]               publicKeyToken;
    private static byte[]               sharedKey;
    /// <summary>
    /// Stays null until the first cache miss, and is set back to null once the cache reaches its
    /// fill count. A null reader sends ResolveString back through the stream and key setup.
    /// </summary>
    private static BinaryStreamReader   reader;
    private static int                  callerState;
    /// <summary>
    /// Written by the static constructor. It is mixed into the key once, when the reader is first
    /// set up, and zeroed right after.
    /// </summary>
    private static int                  startupCheck;
    /// <summary>
    /// Records which caller category the static constructor saw. ResolveString tests these bits
    /// when it builds its key.
    /// </summary>
    private static ResolverFlags        flags;
    /// <summary>
    /// Used only when the stream has no shared key. A value of -1 means each entry stores its own
    /// key length in front of it.
    /// </summary>
    private static short                entryKeyLength;
    /// <summary>
    /// Key saved on the first setup and reused by later calls while the reader is open.
    /// </summary>
    private static int                  streamKey;

    /// <summary>
    /// Builds a StackTrace that skips one frame, then reads frame 0 of it to find the method that
    /// triggered type initialization. It sorts that caller into one of four ResolverFlags and XORs
    /// a matching constant into startupCheck. NoInlining keeps this frame layout the same.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static ResourceStrings()
    {
        int seed = -1110248026;
        int offset = 61419205 + seed;
        cache = new StringCache(2135890632 - seed - offset);
        int depth = 1;
        StackTrace stackTrace = new StackTrace(depth, false);
        depth--;
        StackFrame frame = stackTrace.GetFrame(depth);
        int check = ~-(-~~-~-~(seed + -1547332929 ^ offset)) ^ ~-~-(-~~-(-~~((-1776580599 ^ seed) + offset)));
        MethodBase method = (frame == null) ? null : frame.GetMethod();
        if (frame != null)
        {
            check ^= ~-~-(-~-~~-~(-368258757 - seed ^ offset));
        }
        Type declaringType = (method == null) ? null : method.DeclaringType;
        // Exactly one of the four branches runs, so exactly one flag bit and one constant come
        // from the caller check.
        if (declaringType == typeof(RuntimeMethodHandle))
        {
            flags |= ResolverFlags.RuntimeInvoke;
            check ^= (2091831860 ^ seed) - offset + depth;
        }
        else if (declaringType == null)
        {
            flags |= ResolverFlags.NoCaller;
            check ^= -~-~~-~-(-~~(-61456251 - seed + offset));
        }
        else if (declaringType.Assembly != typeof(ResourceStrings).Assembly)
        {
            flags |= ResolverFlags.ForeignAssembly;
            check ^= seed + 746807516 ^ offset;
        }
        else
        {
            flags |= ResolverFlags.SameAssembly;
            check ^= ~-~-(-~~-~((2091463458 ^ seed) - offset)) - depth;
        }
        // Uses += rather than =, so anything already in startupCheck is kept.
        startupCheck += check;
    }

    /// <summary>
    /// Decodes a byte-oriented back-reference format into target until target is full. Each bit of
    /// a control byte, read from the low bit up, picks either one literal byte or a two-byte
    /// reference. For example, the pair 0x14 0x05 gives count (0x14&gt;&gt;2)+3 = 8 and distance
    /// 0x1405 &amp; 1023 = 5, so it copies 8 bytes starting 5 bytes back.
    /// </summary>
    private static void Decompress(byte[] source, int offset, byte[] target)
    {
        int written = 0;
        int control = 0;
        int mask = 0x80;
        int len = target.Length;
        while (written < len)
        {
            // mask starts at 0x80, so the first shift reaches 0x100 and loads a control byte
            // before any item is read; after that a new control byte is loaded every eight items.
            if ((mask = mask << 1) == 0x100)
            {
                mask = 1;
                control = source[offset++];
            }
            if ((control & mask) != 0)
            {
                int count = (source[offset] >> 2) + 3;
                int distance = (source[offset] << 8 | source[offset + 1]) & 1023;
                offset += 2;
                int from = written - distance;
                // A reference that points before the start of output ends decoding early and
                // leaves the rest of target as zeros.
                if (from < 0)
                {
                    return;
                }
                // Copies one byte at a time, so a distance shorter than the count repeats the
                // bytes it has just written.
                while (--count >= 0 && written < len)
                {
                    target[written++] = target[from++];
                }
            }
            else
            {
                target[written++] = source[offset++];
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static string ResolveString(int id)
    {
        int seed = -1948786850;
        int mix = -908879221 - seed;
        lock (cache)
        {
            int key;
            int header;
            byte[] entryKey;
            while (true)
            {
                // A cache hit returns at once, including after a redirect, when the target id may
                // already be cached.
                string cached = cache.Find(id);
                if (cached != null)
                {
                    return cached;
                }
                if (reader == null)
                {
                    // Runs only while no reader exists. It builds the resource name from character
                    // pairs computed out of constants and mixes caller information into
                    // callerState.
                    Assembly assembly = Assembly.GetExecutingAssembly();
                    callerState |= seed + -1307882927 ^ mix;
                    StringBuilder name = new StringBuilder();
                    int part = -371672430 - seed - mix;
                    name.Append((char)(part >> 16)).Append((char)part);
                    part = seed + 1446479225 + mix;
                    name.Append((char)(part >> 16)).Append((char)part);
                    part = (-701823888 ^ seed) - mix;
                    name.Append((char)part).Append((char)(part >> 16));
                    part = -1446348156 - seed ^ mix;
                    name.Append((char)(part >> 16)).Append((char)part);
                    part = (-701889426 ^ seed) - mix;
                    name.Append((char)(part >> 16)).Append((char)part);
                    part = 1843479605 - seed + mix;
                    name.Append((char)part).Append((char)(part >> 16));
                    part = -1238612874 ^ seed ^ mix;
                    name.Append((char)part);
                    Stream stream = assembly.GetManifestResourceStream(name.ToString());
                    int depth = 1;
                    StackTrace trace = new StackTrace(depth, false);
                    // These steps fold the frame check into callerState. The value that results
                    // decides the early exit and the later branches.
                    callerState ^= 1306279287 - seed + mix | depth;
                    depth--;
                    StackFrame frame = trace.GetFrame(depth);
                    MethodBase method = (frame == null) ? null : frame.GetMethod();
                    callerState ^= depth + (-1306272689 + seed ^ mix);
                    Type declaringType = (method == null) ? null : method.DeclaringType;
                    if (frame == null)
                    {
                        callerState ^= (seed ^ 1238385368) + mix;
                    }
                    bool flag = declaringType == typeof(RuntimeMethodHandle);
                    callerState ^= -908879061 - seed - mix;
                    if (!flag)
                    {
                        flag = declaringType == null;
                        if (flag)
                        {
                            callerState ^= seed ^ -1238418208 ^ mix;
                        }
                    }
                    if (flag == (trace != null))
                    {
                        callerState ^= 32;
                    }
                    callerState ^= -1306266315 + seed - mix | 1 + depth;
                    reader = new BinaryStreamReader(stream);
                    // A first Int16 of zero means there is no shared key, and the next Int16 gives
                    // the per-entry key length. Any other value is the length of one shared key
                    // that follows.
                    short keyLength = (short)(reader.ReadInt16() ^ ~-~-(-~~-(-~~((1238644944 ^ seed) + mix))));
                    if (keyLength == 0)
                    {
                        entryKeyLength = (short)(reader.ReadInt16() ^ -~~-(-~-~~(1306283329 - seed ^ mix)));
                    }
                    else
                    {
                        sharedKey = reader.ReadBytes(keyLength);
                    }
                    AssemblyName assemblyName;
                    try
                    {
                        assemblyName = assembly.GetName();
                    }
                    catch
                    {
                        // A fallback if GetName throws, so the name is rebuilt from the full name
                        // string.
                        assemblyName = new AssemblyName(assembly.FullName);
                    }
                    publicKeyToken = assemblyName.GetPublicKeyToken();
                    // An empty token is treated as no token, so unsigned assemblies take the
                    // unmasked branch below.
                    if ((publicKeyToken != null) && (publicKeyToken.Length == 0))
                    {
                        publicKeyToken = null;
                    }
                    key = startupCheck;
                    key ^= seed + -1979800532 + mix;
                    // startupCheck is consumed here and reset, so it counts toward the key only at
                    // this setup.
                    startupCheck = 0;
                    long token = IntegrityChecker.ComputeIntegrityToken();
                    key ^= (int)token;
                    key ^= seed ^ -130378542 ^ mix;
                    key ^= -1428950671 + seed + mix;
                    int multiplier = seed ^ 1895786681 ^ mix ^ key;
                    int shift = seed + 908879338 + mix;
                    int accumulator = (-908882210 - seed ^ mix) * multiplier % ((seed ^ 1216105886) + mix);
                    // The sequence is seeded from the constants and the accumulator. Each value it
                    // yields changes both accumulator and shift, and the final accumulator is
                    // added into the key.
                    IntegerSequences.ChainedSequence sequence = new IntegerSequences.ChainedSequence(-908879223 - seed - mix);
                    sequence.outerValue = accumulator;
                    IEnumerator<int> enumerator = sequence.GetEnumerator();
                    try
                    {
                        while (enumerator.MoveNext())
                        {
                            int value = enumerator.Current;
                            accumulator ^= value - shift;
                            shift -= 3 + accumulator >> 8;
                        }
                    }
                    finally
                    {
                        if (enumerator != null)
                        {
                            enumerator.Dispose();
                        }
                    }
                    key ^= -~~-~-~-~((seed ^ 90290013) + mix);
                    key = accumulator + key;
                    callerState = callerState & (-1109646403 - seed ^ mix) ^ 908886009 + seed + mix;
                    // Saved so that later calls while the reader is open skip this whole setup.
                    streamKey = key;
                    // If none of the tested flag bits were set by the static constructor,
                    // callerState is forced to a fixed value that steers the checks below.
                    if (((int)flags & -~~-(-~~-(-~~(1306272827 - seed ^ mix)))) == 0)
                    {
                        callerState = seed + -1306228855 - mix;
                    }
                }
                else
                {
                    key = streamKey;
                }
                // When callerState equals this value, a short three-character string is returned
                // without reading the stream.
                if (callerState == (seed ^ -1238577207 ^ mix))
                {
                    char[] chars = new char[3];
                    chars[0] = (char)(908879309 + seed + mix);
                    chars[1] = '0';
                    chars[2] = (char)(-908879133 - seed - mix);
                    return new string(chars);
                }
                // The seek position comes from the id XORed with the key and constants, so the
                // same id maps to a different offset under a different key.
                int position = id ^ (seed ^ -654919494) + mix ^ key;
                position ^= 275691818 + seed - mix;
                reader.GetStream().Position = position;
                if (sharedKey != null)
                {
                    entryKey = sharedKey;
                }
                else
                {
                    short length;
                    if (entryKeyLength == -1)
                    {
                        // The per-entry length is masked with the entry's own position.
                        length = (short)(reader.ReadInt16() ^ 1306299543 - seed + mix ^ position);
                    }
                    else
                    {
                        length = entryKeyLength;
                    }
                    if (length == 0)
                    {
                        entryKey = null;
                    }
                    else
                    {
                        entryKey = reader.ReadBytes(length);
                        for (int i = 0; i != entryKey.Length; i++)
                        {
                            // Byte i is XORed with byte (i & 3) of streamKey; for example, i = 5
                            // uses bits 8 to 15.
                            entryKey[i] ^= (byte)(streamKey >> ((i & 3) << 3));
                        }
                    }
                }
                header = reader.ReadInt32() ^ position ^ ~-~-(-~~-~(seed ^ 1138862750 ^ mix)) ^ key;
                // Any other header value is a real entry; this one marks a redirect, whose four
                // bytes hold the next id.
                if (header != 1306272815 - seed + mix)
                {
                    break;
                }
                byte[] redirect = reader.ReadBytes(4);
                id = -1135211297 + seed - mix ^ key;
                // The bytes are assembled high to low as [1], [3], [0], [2], then XORed with the
                // negated masked value before the loop looks the id up again.
                id = (redirect[2] | redirect[3] << 16 | redirect[0] << 8 | redirect[1] << 24) ^ -id;
            }
            // Three header bits select cache skipping, compression and single-byte text; the
            // remaining bits give the payload length.
            bool skipCache = (header & (seed ^ -1775475597 ^ mix)) != 0;
            bool compressed = (header & -1238604427 + seed + mix) != 0;
            bool singleByte = (header & (-164862861 ^ seed ^ mix)) != 0;
            header &= -640443766 - seed - mix;
            byte[] data = ByteTransformer.TransformBytes(entryKey, reader.ReadBytes(header));
            if ((publicKeyToken != null) != (callerState != 910487035 + seed + mix))
            {
                // Only runs when exactly one of "token present" and "callerState differs from the
                // constant" holds. Each byte is XORed with token byte i & 7 rotated left by 3
                // bits; for example, 0x81 becomes 0x0C.
                for (int i = 0; i < header; i++)
                {
                    byte tokenByte = publicKeyToken[7 & i];
                    tokenByte = (byte)(tokenByte << 3 | tokenByte >> 5);
                    data[i] = (byte)(data[i] ^ tokenByte);
                }
            }
            int state = callerState - 12;
            byte[] text;
            int textLength;
            if (!compressed)
            {
                text = data;
                textLength = header;
            }
            else
            {
                // The first four bytes hold the decompressed length, from high to low as [1], [0],
                // [3], [2]; the compressed data starts at offset 4.
                textLength = data[2] | data[0] << 16 | data[3] << 8 | data[1] << 24;
                text = new byte[textLength];
                Decompress(data, 4, text);
            }
            string str;
            // Single-byte decoding also needs state to match the expected value; otherwise the
            // bytes are read as UTF-16LE.
            if (singleByte && state == (-910486859 - seed ^ mix))
            {
                char[] chArray = new char[textLength];
                for (int i = 0; i < textLength; i++)
                {
                    chArray[i] = (char)text[i];
                }
                str = new string(chArray);
            }
            else
            {
                str = Encoding.Unicode.GetString(text, 0, text.Length);
            }
            state += (seed ^ -1238604558) - mix + (state & 3) << 5;
            // If the adjusted state is not the expected value, the decoded text is replaced by a
            // number built from the header, the id and state, formatted with a one-character
            // format string.
            if (state != seed + 910491151 + mix)
            {
                int number = header + id ^ -907942653 - seed - mix ^ state & seed + 908880514 + mix;
                StringBuilder format = new StringBuilder();
                int formatChar = -1238604757 ^ seed ^ mix;
                format.Append((char)(byte)formatChar);
                str = number.ToString(format.ToString());
            }
            // Entries marked to skip the cache are decoded again on each request; the rest are
            // interned and stored under the final id after any redirects.
            if (!skipCache)
            {
                str = string.Intern(str);
                cache.Insert(id, str);
                // When the cache reaches this count, the stream is closed and the key material
                // dropped; a later miss takes the reader setup path again.
                if (cache.GetCount() == 1306273000 - seed + mix)
                {
                    reader.CloseStream();
                    reader = null;
                    publicKeyToken = null;
                    sharedKey = null;
                }
            }
            return str;
        }
    }

    /// <summary>
    /// A hash table with open addressing and linear probing. Its size is a power of two, so key
    /// &amp; (size-1) picks the first slot. Growing at half full keeps empty slots, so probes end.
    /// </summary>
    internal sealed class StringCache
    {
        private HashEntry[] entries;
        private int         count;

        public StringCache()
        {
            this.entries = new HashEntry[0x10];
        }

        /// <summary>
        /// Doubles from 16 until the size is at least twice the capacity. For example, a capacity
        /// of 20 gives 40, so the size goes 16, 32, 64. If doubling overflows to a negative size,
        /// it falls back to 16.
        /// </summary>
        public StringCache(int capacity)
        {
            int size = 0x10;
            capacity <<= 1;
            for (; size < capacity && size > 0; size <<= 1)
            {
            }
            if (size < 0)
            {
                size = 0x10;
            }
            this.entries = new HashEntry[size];
        }

        public int GetCount()
        {
            return this.count;
        }

        /// <summary>
        /// Rehashes every occupied slot into a table twice as large. If doubling overflows, it
        /// returns and keeps the current table.
        /// </summary>
        private void Grow()
        {
            HashEntry[] oldEntries = this.entries;
            int oldLength = oldEntries.Length;
            int newLength = oldLength * 2;
            if (newLength <= 0)
            {
                return;
            }
            HashEntry[] newEntries = new HashEntry[newLength];
            int newCount = 0;
            for (int i = 0; i < oldLength; i++)
            {
                string value = oldEntries[i].value;
                if (value != null)
                {
                    int key = oldEntries[i].key;
                    int slot = key & newLength - 1;
                    while (true)
                    {
                        if (newEntries[slot].value == null)
                        {
                            newEntries[slot].value = value;
                            newEntries[slot].key = key;
                            newCount++;
                            break;
                        }
                        slot++;
                        if (slot >= newLength)
                        {
                            slot = 0;
                        }
                    }
                }
            }
            this.entries = newEntries;
            this.count = newCount;
        }

        /// <summary>
        /// Stops at a matching key or at an empty slot. Empty slots hold key 0, so looking up 0 can
        /// stop on one and return null.
        /// </summary>
        public string Find(int key)
        {
            HashEntry[] table = this.entries;
            int length = table.Length;
            int slot = key & length - 1;
            string result = null;
            while (true)
            {
                if (table[slot].key == key)
                {
                    result = table[slot].value;
                    break;
                }
                if (table[slot].value == null)
                {
                    break;
                }
                if (++slot >= length)
                {
                    slot = 0;
                }
            }
            return result;
        }

        /// <summary>
        /// For an existing key, only the value is replaced and count is unchanged. A new key raises
        /// count, and the table grows once count passes half the slots.
        /// </summary>
        public void Insert(int key, string value)
        {
            HashEntry[] table = this.entries;
            int length = table.Length;
            int limit = length >> 1;
            int slot = key & length - 1;
            while (true)
            {
                int existingKey = table[slot].key;
                bool empty = table[slot].value == null;
                if (existingKey == key || empty)
                {
                    table[slot].value = value;
                    if (empty)
                    {
                        table[slot].key = key;
                        this.count++;
                        if (this.count > limit)
                        {
                            this.Grow();
                        }
                    }
                    return;
                }
                slot++;
                if (slot >= length)
                {
                    slot = 0;
                }
            }
        }

        internal struct HashEntry
        {
            public int    key;
            public string value;
        }
    }

    /// <summary>
    /// Reads little-endian integers and raw bytes from the stream, with a four-byte scratch buffer.
    /// </summary>
    private sealed class BinaryStreamReader
    {
        private Stream       stream;
        private byte[]       buffer;

        public BinaryStreamReader(Stream x)
        {
            this.stream = x;
            this.buffer = new byte[4];
        }

        public Stream GetStream()
        {
            return this.stream;
        }

        public short ReadInt16()
        {
            this.FillBuffer(2);
            return (short) (this.buffer[0] | (this.buffer[1] << 8));
        }

        public int ReadInt32()
        {
            this.FillBuffer(4);
            return (((this.buffer[0] | (this.buffer[1] << 8)) | (this.buffer[2] << 0x10)) | (this.buffer[3] << 0x18));
        }

        private void ThrowEndOfStream()
        {
            throw new EndOfStreamException();
        }

        /// <summary>
        /// Loops until exactly size bytes are in the buffer and throws EndOfStreamException if the
        /// stream ends first.
        /// </summary>
        private void FillBuffer(int size)
        {
            int count = 0;
            int read = 0;
            if (size == 1)
            {
                read = this.stream.ReadByte();
                if (read == -1)
                {
                    this.ThrowEndOfStream();
                }
                this.buffer[0] = (byte) read;
                return;
            }
            do
            {
                read = this.stream.Read(buffer, count, size - count);
                if (read == 0)
                {
                    this.ThrowEndOfStream();
                }
                count += read;
            }
            while (count < size);
        }

        /// <summary>
        /// Clears the fields before closing, so this reader is not used again; ResolveString drops
        /// it right after.
        /// </summary>
        public void CloseStream()
        {
            Stream current = this.stream;
            this.stream = null;
            if (current != null)
            {
                current.Close();
            }
            this.buffer = null;
        }

        /// <summary>
        /// A negative count throws. Reaching the end of the stream returns a shorter array instead
        /// of throwing, so callers may get fewer bytes than they asked for.
        /// </summary>
        public byte[] ReadBytes(int count)
        {
            if (count < 0)
            {
                throw new ArgumentOutOfRangeException();
            }
            byte[] result = new byte[count];
            int index = 0;
            do
            {
                int read = this.stream.Read(result, index, count);
                if (read == 0)
                {
                    break;
                }
                index += read;
                count -= read;
            }
            while (count > 0);
            if (index != result.Length)
            {
                byte[] dst = new byte[index];
                Buffer.BlockCopy(result, 0, dst, 0, index);
                result = dst;
            }
            return result;
        }
    }
}

/// <summary>
/// A single shared instance. Each method resolves a command name by id and passes its arguments to
/// DataProvider in the order that command expects.
/// </summary>
internal sealed class PageCacheData
{
    private static readonly PageCacheData instance;
    static PageCacheData()
    {
        instance = new PageCacheData();
    }
    internal static PageCacheData GetInstance()
    {
        return instance;
    }
    internal IDataReader ExecuteCacheReader(int tabId, string cacheKey)
    {
        return DataProvider.Instance().ExecuteReader(ResourceStrings.ResolveString(1050155), new object[] { tabId, cacheKey });
    }
    internal int GetItemCount(int tabId)
    {
        return DataProvider.Instance().ExecuteScalar<int>(ResourceStrings.ResolveString(1050226), new object[] { tabId });
    }
    internal void ClearCache()
    {
        DataProvider.Instance().ExecuteNonQuery(ResourceStrings.ResolveString(1050222), new object[0]);
    }
    internal void DeletePortalCache(int portalId)
    {
        DataProvider.Instance().ExecuteNonQuery(ResourceStrings.ResolveString(1050248), new object[] { portalId });
    }
    internal void PurgeCache()
    {
        DataProvider.Instance().ExecuteNonQuery(ResourceStrings.ResolveString(1050320), new object[0]);
    }
    internal void DeleteTabCache(int tabId)
    {
        DataProvider.Instance().ExecuteNonQuery(ResourceStrings.ResolveString(1050318), new object[] { tabId });
    }
    internal void DeleteModuleCache(int moduleId)
    {
        DataProvider.Instance().ExecuteNonQuery(ResourceStrings.ResolveString(1050898), new object[] { moduleId });
    }
    internal void InsertCacheItem(CachedOutput item)
    {
        // The array order (id, portal, tab, key, expiry, output, headers, cookies) must match the
        // command's parameter order.
        DataProvider.Instance().ExecuteNonQuery(ResourceStrings.ResolveString(1050933), new object[] { item.id, item.portalId, item.tabId, item.cacheKey, item.expiryTime, item.output, item.headers, item.cookies });
    }
}

/// <summary>
/// Passes view-state and session cache calls on to PortalDataGateway and sets up a schedule during
/// module upgrade.
/// </summary>
internal sealed class ViewStateController : IUpgradeable
{
    internal string GetViewState(int portalId, string cacheKey)
    {
        return PortalDataGateway.GetInstance().GetViewState(portalId, cacheKey);
    }
    internal void PurgeViewState(int portalId, DateTime expiredTime)
    {
        PortalDataGateway.GetInstance().Purge(portalId, expiredTime);
    }
    internal void RemoveCacheItem(int itemId)
    {
        PortalDataGateway.GetInstance().DeleteCacheEntry(itemId);
    }
    internal void SaveViewState(SessionCacheEntry entry, int sessionHistoryCount)
    {
        PortalDataGateway.GetInstance().InsertSessionCache(entry, sessionHistoryCount);
    }
    /// <summary>
    /// When Version equals a resolved string, makes sure a schedule exists for a resolved type
    /// name. It returns one resolved string if it finishes and another if any exception escapes.
    /// </summary>
    public string UpgradeModule(string Version)
    {
        string result;
        try
        {
            if (Version != null && Version == ResourceStrings.ResolveString(1052762))
            {
                string typeName = ResourceStrings.ResolveString(1052741);
                ScheduleItem schedule = SchedulingController.GetSchedule(typeName, string.Empty);
                if (schedule == null)
                {
                    try
                    {
                        // An InvalidCastException here is logged and ignored, so the method still
                        // returns its normal result.
                        SchedulingController.AddSchedule(typeName, 1, ResourceStrings.ResolveString(1052229), 5, ResourceStrings.ResolveString(1052832), 120, string.Empty, false, true, string.Empty, null, ResourceStrings.ResolveString(1052840), DateTime.Now);
                    }
                    catch (InvalidCastException ex)
                    {
                        Exceptions.LogException(ex);
                    }
                }
            }
            result = ResourceStrings.ResolveString(1052266);
        }
        catch (Exception ex)
        {
            Exceptions.LogException(ex);
            // Any other exception is logged and turned into the alternate result string, so
            // upgrade callers get a string rather than an exception.
            result = ResourceStrings.ResolveString(1052308);
        }
        return result;
    }
}
