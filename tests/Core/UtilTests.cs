/*
 * Covers small helpers: EncryptUtil's AES and XOR ciphers, the enum list and dictionary
 * extensions, the temporary byte converters, StringHashPool, ReferenceCounter and the interned
 * string format. StringHashPool is checked for case-insensitive hashes, for conflict resolution,
 * and for a reload from its serialized conflict list that reproduces the same hashes.
 * ReferenceCounter is checked for its size limit, the idle order in which it evicts, and records
 * marked never to be removed.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace calrivio.Tests.Core
{
    public class UtilTests
    {
        /// <summary>
        /// A byte-backed enum, so the list extensions are also run on an enum that is not
        /// int-sized.
        /// </summary>
        public enum Small : byte { A, B, C }

        [Fact]
        public void EncryptEnumBytesHashCountersAndFormat()
        {
            TestEnv.Init();
            byte[] plain = Encoding.UTF8.GetBytes("update data");
            Assert.Equal(plain, EncryptUtil.DecryptWithAES(EncryptUtil.EncryptWithAES(plain, "pw"), "pw"));
            byte[] xored = EncryptUtil.SimpleEncrypt(new byte[] { 1, 2, 3 }, "ab");
            // The key repeats by index: bytes 1, 2 and 3 meet 'a', 'b' and 'a' (97, 98, 97),
            // giving 96, 96 and 98, and the same XOR restores them.
            Assert.Equal(new byte[] { 1 ^ 97, 2 ^ 98, 3 ^ 97 }, xored);
            Assert.Equal(new byte[] { 1, 2, 3 }, EncryptUtil.SimpleDecrypt(xored, "ab"));

            EnumKeyDictionary<DayOfWeek, int> dict = new EnumKeyDictionary<DayOfWeek, int>();
            dict[DayOfWeek.Monday] = 1;
            Assert.True(dict.ContainsKey(DayOfWeek.Monday));
            List<DayOfWeek> days = new List<DayOfWeek> { DayOfWeek.Monday, DayOfWeek.Friday, DayOfWeek.Monday };
            Assert.True(days.ContainsEnum(DayOfWeek.Friday));
            Assert.Equal(2, days.LastIndexOfEnum(DayOfWeek.Monday));
            // Only the first Monday of [Monday, Friday, Monday] is removed.
            Assert.True(days.RemoveEnum(DayOfWeek.Monday));
            Assert.Equal(new[] { DayOfWeek.Friday, DayOfWeek.Monday }, days);

            NumByteArray num = TmpBitConverter.GetBytes(0x01020304);
            Assert.Equal(4, num.Length);
            // Data is compared only over its first Length bytes; 0x01020304 comes out low byte
            // first.
            Assert.Equal(new byte[] { 4, 3, 2, 1 }, num.Data[..4]);
            Assert.Equal(BitConverter.GetBytes(1.5), TmpBitConverter.GetBytes(1.5).Data[..8]);
            Assert.Equal(new byte[] { 4, 3, 2, 1 }, ByteConverterHelper.GetTempBytes(0x01020304));

            StringHashPool hashes = new StringHashPool();
            // Names that differ only by case once made InitPool loop forever.
            Thread init = new Thread(() => hashes.InitPool(new[] { "ui/Icon.png", "UI/icon.png", "a" })) { IsBackground = true };
            init.Start();
            Assert.True(init.Join(5000));
            Assert.Equal(hashes.GetHash("ui/Icon.png"), hashes.GetHash("UI/icon.png"));
            // A single character hashes to 5381 * 33 plus its code: 177573 + 97 = 177670.
            Assert.Equal(5381 * 33 + 'a', hashes.GetHash("a"));

            ReferenceCounter<string> counter = new ReferenceCounter<string>();
            counter.RetainReference("tex");
            counter.RetainReference("tex");
            // Two retains and one release leave one reference.
            counter.ReleaseReference("tex");
            Assert.Equal(1, counter.GetReferenceCount("tex"));
            counter.ReleaseReference("tex");
            // With the count at zero, ClearUnusedRecords drops the record, leaving none.
            counter.ClearUnusedRecords();
            Assert.Equal(0, counter.GetRecordCount());

            string formatted = ZStringEx.CachedFormat("{0}/{1}/{2}", "a", 2, "c");
            Assert.Equal("a/2/c", formatted);
            // IsInterned returns the pool's instance, so Same proves that the result itself is
            // interned.
            Assert.Same(string.IsInterned(formatted), formatted);
        }

        [Fact]
        public void AesKeyAndIvComeFromOnePbkdf2Stream()
        {
            // Takes 48 bytes from one PBKDF2 run over "pw" with an 8-byte salt and 1000 SHA-1
            // iterations: the first 32 bytes are the AES-256 key and the last 16 are the CBC IV.
            byte[] keyIv = Rfc2898DeriveBytes.Pbkdf2("pw", new byte[8], 1000, HashAlgorithmName.SHA1, 48);
            using Aes aes = Aes.Create();
            aes.Key = keyIv[..32];
            // EncryptCbc pads with PKCS7 by default, so the single byte becomes one 16-byte block
            // on both sides.
            Assert.Equal(aes.EncryptCbc(new byte[] { 1 }, keyIv[32..]), EncryptUtil.EncryptWithAES(new byte[] { 1 }, "pw"));
        }

        [Fact]
        public void StringHashPoolResolvesConflictsReproducibly()
        {
            TestEnv.Init();
            // "dmhzfmn" and "syvvivno" share the plain hash, so one of them moves on.
            StringHashPool pool = new StringHashPool();
            pool.InitPool(new[] { "dmhzfmn", "syvvivno" });
            int first = pool.GetHash("dmhzfmn");
            int second = pool.GetHash("syvvivno");
            Assert.NotEqual(first, second);
            List<int> conflicts = pool.GetSerializeData();
            // The serialized data lists only the conflicting hash values, not the names.
            Assert.Equal(new[] { 459292761 }, conflicts);

            StringHashPool reloaded = new StringHashPool();
            reloaded.InitPool(conflicts);
            // Lookups ignore case, so the upper-case name maps to the first string's hash.
            Assert.Equal(first, reloaded.GetHash("DMHZFMN"));
            Assert.Equal(second, reloaded.GetHash("syvvivno"));
        }

        [Fact]
        public void ReferenceCounterEvictionRules()
        {
            ReferenceCounter<string> counter = new ReferenceCounter<string>();
            counter.maxNum = 2;
            List<string> removed = new List<string>();
            counter.onItemRemove = key => removed.Add(key);
            // Both records end up idle, a before b.
            foreach (string key in new[] { "a", "b" })
            {
                counter.RetainReference(key);
                counter.ReleaseReference(key);
            }
            // Retaining an idle record takes it out of the idle list, so "b" is the oldest idle one.
            counter.RetainReference("a");
            counter.ReleaseReference("a");
            // A third record takes the count past maxNum 2, so the oldest idle record, b, is
            // evicted and reported through onItemRemove.
            counter.RetainReference("c");
            Assert.Equal(new[] { "b" }, removed);
            // Passing true removes the record as soon as its count reaches zero.
            counter.ReleaseReference("c", true);
            Assert.Equal(new[] { "b", "c" }, removed);

            counter.RetainReference("keep");
            counter.ConfigReferenceRecord("keep", ReferenceCounter<string>.RecordRemoveMode.NeverRemove);
            counter.ReleaseReference("keep");
            // Removes the idle a but not keep, which is marked NeverRemove.
            counter.ClearUnusedRecords();
            Assert.Equal(new[] { "b", "c", "a" }, removed);
            counter.RetainReference("d");
            counter.ReleaseReference("d");
            // RemoveUnusedItems takes "d" but keeps the NeverRemove record at zero references.
            counter.RemoveUnusedItems();
            Assert.Equal(new[] { "b", "c", "a", "d" }, removed);
            // Only the NeverRemove record is left.
            Assert.Equal(1, counter.GetRecordCount());
        }

        [Fact]
        public void EnumListBoundsAndMisses()
        {
            List<Small> empty = new List<Small>();
            Assert.Equal(-1, empty.LastIndexOfEnum(Small.A));
            List<Small> list = new List<Small> { Small.A, Small.B };
            // The search starts at index 1, past the only A.
            Assert.Equal(-1, list.IndexOfEnum(Small.A, 1));
            // A start of 3 is beyond Count 2, so the call throws.
            Assert.Throws<ArgumentOutOfRangeException>(() => list.IndexOfEnum(Small.A, 3));
        }
    }
}
