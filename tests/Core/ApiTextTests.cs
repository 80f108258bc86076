/*
 * Checks Api's text parsing and splitting, byte and struct conversion, deep copy, random picks,
 * bit setting, and number and time formatting, plus CDateTime's date helpers, against fixed
 * inputs. Each test first calls TestEnv.Init. Two tests set the invariant culture so that decimal
 * points and group separators don't depend on the machine. The expected values pin down edge
 * rules: bad tokens are skipped, enum names must match case, and days are counted in the server
 * zone of UTC+8.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using Xunit;

namespace calrivio.Tests.Core
{
    public class ApiTextTests
    {
        /// <summary>
        /// Pack = 1 leaves no padding, so the struct is exactly 7 bytes: 1 for Kind, 4 for Size, 2
        /// for Flags.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct Header { public byte Kind; public int Size; public short Flags; }

        /// <summary>
        /// Same field layout as Header, but a class, so BytesToStruct can fill an existing instance
        /// in place.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class HeaderClass { public byte Kind; public int Size; public short Flags; }

        [Serializable]
        public class Payload { public List<string> Names = new List<string>(); }

        /// <summary>
        /// Lacks [Serializable], so DeepCopy cannot copy it.
        /// </summary>
        public class Unserializable { public int N; }

        [Fact]
        public void TextNumbersBytesAndTime()
        {
            TestEnv.Init();
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            // Spaces are accepted, while the empty token and "x" are dropped.
            Assert.Equal(new[] { 1, 2, 3 }, Api.StringToIntArray("1, 2,,x,3", ','));
            List<List<float>> floats = null;
            // Rows split on ';' and items on ':', so "1.5:2" and "3" give two rows; the return
            // value is the row count.
            Assert.Equal(2, Api.StringToFloatList("1.5:2;3", ';', ':', ref floats));
            Assert.Equal(1.5f, floats[0][0]);
            List<string> parts = null;
            // Each character of the separator string splits, and the empty piece between the two
            // commas is kept.
            Api.split(ref parts, "a;b,,c", ";,");
            Assert.Equal(new[] { "a", "b", "", "c" }, parts);
            int[] arr = new int[2];
            // Parsing stops at the limit of 2, so 6 is never read.
            Assert.Equal(2, Api.parseIntArray("4,5,6", arr, 2, ','));
            Assert.Equal(new[] { 4, 5 }, arr);
            Assert.Equal(DayOfWeek.Monday, Api.EnumParse(typeof(DayOfWeek), "Monday", DayOfWeek.Friday));
            Assert.Equal(42, Api.ConvertToInt("42"));
            // Zero-padded to the requested length of 4.
            Assert.Equal(new byte[] { 97, 98, 0, 0 }, Api.StringToByteEx("ab", 4));
            // Reading stops at the first zero byte, so the trailing 99 is ignored.
            Assert.Equal("ab", Api.ByteToString(new byte[] { 97, 98, 0, 99 }));

            Header h = new Header { Kind = 1, Size = 0x01020304, Flags = -1 };
            byte[] raw = Api.StructToBytes(h);
            // Little-endian: Size 0x01020304 becomes 4,3,2,1, and Flags -1 becomes FF FF.
            Assert.Equal(new byte[] { 1, 4, 3, 2, 1, 0xFF, 0xFF }, raw);
            Assert.Equal(h, (Header)Api.BytesToStruct(raw, typeof(Header)));

            Payload p = new Payload { Names = { "x" } };
            Payload copy = Api.DeepCopy(p);
            // The copy has its own list, not a shared reference.
            Assert.NotSame(p.Names, copy.Names);
            Assert.Equal(new[] { "x" }, copy.Names);

            List<RandomObject> pool = new List<RandomObject> { new RandomObject(), new RandomObject { Weight = 9 }, new RandomObject() };
            List<RandomObject> picked = Api.GetRandomList(pool, 2);
            Assert.Equal(2, picked.Count);
            Assert.NotSame(picked[0], picked[1]);
            Assert.All(picked, o => Assert.Contains(o, pool));
            // With bounds 5 and 6 the result is always 5, so the upper bound is never returned.
            Assert.Equal(5, Api.RangeRand(5, 6));
            // The bit index counts from 1: index 8 sets 0x80, and 1 | 0x80 = 0x81.
            Assert.Equal(0x81u, Api.SetBitValue(1, 8, true));
            // Index 2 clears the bit of value 2: 7 - 2 = 5.
            Assert.Equal(5u, Api.SetBitValueEx(7, 2, false));

            string s = "";
            Api.FormatCurrency(1234567, ref s);
            // Thousands are grouped with commas.
            Assert.Equal("1,234,567", s);
            // 90061 s = 86400 + 3600 + 60 + 1, so the result is one day and 01:01:01.
            Assert.Equal("1天01:01:01", Api.ConvertTimeSecToString(90061, true));
            Assert.Equal("1天01小时01分", Api.ConvertTimeSecToString2(90061));
            Assert.Equal("01:01:01", Api.ConvertTimeSecToString3(90061));
            Assert.Equal(new DateTime(1970, 1, 1, 8, 0, 0), Api.GetDataTime2(0));
            // 0 and 15 h UTC are 08:00 and 23:00 of the same day in UTC+8.
            Assert.True(Api.IsSameDay(0, 15 * 3600));
            // 17 h UTC is 01:00 of the next day in UTC+8.
            Assert.Equal(1, Api.DiffDay(15 * 3600, 17 * 3600));
            Assert.Equal("1970-01-01 08:00:01", CDateTime.ConvertUtcTimeSecToCurZoneTimeString(1));
            // The time is read as UTC+8, so 08:00 maps to second 0.
            Assert.Equal(0u, CDateTime.ConvertCurZoneTimeToUtcTimeSec(new DateTime(1970, 1, 1, 8, 0, 0)));
        }

        [Fact]
        public void SplittingRules()
        {
            TestEnv.Init();
            List<int> ints = new List<int> { 9 };
            // Appends without clearing; the count includes what was there.
            Assert.Equal(3, Api.StringToInt(" 1 0 ,x,2", ',', ref ints));
            Assert.Equal(new[] { 9, 10, 2 }, ints);
            List<uint> uints = null;
            // -1 and 3000000000 (above int.MaxValue) are rejected; only 5 counts.
            Assert.Equal(1, Api.StringToUint("-1,5,3000000000", ',', ref uints));
            List<string> strs = null;
            Api.StringToString(",a,,b , ", ',', ref strs);
            // The leading empty piece and the trailing blank piece are dropped, while the inner
            // empty piece stays and "b " keeps its space.
            Assert.Equal(new[] { "a", "", "b " }, strs);
            List<List<string>> rows = null;
            // The empty middle row is skipped.
            Assert.Equal(2, Api.StringToStrList("a:b;;c", ';', ':', ref rows));
            List<List<int>> intRows = null;
            // Row "x" yields no ints, so it is dropped.
            Assert.Equal(2, Api.StringToIntList("1:2;x;3", ';', ':', ref intRows));
            Assert.Empty(Api.StringToIntArray("x", ','));

            List<string> kept = new List<string> { "old" };
            // An empty separator set leaves the list untouched.
            Api.split(ref kept, "a,b", "");
            Assert.Equal(new[] { "old" }, kept);
            // The old content is replaced, and the leading comma gives no empty entry.
            Api.split(ref kept, ",a,b", ",");
            Assert.Equal(new[] { "a", "b" }, kept);
        }

        [Fact]
        public void EnumParseAndByteRules()
        {
            TestEnv.Init();
            // 9 is not a DayOfWeek value, so the default is returned.
            Assert.Equal(DayOfWeek.Friday, Api.EnumParse(typeof(DayOfWeek), "9", DayOfWeek.Friday));
            // Names are matched with case, so "monday" fails.
            Assert.Equal(DayOfWeek.Friday, Api.EnumParse(typeof(DayOfWeek), "monday", DayOfWeek.Friday));
            Assert.Equal(DayOfWeek.Friday, Api.EnumParse(typeof(DayOfWeek), null, DayOfWeek.Friday));
            // Sunday is value 0 and is still returned instead of the default.
            Assert.Equal(DayOfWeek.Sunday, Api.EnumParse(typeof(DayOfWeek), "Sunday", DayOfWeek.Friday));
            // No partial parse: "1x" gives 0.
            Assert.Equal(0, Api.ConvertToInt("1x"));

            Assert.Equal(new byte[] { 97, 98 }, Api.StringToByte("abc", 2));
            Assert.Equal(new byte[] { 97, 98 }, Api.StringToByteEx("abc", 2));
            byte[] outBuf = { 7, 7, 7 };
            // "abcd" needs 4 bytes but the buffer has 3, so the call returns false.
            Assert.False(Api.StringToByte("abcd", ref outBuf));
            Assert.True(Api.StringToByte("a", ref outBuf));
            // The bytes after the text are zeroed, overwriting the old 7s.
            Assert.Equal(new byte[] { 97, 0, 0 }, outBuf);
            Assert.Equal("", Api.ByteToString(null));

            // Into an existing object of a class with the same layout.
            HeaderClass into = new HeaderClass();
            // Kind 2, then Size 1 as little-endian 1,0,0,0, then Flags 3 as 3,0.
            Api.BytesToStruct(new byte[] { 2, 1, 0, 0, 0, 3, 0 }, into);
            Assert.Equal(2, into.Kind);
            Assert.Equal(1, into.Size);
            Assert.Equal(3, into.Flags);
            // A graph that cannot be serialized is logged and gives the default.
            Assert.Null(Api.DeepCopy(new Unserializable()));
        }

        [Fact]
        public void TimeFormatAndBitRules()
        {
            TestEnv.Init();
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            string s = "";
            // Three digits need no separator.
            Api.FormatDiamonds(999, ref s);
            Assert.Equal("999", s);
            Api.FormatGold(-5000, ref s);
            // No separator appears in -5000.
            Assert.Equal("-5000", s);

            // Without the day flag the day is dropped and only 01:01:01 remains.
            Assert.Equal("01:01:01", Api.ConvertTimeSecToString(90061));
            Assert.Equal("01:01", Api.ConvertTimeSecToString(3661, false, false));
            // Seconds are dropped, and the zero day and hour parts are left out.
            Assert.Equal("00分", Api.ConvertTimeSecToString2(59));
            // Days follow the server zone (8): 16:00 UTC is midnight there.
            Assert.False(Api.IsSameDay(15 * 3600, 16 * 3600));
            // 16 h UTC is midnight and 39 h UTC is 23:00 of that same UTC+8 day.
            Assert.Equal(0, Api.DiffDay(16 * 3600, 39 * 3600));
            // Second 0 gives an empty string.
            Assert.Equal("", CDateTime.ConvertUtcTimeSecToCurZoneTimeString(0));
            // A 1979 date gives an empty string.
            Assert.Equal("", CDateTime.GetDateTimeString(new DateTime(1979, 1, 1)));
            Assert.Equal("2020-05-06[07.08.09]", CDateTime.GetDateTimeFileName(new DateTime(2020, 5, 6, 7, 8, 9)));
            // 2024 starts on a Monday: week 1 is its first seven days, as YearOfWeek numbers them.
            Assert.True(CDateTime.GetWeekDateRange(2024, 1, out DateTime bgn, out DateTime end));
            Assert.Equal(new DateTime(2024, 1, 1), bgn);
            Assert.Equal(new DateTime(2024, 1, 7), end);
            // Jan 7 still belongs to week 1.
            Assert.Equal(1, CDateTime.YearOfWeek(end));

            // The first world name needs no reset; a different one later does.
            Api.setThisGameWorldName("", false);
            Api.setThisGameWorldName("north", false);
            Assert.Equal("north", Api.getThisGameWorldName());
            Api.setThisGameWorldName("south", false);
            // Without the reset flag, the second, different name is ignored.
            Assert.Equal("north", Api.getThisGameWorldName());
            Api.setThisGameWorldName("south", true);
            Assert.Equal("south", Api.getThisGameWorldName());

            Assert.Equal(7u, Api.SetBitValue(7, 0, true));
            Assert.Equal(0x7FFFFFFFu, Api.SetBitValue(uint.MaxValue, 32, false));
            List<RandomObject> two = new List<RandomObject> { new RandomObject(), new RandomObject() };
            // When the count equals the list size, the same list object is returned.
            Assert.Same(two, Api.GetRandomList(two, 2));
        }
    }
}
