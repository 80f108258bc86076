/*
 * Gathers static helpers in one place, mostly for time labels, number and string parsing, and byte
 * buffers. Some methods format durations as localized labels. Others keep process-wide world
 * settings, convert between UTC seconds and wall-clock time shifted by CDateTime.nServerTimeZone,
 * split separator-delimited text into lists, and marshal objects to and from byte arrays. All
 * state lives in static fields, so every caller shares it. Init must run first: it allocates the
 * two StringBuilders that StringToNumber and StringToString reuse, and it sets the origin for
 * GetTickCount. Concurrent callers of the parsing methods write into the same builders.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace calrivio
{
    /// <summary>
    /// Holds only static members and is never instantiated here; every setter below changes state
    /// seen by all callers in the process.
    /// </summary>
    public class Api
    {
        /// <summary>
        /// Label tables, built once on first use by InitTimeDictionary. Keys run 0–24 for hours,
        /// 0–60 for minutes and 0–99 for seconds; any other key has no entry.
        /// </summary>
        private static Dictionary<uint, string> m_dicHours = new Dictionary<uint, string>();
        private static Dictionary<uint, string> m_dicMins = new Dictionary<uint, string>();
        private static Dictionary<uint, string> m_dicSecs = new Dictionary<uint, string>();
        /// <summary>
        /// Set to true on the first InitTimeDictionary call and never cleared, so the tables are
        /// built only once per process.
        /// </summary>
        private static bool m_bInitTimeDic = false;

        //直接生成时分秒对应于String的字典，才加声速度，避免转成String最装。
        private static void InitTimeDictionary()
        {
            if (m_bInitTimeDic)
            {
                //如果已经初始化过，此处直接返回
                return;
            }

            // Set before the tables are filled, so any call to InitTimeDictionary after this point
            // returns at once, even while the loops below are still running.
            m_bInitTimeDic = true;

            // One builder is reused for every label and emptied at the start of each loop pass, so
            // no text carries over from the previous key.
            StringBuilder sb = new StringBuilder();
            if (m_dicHours == null) { m_dicHours = new Dictionary<uint, string>(); }
            if (m_dicMins == null) { m_dicMins = new Dictionary<uint, string>(); }
            if (m_dicSecs == null) { m_dicSecs = new Dictionary<uint, string>(); }
            m_dicHours.Clear();
            m_dicMins.Clear();
            m_dicSecs.Clear();

            // Builds 25 hour labels with keys 0 through 24. For example, i = 7 gives "07" plus the
            // localized hour suffix, and i = 12 gives "12" plus the suffix.
            for (uint i = 0; i < 25; i++)
            {
                if (sb.Length > 0) { sb.Remove(0, sb.Length); }
                // Pads single digits with a leading zero so every label starts with two digits.
                if (i < 10)
                {
                    sb.Append("0" + i.ToString());
                }
                else
                {
                    sb.Append(i);
                }
                sb.Append(Api._GT("小时"));
                // Each key is added only once. The check keeps a rebuild of a non-empty table from
                // throwing on a duplicate key.
                if (!m_dicHours.ContainsKey(i))
                {
                    m_dicHours.Add(i, sb.ToString());
                }
            }

            // Builds 61 minute labels with keys 0 through 60, padded the same way as the hours.
            for (uint i = 0; i < 61; i++)
            {
                if (sb.Length > 0) { sb.Remove(0, sb.Length); }
                if (i < 10)
                {
                    sb.Append("0" + i.ToString());
                }
                else
                {
                    sb.Append(i);
                }
                sb.Append(Api._GT("分"));
                if (!m_dicMins.ContainsKey(i))
                {
                    m_dicMins.Add(i, sb.ToString());
                }
            }

            // Builds 100 second labels with keys 0 through 99.
            for (uint i = 0; i < 100; i++)
            {
                if (sb.Length > 0) { sb.Remove(0, sb.Length); }
                if (i < 10)
                {
                    sb.Append("0" + i.ToString());
                }
                else
                {
                    sb.Append(i);
                }
                sb.Append(Api._GT("秒"));
                if (!m_dicSecs.ContainsKey(i))
                {
                    m_dicSecs.Add(i, sb.ToString());
                }
            }
        }

        /// <summary>
        /// Makes sure the tables exist, then looks up the cached label. A key outside 0–24 returns
        /// an empty string; for example, GetStringHour(25) gives "".
        /// </summary>
        public static string GetStringHour(uint nHour)
        {
            InitTimeDictionary();
            if (m_dicHours.ContainsKey(nHour))
            {
                return m_dicHours[nHour];
            }
            return "";
        }

        /// <summary>
        /// Returns a cached minute label for 0–60, and an empty string for any other value.
        /// </summary>
        public static string GetStringMin(uint nMin)
        {
            InitTimeDictionary();
            if (m_dicMins.ContainsKey(nMin))
            {
                return m_dicMins[nMin];
            }
            return "";
        }

        /// <summary>
        /// Returns a cached second label for 0–99, and an empty string for any other value.
        /// </summary>
        public static string GetStringSec(uint nSec)
        {
            InitTimeDictionary();
            if (m_dicSecs.ContainsKey(nSec))
            {
                return m_dicSecs[nSec];
            }
            return "";
        }

        /// <summary>
        /// Must run before StringToNumber, StringToString or anything that calls them, since
        /// gSbInt and gSbString stay null until then. It also resets the origin that GetTickCount
        /// measures from.
        /// </summary>
        public static void Init()
        {
            // DateTime ticks are 100-nanosecond units. GetTickCount subtracts this value from the
            // current ticks, so calling Init again restarts the millisecond counter at zero.
            m_startDataTimeTick = DateTime.Now.Ticks;
            // A capacity of 33 fits the tokens of StringToNumber; StringToString uses the larger
            // 1024-character builder for text tokens.
            gSbInt = new StringBuilder(33);
            gSbString = new StringBuilder(1024);
        }

        private static long m_startDataTimeTick = 0;
        /// <summary>
        /// Read-only view of the tick value recorded by Init. It is 0 until Init has run.
        /// </summary>
        public static long mStartDataTimeTick { get { return m_startDataTimeTick; } }

        private static bool s_DebugMode = false;
        private static Update_CallBack m_CallBack = null;

        public static bool IsDebugMode()
        {
            return s_DebugMode;
        }
        public static void SetDebugMode(bool debugMode)
        {
            s_DebugMode = debugMode;
        }

        /// <summary>
        /// Evaluates to 4000 until SetPerformanceLevel replaces it. The value is only stored and
        /// returned here.
        /// </summary>
        private static int s_Perlevel = (1000 * 0x4);//默认
        public static int GetPerformanceLevel()
        {
            return s_Perlevel;
        }
        public static void SetPerformanceLevel(int level)
        {
            s_Perlevel = level;
        }

        /// <summary>
        /// Returns the unmanaged size that Marshal.SizeOf reports for the type, not its managed
        /// size.
        /// </summary>
        public static int Size(Type t)
        {
            return Marshal.SizeOf(t);
        }

        public static Dictionary<Type, int> s_Dict = new Dictionary<Type, int>();

        /// <summary>
        /// Always returns false, so GetApplicationUserPath always takes its parent-directory
        /// branch.
        /// </summary>
        public static bool IsMobilePlatform()
        {
            return false;
        }

        /// <summary>
        /// Held as a plain object, so callers must cast it back to the type they stored.
        /// </summary>
        static object s_UpdateEngine = null;
        public static void SetUpdateEngine(object ob)
        {
            s_UpdateEngine = ob;
        }

        public static object GetUpdateEngine()
        {
            return s_UpdateEngine;
        }

        /// <summary>
        /// Stored and returned as given, like the update engine above.
        /// </summary>
        static object s_MicroClient = null;
        public static void SetMicroClient(object ob)
        {
            s_MicroClient = ob;
        }

        public static object GetMicroClient()
        {
            return s_MicroClient;
        }

        /// <summary>
        /// Returns the application base directory of the current AppDomain.
        /// </summary>
        public static String GetWorkDir()
        {
            return AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
        }

        /// <summary>
        /// Logs a message when an operation took too long. The elapsed time is dwEnd − dwBegin in
        /// milliseconds. For example, 1000 → 1015 gives 15, which is logged with TraceLn; 1000 →
        /// 1025 gives 25, which is logged with ErrorLn; under 10 ms nothing is logged.
        /// </summary>
        public static void CHECK_ENTITY_MSG_ALERT(uint dwBegin, uint dwEnd, string strError)
        {
            // The subtraction is unsigned. If dwEnd is earlier than dwBegin, the result wraps to a
            // very large value and is logged as an error.
            uint delay = dwEnd - dwBegin;
            if (delay >= ENTITY_MESSAGE_ERROR_TIME_INTVAL)
            {
                TRACE.ErrorLn(strError + ", run " + delay + " ms!!");
            }
            else if (delay >= ENTITY_MESSAGE_WARNING_TIME_INTVAL)
            {
                TRACE.TraceLn(strError + ", run " + delay + " ms!!");
            }
        }

        /// <summary>
        /// Thresholds in milliseconds for CHECK_ENTITY_MSG_ALERT. The error threshold is tested
        /// first, so a delay of 20 or more is logged only as an error.
        /// </summary>
        public const int ENTITY_MESSAGE_WARNING_TIME_INTVAL = 10;
        public const int ENTITY_MESSAGE_ERROR_TIME_INTVAL = 20;

        static private bool gSuperWorldMode = false;//超级服

        //当前所在的跨服leader gameworld是否是3.1的边界地图
        static private List<int> s_lstAllPublicBorderMapID = new List<int>();
        /// <summary>
        /// Neutral map id that IsPublicNeutralMapID compares against, 64 until
        /// SetPublicNeutralMapID changes it.
        /// </summary>
        static private int s_nPublicNeutralMapID = 64;

        //与面板、绸缪CommandDefine相关的，放在gameworld里设置
        static private bool gPublicGameWorld = false;
        /// <summary>
        /// A value of 0 or less means no id is set yet. The setters only refuse a change once a
        /// positive id is stored.
        /// </summary>
        static private int gThisGameWorldID = 0;
        static private string gThisGameWorldName = "";
        static private int gPublicGameWorldID = 0;
        static private int gServerLaunchTime = 0;

        public static void setSuperWorldMode(bool value)
        {
            gSuperWorldMode = value;
        }

        public static bool isSuperWorldMode()
        {
            return gSuperWorldMode;
        }

        public static void SetAllPublicBorderMapID(List<int> lst)
        {
            // Keeps a reference to the caller's list rather than a copy, so later changes the
            // caller makes to that list affect IsMyOrOthersPublicBorderMapID. Passing null makes
            // the next lookup throw.
            s_lstAllPublicBorderMapID = lst;
        }

        /// <summary>
        /// Searches the stored list one entry at a time and returns true on the first match; an
        /// empty list always gives false.
        /// </summary>
        public static bool IsMyOrOthersPublicBorderMapID(int mapId)
        {
            for (int i = 0; i < s_lstAllPublicBorderMapID.Count; i++)
            {
                if (mapId == s_lstAllPublicBorderMapID[i])
                {
                    return true;
                }
            }
            return false;
        }

        public static void SetPublicNeutralMapID(int nPublicNeutralMapID)
        {
            s_nPublicNeutralMapID = nPublicNeutralMapID;
        }

        /// <summary>
        /// Compares against a single stored id, not a list.
        /// </summary>
        public static bool IsPublicNeutralMapID(int mapId)
        {
            if (mapId == s_nPublicNeutralMapID)
            {
                return true;
            }
            return false;
        }


        #region PublicGameWorld

        public static bool isPublicGameWorld()
        {
            return gPublicGameWorld;
        }

        /// <summary>
        /// The world flag is a plain boolean: setPublicGameWorld sets it and setGeneralGameWorld
        /// clears it, with no check between them.
        /// </summary>
        public static void setPublicGameWorld()
        {
            gPublicGameWorld = true;
        }

        public static void setGeneralGameWorld()
        {
            gPublicGameWorld = false;
        }

        public static int getThisGameWorldID()
        {
            return gThisGameWorldID;
        }

        /// <summary>
        /// Once a positive id is stored, a different id is refused and logged unless bAgreeReset is
        /// true. For example, with id 5 stored, setThisGameWorldID(6, false) leaves 5;
        /// setThisGameWorldID(6, true) stores 6; setting 5 again is always accepted.
        /// </summary>
        public static void setThisGameWorldID(int nGameWorldID, bool bAgreeReset)
        {
            if (gThisGameWorldID > 0 && nGameWorldID != gThisGameWorldID && !bAgreeReset)
            {
                TRACE.ErrorLn("setThisGameWorldID, gameworldid not support reset, old=" + gThisGameWorldID + " new=" + nGameWorldID);
                return;
            }
            gThisGameWorldID = nGameWorldID;
        }

        public static string getThisGameWorldName()
        {
            return gThisGameWorldName;
        }

        public static void setThisGameWorldName(string szGameWorldName, bool bAgreeReset)
        {
            // Once a name is set, a non-empty name that differs from it is only accepted with
            // bAgreeReset. Setting the first name, or a null or empty one, always passes.
            if (!string.IsNullOrEmpty(gThisGameWorldName) && !string.IsNullOrEmpty(szGameWorldName) && !gThisGameWorldName.Equals(szGameWorldName) && !bAgreeReset)
            {
                TRACE.ErrorLn("setThisGameWorldName, gameworldid not support reset, old=" + gThisGameWorldName + " new=" + szGameWorldName);
                return;
            }
            gThisGameWorldName = szGameWorldName;
        }

        public static int getPublicGameWorldID()
        {
            return gPublicGameWorldID;
        }

        /// <summary>
        /// Returns a localized display label, looked up through _GT on each call.
        /// </summary>
        public static string GetPublicWorldShowName()
        {
            return Api._GT("跨服状态");
        }

        /// <summary>
        /// Follows the same rule as setThisGameWorldID: a stored positive id changes only when
        /// bAgreeReset is true or the new id is the same.
        /// </summary>
        public static void setPublicGameWorldID(int nGameWorldID, bool bAgreeReset)
        {
            if (gPublicGameWorldID > 0 && nGameWorldID != gPublicGameWorldID && !bAgreeReset)
            {
                TRACE.ErrorLn("setPublicGameWorldID, id not support reset, old=" + gPublicGameWorldID + " new=" + nGameWorldID);
                return;
            }
            gPublicGameWorldID = nGameWorldID;
        }

        /// <summary>
        /// Stores the launch time exactly as given, with no range check or unit conversion.
        /// </summary>
        public static void setServerLaunchTime(int nLaunchTime)
        {
            gServerLaunchTime = nLaunchTime;
        }

        //开服时间大于指定时间
        public static int getServerLaunchTime()
        {
            return gServerLaunchTime;
        }

        // 获取用户数据，只要有ID就能知道里面是什么，详见EUserDataType
        public static uint getGameUserData(uint dwType)
        {
            return 0;
        }
        #endregion

        /// <summary>
        /// Resolves the name to a path with CPath.GetXmlFile, then parses it. Returns null when the
        /// name is empty or no path is found; a parse failure is logged and also returns null.
        /// </summary>
        public static XMLNode GetXmlReader(string szFileName)
        {
            if (string.IsNullOrEmpty(szFileName))
                return null;

            string strPath = CPath.GetXmlFile(szFileName);
            if (string.IsNullOrEmpty(strPath))
                return null;

            XmlParser parser = new XmlParser();
            XMLNode xmlReader = parser.Parse(strPath);
            if (xmlReader == null)
            {
                TRACE.ErrorLn("Api::GetXmlReader() 读取文件错误 文件：" + szFileName);
            }
            return xmlReader;
        }

        /// <summary>
        /// Parses XML text held in memory. An empty or null string returns null without logging.
        /// </summary>
        public static XMLNode GetXmlReaderByData(string szData)
        {
            if (string.IsNullOrEmpty(szData))
                return null;

            XmlParser parser = new XmlParser();
            XMLNode xmlReader = parser.Parse(szData);
            if (xmlReader == null)
            {
                TRACE.ErrorLn("Api::GetXmlReaderByData() 读取错误");
            }
            return xmlReader;
        }

        // 得到xml文件节点  "DataConfig/Physics/physics_base_set"
        public static XMLNode GetXmlReaderByPath(string szPath, bool bDecrypt = false)
        {
            // Input checks come before any file access, so an empty path logs and returns null
            // without touching the disk.
            if (string.IsNullOrEmpty(szPath))
            {
                TRACE.ErrorLn("GetXmlReaderByPath string.IsNullOrEmpty:" + szPath);
                return null;
            }

            // Existence is checked on szPath plus ".xml", but the file parsed is the one
            // CPath.GetXmlFileByPath resolves.
            if (!File.Exists(szPath + ".xml"))
            {
                TRACE.ErrorLn("GetXmlReaderByPath Non-Existent :" + szPath);
                return null;
            }

            // This is the path the parser actually reads; the File.Exists check above only guards
            // against a missing file.
            string strPath = CPath.GetXmlFileByPath(szPath);
            if (string.IsNullOrEmpty(strPath))
            {
                return null;
            }

            if (bDecrypt)
            {
            }

            XmlParser parser = new XmlParser();
            XMLNode xmlReader = parser.Parse(strPath);
            if (xmlReader == null)
            {
                TRACE.ErrorLn("Api::GetXmlReaderByPath() 读取文件错误 文件：" + szPath);
            }
            return xmlReader;
        }
        // 不使用resources那一套
        public static XMLNode GetXmlReaderByPathEx(string szPath, bool bDecrypt = false)
        {
            // Reads the file directly from disk rather than through CPath. It decodes the bytes as
            // UTF-8 and parses the text. The file is opened with FileMode.Open, so a missing file
            // throws and the exception is not caught here.
            if (string.IsNullOrEmpty(szPath))
            {
                return null;
            }

            int nStart = Api.GetTickCount();
            // The using block disposes the stream even if parsing throws, so the explicit Close
            // below only matters on the normal path.
            using (FileStream fs = new FileStream(szPath, FileMode.Open))
            {
                int len = (int)fs.Length;
                Byte[] bytes = new Byte[len];
                int rslt = fs.Read(bytes, 0, bytes.Length);
                string xmlStr = Encoding.UTF8.GetString(bytes);
                if (bDecrypt)
                {
                }
                XmlParser parser = new XmlParser();
                XMLNode xmlReader = parser.Parse(xmlStr);
                fs.Close();

                return xmlReader;
            }
        }
        /// <summary>
        /// Milliseconds since Init, or since tick 0 if Init never ran. Dividing 100-nanosecond
        /// ticks by 10,000 gives milliseconds. The cast to int wraps after about 24.8 days (2^31
        /// ms).
        /// </summary>
        public static int GetTickCount()
        {
            long lgByTime = DateTime.Now.Ticks - m_startDataTimeTick;

            return (int)(lgByTime / 10000);
        }

        public static string GetCurTimeString()
        {
            // Shifts UTC by the server time zone hours and formats the result with millisecond
            // precision, so the text shows server wall-clock time, not the local machine's time.
            DateTime timeStamp = DateTime.UtcNow;
            timeStamp = timeStamp.AddHours(CDateTime.nServerTimeZone);
            return timeStamp.ToString("yyyy-MM-dd HH:mm:ss.fff");
        }

        /// <summary>
        /// Seconds from the 1970 epoch to the current server wall-clock time. The time-zone offset
        /// is included in the count, so this is not a pure UTC timestamp.
        /// </summary>
        public static int GetCurZoneTimeSec()
        {
            return (int)ConvertCurZoneTimeToTimeSec(DateTime.UtcNow.AddHours(CDateTime.nServerTimeZone));
        }

        /// <summary>
        /// Computes the same server-shifted seconds as GetCurZoneTimeSec. Here the TimeSpan cast
        /// truncates toward zero, while the other method rounds through Convert.ToUInt32.
        /// </summary>
        public static int GetCurUtcTimeSec(double hours)
        {
            TimeSpan curSpan = DateTime.UtcNow.AddHours(CDateTime.nServerTimeZone) - CDateTime.DateTime1970;
            return (int)curSpan.TotalSeconds;
        }

        /// <summary>
        /// Reverses the time-zone shift to get UTC seconds. For example, with a time zone of 8,
        /// server time 1970-01-01 08:00 gives 28800 − 28800 = 0. Convert.ToUInt32 rounds to the
        /// nearest integer and throws on negative results.
        /// </summary>
        public static uint ConvertCurZoneTimeToUtcTimeSec(DateTime CurZoneTime)
        {
            double seconds_diff = CDateTime.nServerTimeZone * 60 * 60;
            return Convert.ToUInt32((CurZoneTime - CDateTime.DateTime1970).TotalSeconds - seconds_diff);
        }

        /// <summary>
        /// Counts seconds from the epoch to the given time with no zone correction. A time before
        /// 1970 makes Convert.ToUInt32 throw OverflowException.
        /// </summary>
        public static uint ConvertCurZoneTimeToTimeSec(DateTime CurZoneTime)
        {
            return Convert.ToUInt32((CurZoneTime - CDateTime.DateTime1970).TotalSeconds);
        }

        /// <summary>
        /// Splits seconds into days, hours, minutes and seconds. For example, 90061 gives 1 day, 1
        /// hour, 1 minute and 1 second. With hasDay the result is "1" + day label + "01:01:01"; by
        /// default days are dropped and it is "01:01:01".
        /// </summary>
        public static String ConvertTimeSecToString(uint sec, bool hasDay = false, bool hashour = true)
        {
            uint day = sec / 86400U;
            sec = sec % 86400U;
            uint hour = sec / 3600U;
            sec = sec % 3600U;
            uint min = sec / 60;
            uint seconds = sec % 60;
            string str = "";
            // The day prefix is written only when there is at least one whole day and hasDay is
            // set.
            if (day != 0 & hasDay == true)
            {
                str = UIntToString.ToString(day, "") + Api._GT("天");
            }
            // hour is unsigned, so this branch depends only on hashour: the "HH:" part appears
            // even when the hour is zero.
            if (hour >= 0 & hashour == true)
            {
                str += UIntToString.ToString(hour, "00") + ":";
            }
            str += UIntToString.ToString(min, "00") + ":" + UIntToString.ToString(seconds, "00");
            return str;
        }
        //返回的格式是 xx小时xx分(大于一天后则显示xx天xx小时xx分)
        public static String ConvertTimeSecToString2(uint sec)
        {
            uint day = sec / 86400;
            sec = sec % 86400;
            uint hour = sec / 3600;
            sec = sec % 3600;
            uint min = sec / 60;
            string str1 = string.Empty;
            if (day != 0)
            {
                str1 = UIntToString.ToString(day, "") + Api._GT("天");
            }
            if (hour != 0)
            {
                str1 += GetStringHour(hour);
            }
            str1 += GetStringMin(min);
            return str1;
        }

        /// <summary>
        /// Keeps only the time of day: whole days are discarded first, so 90061 and 61 both give
        /// "00:01:01"-style output, here "01:01:01" and "00:01:01" respectively.
        /// </summary>
        public static String ConvertTimeSecToString3(uint sec)
        {
            sec = sec % 86400U;
            uint hour = sec / 3600U;
            sec = sec % 3600U;
            uint min = sec / 60;
            uint seconds = sec % 60;
            string str = "";
            str = UIntToString.ToString(hour, "00") + ":";
            str += UIntToString.ToString(min, "00") + ":" + UIntToString.ToString(seconds, "00");
            return str;
        }



        //参数单位是UTC秒数
        public static bool IsSameDay(uint sec1, uint sec2)
        {
            DateTime dt1 = GetDataTime2(sec1);
            DateTime dt2 = GetDataTime2(sec2);
            return IsSameDay(dt1, dt2);

        }
        /// <summary>
        /// Compares only the calendar date parts; time of day and DateTimeKind are ignored.
        /// </summary>
        public static bool IsSameDay(DateTime d1, DateTime d2)
        {

            if (d1.Year == d2.Year && d1.Month == d2.Month && d1.Day == d2.Day)
            {
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Moves each timestamp back to midnight of its server-zone day, then counts whole days
        /// between them. For example, with a time zone of 0, t1 = 86399 becomes 0 and t2 = 86400
        /// stays 86400, so the result is 1.
        /// </summary>
        public static int DiffDay(uint t1,uint t2)
        {
            DateTime dt1 = GetDataTime2(t1);
            DateTime dt2 = GetDataTime2(t2);
            int SECONDS_PER_DAY = 60 * 60 * 24;
            t1 -= (uint)(dt1.Hour*3600+dt1.Minute*60+dt1.Second);
            t2 -= (uint)(dt2.Hour*3600+dt2.Minute*60+dt2.Second);
            // Expects t2 to be no earlier than t1. Otherwise the unsigned subtraction wraps and
            // the division returns a large positive number.
            return (int)((t2 - t1) / SECONDS_PER_DAY);
        }
        /// <summary>
        /// Shared scratch buffers allocated by Init. StringToNumber uses gSbInt and StringToString
        /// uses gSbString; both are reset at the start of each call.
        /// </summary>
        static private StringBuilder gSbInt = null;
        static private StringBuilder gSbString = null;
        private const char BlankSpace = ' ';
        [Obsolete("use StringToString instead")]
        private static int StringToStringOld(string strStringSource, char charSepartor, ref List<string> lstOut)
        {
            if (null == lstOut)
            {
                lstOut = new List<string>();
            }
            if (string.IsNullOrEmpty(strStringSource))
            {
                return 0;
            }
            gSbString.Remove(0, gSbString.Length);
            bool bSpace = true;//是否还未有文本
            for (int i = 0; i < strStringSource.Length; i++)
            {
                if (bSpace && strStringSource[i] == charSepartor)
                {
                    continue;
                }
                bSpace = false;
                if ((i < strStringSource.Length - 1 && strStringSource[i] != charSepartor))
                {
                    gSbString.Append(strStringSource[i]);
                }
                else
                {
                    if (i == strStringSource.Length - 1)
                    {
                        if (strStringSource[i] != ' ' && strStringSource[i] != charSepartor)
                        {
                            gSbString.Append(strStringSource[i]);
                        }
                    }
                    // 去掉末尾所有的charSepartor
                    for (int j = gSbString.Length - 1; j >= 0; j--)
                    {
                        if (gSbString[j] == charSepartor)
                        {
                            gSbString.Remove(j, 1);
                        }
                        else
                        {
                            break;
                        }
                    }
                    lstOut.Add(gSbString.ToString());
                    gSbString.Remove(0, gSbString.Length);
                }
            }
            return lstOut.Count;
        }

        /// <summary>
        /// Parses separator-delimited integers with int.TryParse through StringToNumber.
        /// </summary>
        public static int StringToInt(string strStringSource, char charSepartor, ref List<int> lstOut)
        {
            return StringToNumber(strStringSource, charSepartor, ref lstOut, sTryParseIntFunc);
        }

        static StringExtensions.TryParse<int> sTryParseIntFunc = int.TryParse;
        public static int StringToUint(string strStringSource, char charSepartor, ref List<uint> lstOut)
        {
            return StringToNumber(strStringSource, charSepartor, ref lstOut, sTryParseUIntFunc);
        }
        /// <summary>
        /// Parses through int, so negative values and anything above int.MaxValue are rejected and
        /// val is set to 0. For example, "-1" and "3000000000" both fail; "42" gives 42.
        /// </summary>
        static StringExtensions.TryParse<uint> sTryParseUIntFunc = (string str, out uint val) =>
        {
            if (int.TryParse(str, out int a))
            {
                if (a >= 0)
                {
                    val = (uint)a;
                    return true;
                }
            }
            val = 0;
            return false;
        };
        /// <summary>
        /// Parses separator-delimited floats with float.TryParse, which uses the current culture's
        /// number format.
        /// </summary>
        public static int StringToFloat(string strStringSource, char charSepartor, ref List<float> lstOut)
        {
            return StringToNumber(strStringSource, charSepartor, ref lstOut, sTryParseFloatFunc);
        }
        static StringExtensions.TryParse<float> sTryParseFloatFunc = float.TryParse;
        /// <summary>
        /// Appends the parsed tokens to lstOut and returns the list's total count, including items
        /// that were already in it. Spaces are removed anywhere in a token, and empty tokens are
        /// skipped. For example, "1, 2,,3" with ',' passes the tokens "1", "2" and "3" to
        /// TryGetNumber. A token for which TryGetNumber returns false is not added.
        /// </summary>
        public static int StringToNumber<T>(string strStringSource, char charSepartor, ref List<T> lstOut, StringExtensions.TryParse<T> parseFunc)
        {
            if (null == lstOut)
            {
                lstOut = new List<T>();
            }
            if (string.IsNullOrEmpty(strStringSource))
            {
                return 0;
            }

            gSbInt.Length = 0;
            int i = 0, length = strStringSource.Length;
            T num;
            // The loop runs one step past the last character, so the token still in the builder at
            // the end of the string is handled like one ended by a separator.
            for (; i < (length + 1); i++)
            {
                if (i < length && strStringSource[i] != charSepartor)
                {
                    if (strStringSource[i] != ' ')
                    {
                        gSbInt.Append(strStringSource[i]);
                    }
                    continue;
                }
                // Two separators in a row, or a leading separator, leave the builder empty, so no
                // empty token is parsed.
                if (0 == gSbInt.Length)
                {
                    continue;
                }
                // The zero character marks where the current token ends.
                gSbInt.Append('\0');
                if (StringExtensions.TryGetNumber(gSbInt.ToString(), out num, parseFunc))
                {
                    lstOut.Add(num);
                }
                gSbInt.Length = 0;
            }
            return lstOut.Count;
        }

        /// <summary>
        /// Borrows a pooled list and returns it to the pool on both paths, so the returned array is
        /// a separate copy. No parsed values gives a new empty array rather than null.
        /// </summary>
        public static int[] StringToIntArray(string strStringSource, char charSepartor)
        {
            List<int> list = ListPool<int>.Get();
            if (StringToInt(strStringSource, charSepartor, ref list) == 0)
            {
                ListPool<int>.Release(list);
                return new int[0];
            }
            int[] array = list.ToArray();
            ListPool<int>.Release(list);
            return array;
        }

        /// <summary>
        /// Appends tokens to lstOut and returns its total count. Leading separators are skipped.
        /// After that, each separator closes a token, so "a,,b" gives "a", "", "b". A trailing
        /// separator adds nothing more: "a,b," gives "a", "b".
        /// </summary>
        public static int StringToString(string strStringSource, char charSepartor, ref List<string> lstOut)
        {
            if (null == lstOut)
            {
                lstOut = new List<string>();
            }
            if (string.IsNullOrEmpty(strStringSource))
            {
                return 0;
            }
            gSbString.Length = 0;
            int i = 0, length = strStringSource.Length;
            //首先去掉前面的分隔符
            for (; i < length; i++)
            {
                if (strStringSource[i] != charSepartor)
                {
                    break;
                }
            }
            //处理中间的串
            for (int j = i; j < length; j++)
            {
                // Middle tokens keep their spaces: "a ,b" yields "a " and "b". Only the final
                // token is trimmed, further below.
                if (strStringSource[j] == charSepartor)
                {
                    lstOut.Add(gSbString.ToString());
                    gSbString.Length = 0;
                    continue;
                }
                gSbString.Append(strStringSource[j]);
            }
            // An empty tail means the string ended with a separator, so every token has already
            // been added.
            int nTailLen = gSbString.Length;
            if (0 == nTailLen)
            {
                return lstOut.Count;
            }
            //去掉最後端多余的分隔符, 刚才的方法没处理尾部" "
            int k = nTailLen - 1;
            // Scans back from the end to the last non-space character. If the tail is all spaces,
            // k ends at -1 and no final token is added; for example, "a,  " yields only "a".
            for (; k >= 0; k--)
            {
                if (gSbString[k] != ' ')
                {
                    break;
                }
            }
            int nLeft = nTailLen - k - 1;
            if (k != -1)
            {
                gSbString.Remove(k + 1, nLeft);
                lstOut.Add(gSbString.ToString());
            }
            gSbString.Length = 0;
            return lstOut.Count;
        }
        /// <summary>
        /// Splits first by charSepartor1, then splits each part by charSepartor2. For example,
        /// "1,2;3,4" with ';' and ',' gives [["1","2"],["3","4"]]. Outer parts that give no inner
        /// tokens, such as the empty part in "a;;b", are skipped.
        /// </summary>
        public static int StringToStrList(string strStringSource, char charSepartor1, char charSepartor2, ref List<List<string>> lstOut)
        {
            if (null == lstOut) lstOut = new List<List<string>>();
            // The outer list is pooled and released on both paths. Each inner list is newly
            // allocated because it is stored in lstOut.
            List<string> strLstTmp = ListPool<string>.Get();
            if (StringToString(strStringSource, charSepartor1, ref strLstTmp) == 0)
            {
                ListPool<string>.Release(strLstTmp);
                return 0;
            }
            for (int i = 0; i < strLstTmp.Count; i++)
            {
                List<string> strLstTmp2 = new List<string>();
                if (StringToString(strLstTmp[i], charSepartor2, ref strLstTmp2) > 0)
                    lstOut.Add(strLstTmp2);
            }
            ListPool<string>.Release(strLstTmp);
            return lstOut.Count;
        }

        /// <summary>
        /// Uses the same two-level split as StringToStrList, with inner tokens parsed as int. An
        /// outer part with no valid integers adds no row.
        /// </summary>
        public static int StringToIntList(string strStringSource, char charSepartor1, char charSepartor2, ref List<List<int>> lstOut)
        {
            if (null == lstOut) lstOut = new List<List<int>>();
            List<string> strLstTmp = ListPool<string>.Get();
            if (StringToString(strStringSource, charSepartor1, ref strLstTmp) == 0)
            {
                ListPool<string>.Release(strLstTmp);
                return 0;
            }
            for (int i = 0; i < strLstTmp.Count; i++)
            {
                List<int> intLstTmp = new List<int>();
                if (StringToInt(strLstTmp[i], charSepartor2, ref intLstTmp) > 0)
                    lstOut.Add(intLstTmp);
            }
            ListPool<string>.Release(strLstTmp);
            return lstOut.Count;
        }

        /// <summary>
        /// Uses the same two-level split, with inner tokens parsed as float using the current
        /// culture's format.
        /// </summary>
        public static int StringToFloatList(string strStringSource, char charSepartor1, char charSepartor2, ref List<List<float>> lstOut)
        {
            if (null == lstOut) lstOut = new List<List<float>>();
            List<string> strLstTmp = ListPool<string>.Get();
            if (StringToString(strStringSource, charSepartor1, ref strLstTmp) == 0)
            {
                ListPool<string>.Release(strLstTmp);
                return 0;
            }
            for (int i = 0; i < strLstTmp.Count; i++)
            {
                List<float> floatLstTmp = new List<float>();
                if (StringToFloat(strLstTmp[i], charSepartor2, ref floatLstTmp) > 0)
                    lstOut.Add(floatLstTmp);
            }
            ListPool<string>.Release(strLstTmp);
            return lstOut.Count;
        }

        /// <summary>
        /// Returns 0 for null input. Text that float.TryParse rejects is logged and also returns 0,
        /// so a logged failure and a real zero give the same result.
        /// </summary>
        private static float StrToFloat(object FloatString)
        {
            float fValue = 0f;
            if (FloatString == null)
            {
                return fValue;
            }
            string strValue = FloatString.ToString() ?? "";
            if (float.TryParse(strValue, out fValue))
            {
                return fValue;
            }
            TRACE.ErrorLn("StrToFloat::出错 str= " + strValue);
            return 0f;
        }

        public static TimeSpan GetDataTime(uint utcSeconds)
        {
            TimeSpan tsResult;

            tsResult = new TimeSpan();
            DateTime currentTime = DateTime.Now;
            try
            {
                tsResult = TimeSpan.FromSeconds(currentTime.Second - utcSeconds);
            }
            catch { }
            return tsResult;
        }

        /// <summary>
        /// Builds the server-zone wall-clock time for a UTC timestamp by adding the zone offset in
        /// seconds to the epoch. For example, 0 with a time zone of 8 gives 1970-01-01 08:00. The
        /// result has DateTimeKind.Unspecified.
        /// </summary>
        public static DateTime GetDataTime2(uint utcSeconds)
        {
            return new DateTime(1970, 1, 1, 0, 0, 0, 0).
             AddSeconds(utcSeconds + (CDateTime.nServerTimeZone * 60 * 60));

        }

        /**
         * @brief:
         * @param: ref List<string> strList：分割后的数组
         *			 string strStringSource：需要分割的字符串
         *			 string szSepartor：分割字符
         * @return: 
         */
        public static void split(ref List<string> strList, string strStringSource, string szSepartor)
        {
            // Returns early without touching strList, so on empty input a null list stays null and
            // an existing list keeps its old contents.
            if (string.IsNullOrEmpty(szSepartor) || string.IsNullOrEmpty(strStringSource))
                return;

            if (null == strList)
                strList = new List<string>();
            else
                strList.Clear();

            // A one-character separator uses StringToString and its rules: leading separators are
            // dropped, middle empty tokens are kept, and the last token's trailing spaces are
            // trimmed.
            if (szSepartor.Length == 1)
            {
                StringToString(strStringSource, szSepartor[0], ref strList);
                return;
            }

            // With several separator characters, any of them splits the text. Separator characters
            // at either end are trimmed first. Middle empty entries are kept: "a,;b" with ",;"
            // gives "a", "", "b".
            char[] seps = szSepartor.ToCharArray();
            strStringSource = strStringSource.Trim(seps);

            string[] splitStr = strStringSource.Split(seps);

            for (int i = 0; i < splitStr.Length; i++)
            {
                strList.Add(splitStr[i]);
            }
            return;
        }

        /// <summary>
        /// Returns defaultValue for null input, for text Enum.Parse rejects, and for results that
        /// are plain numbers. For example, "3" for an enum with no member 3 parses to 3, whose name
        /// is "3", so defaultValue is returned. Only values that print as a member name come back.
        /// </summary>
        public static object EnumParse(Type type, object value, object defaultValue)
        {
            if (value == null)
            {
                return defaultValue;
            }
            object result = null;
            try
            {
                result = Enum.Parse(type, value.ToString());
            }
            catch
            {
                return defaultValue;
            }
            // ConvertToInt turns both "0" and non-numbers into 0, so "0" needs its own check to
            // catch a numeric result of zero.
            if (result.ToString() == "0" || Api.ConvertToInt(result.ToString()) != 0)
            {
                return defaultValue;
            }
            return result;
        }
        /// <summary>
        /// Returns 0 both for "0" and for text int.TryParse rejects, so callers cannot tell the two
        /// apart.
        /// </summary>
        public static int ConvertToInt(string s)
        {
            int result = 0;
            if (Int32.TryParse(s, out result))
            {
                return result;
            }
            return 0;
        }

        // int解析数组类型
        public static int parseIntArray(string strStringSource, int[] arr, int count, char charSepartor)
        {
            List<int> lstOut = ListPool<int>.Get();
            int nret = StringToInt(strStringSource, charSepartor, ref lstOut);
            if (0 == nret)
            {
                ListPool<int>.Release(lstOut);
                return 0;
            }
            nret = Math.Min(count, nret);
            Array.Copy(lstOut.ToArray(), arr, nret);
            ListPool<int>.Release(lstOut);
            return nret;
        }
        /// <summary>
        /// Uses the same rules as the int version, with tokens parsed by sTryParseUIntFunc, so
        /// negative numbers are dropped before copying.
        /// </summary>
        public static int parseIntArray(string strStringSource, uint[] arr, int count, char charSepartor)
        {
            List<uint> lstOut = ListPool<uint>.Get();
            int nret = StringToUint(strStringSource, charSepartor, ref lstOut);
            if (0 == nret)
            {
                ListPool<uint>.Release(lstOut);
                return 0;
            }
            nret = Math.Min(count, nret);
            Array.Copy(lstOut.ToArray(), arr, nret);
            ListPool<uint>.Release(lstOut);
            return nret;
        }
        // float解析数组类型
        public static int parseFloatArray(string strStringSource, float[] arr, int count, char charSepartor)
        {
            List<float> lstOut = ListPool<float>.Get();
            int nret = StringToFloat(strStringSource, charSepartor, ref lstOut);
            if (0 == nret)
            {
                ListPool<float>.Release(lstOut);
                return 0;
            }
            nret = Math.Min(count, nret);
            Array.Copy(lstOut.ToArray(), arr, nret);
            ListPool<float>.Release(lstOut);
            return nret;
        }

        // []类型
        // c# 的数组构建，排列在同一区域，比较简单
        public static void CreateArr2D<T>(out T[][] nArr, int nRow, int nCol)
        {
            nArr = new T[nRow][];
            for (int i = 0; i < nRow; i++)
            {
                nArr[i] = new T[nCol];
            }
        }
        /// <summary>
        /// Creates a single rectangular array; this overload exists so callers can use the same
        /// call shape for either array form.
        /// </summary>
        public static void CreateArr2D<T>(out T[,] nArr, int nRow, int nCol)
        {
            nArr = new T[nRow, nCol];
        }

        /// <summary>
        /// Allocates nRow × nCol separate innermost arrays of length nDepth.
        /// </summary>
        public static void CreateArr3D<T>(out T[][][] nArr, int nRow, int nCol, int nDepth)
        {
            nArr = new T[nRow][][];
            for (int i = 0; i < nRow; i++)
            {
                nArr[i] = new T[nCol][];
                for (int j = 0; j < nCol; j++)
                {
                    nArr[i][j] = new T[nDepth];
                }
            }
        }
        public static void CreateArr3D<T>(out T[,,] nArr, int nRow, int nCol, int nDepth)
        {
            nArr = new T[nRow, nCol, nDepth];
        }


        // memset数组
        public static void memset<T>(T[] nArr, T nVal)
        {
            if (null == nArr) return;
            int nSize = nArr.Length;
            for (int i = 0; i < nSize; i++)
            {
                nArr[i] = nVal;
            }
        }
        public static void memset<T>(T[] nArr, int nCount, T nVal)
        {
            if (null == nArr)
            {
                nArr = new T[nCount];
            }
            // Fills only the first min(nCount, length) elements. For example, a length-5 array
            // with nCount 3 gets three elements set.
            int nSize = nArr.Length > nCount ? nCount : nArr.Length;
            for (int i = 0; i < nSize; i++)
            {
                nArr[i] = nVal;
            }
        }

        public static void memset<T>(T[][] nArr, int nRow, int nCol, T nVal)
        {
            if (null == nArr)
            {
                nArr = new T[nRow][];
                for (int i = 0; i < nRow; i++)
                {
                    nArr[i] = new T[nCol];
                }
            }
            // Clamps the row count to the array, and each row is clamped to its own length. Rows
            // shorter than nCol are filled only as far as they go.
            nRow = nArr.Length > nRow ? nRow : nArr.Length;
            for (int i = 0; i < nRow; i++)
            {
                int nRowCol = nArr[i].Length > nCol ? nCol : nArr[i].Length;
                for (int j = 0; j < nRowCol; j++)
                {
                    nArr[i][j] = nVal;
                }
            }
        }

        public static void memset<T>(T[,] nArr, int nRow, int nCol, T nVal)
        {
            if (null == nArr)
            {
                CreateArr2D<T>(out nArr, nRow, nCol);
            }
            // Each dimension is clamped to the real size of the array, so larger nRow or nCol
            // values never index past the end.
            nRow = nArr.GetLength(0) > nRow ? nRow : nArr.GetLength(0);
            nCol = nArr.GetLength(1) > nCol ? nCol : nArr.GetLength(1);

            for (int i = 0; i < nRow; i++)
            {
                for (int j = 0; j < nCol; j++)
                {
                    nArr[i, j] = nVal;
                }
            }
        }
        public static void memset<T>(T[, ,] nArr, int nRow, int nCol, int nDepth, T nVal)
        {
            if (null == nArr)
            {
                CreateArr3D<T>(out nArr, nRow, nCol, nDepth);
            }
            // Clamps all three dimensions to the array before filling.
            nRow = nArr.GetLength(0) > nRow ? nRow : nArr.GetLength(0);
            nCol = nArr.GetLength(1) > nCol ? nCol : nArr.GetLength(1);
            nDepth = nArr.GetLength(2) > nDepth ? nDepth : nArr.GetLength(2);
            for (int i = 0; i < nRow; i++)
            {
                for (int j = 0; j < nCol; j++)
                {
                    for (int k = 0; k < nDepth; k++)
                    {
                        nArr[i, j, k] = nVal;
                    }
                }
            }
        }

        public static byte[] ReverseBytes(byte[] data)
        {
            if (null == data) return null;
            // Array.Reverse works in place, so the caller's array is changed and the same
            // reference is returned.
            Array.Reverse(data);
            return data;
        }

        // 现金
        public static void FormatCurrency(int nValue, ref string strFormat)
        {
            // Values under 1000, including every negative value, use plain ToString. For example,
            // -5000 gives "-5000", while 1234567 gives "1,234,567" with the current culture's
            // group separator.
            if (nValue < 1000)
            {
                strFormat = nValue.ToString();
            }
            else
            {
                strFormat = string.Format("{0:0,0}", nValue);
            }
        }

        // 现金
        public static void FormatCurrencyEx(int nTong, ref string strFormat)
        {
            // Passes straight through to FormatCurrency.
            FormatCurrency(nTong, ref strFormat);
        }

        // 元宝
        public static void FormatDiamonds(int nValue, ref string strFormat)
        {
            // Uses the same rule as FormatCurrency: plain text under 1000, grouped digits from
            // 1000 up.
            if (nValue < 1000)
            {
                strFormat = nValue.ToString();
            }
            else
            {
                strFormat = string.Format("{0:0,0}", nValue);
            }
        }
        // 金币
        public static void FormatGold(int nValue, ref string strFormat)
        {
            // Uses the same grouping rule again, for gold amounts.
            if (nValue < 1000)
            {
                strFormat = nValue.ToString();
            }
            else
            {
                strFormat = string.Format("{0:0,0}", nValue);
            }
        }


        // 转换char*数据类型 (string to byte)
        /// <summary>
        /// 转成字符流
        /// </summary>
        /// <param name="text"></param>
        /// <param name="nLen"></param>
        /// <returns></returns>
        public static Byte[] StringToByte(string text, int nLen = 0)
        {
            // Returns null for null or empty text. With nLen 0 the whole UTF-8 encoding is
            // returned. A smaller nLen truncates by bytes and can split a multi-byte character:
            // "héllo" with nLen 2 keeps "h" and only the first byte of "é".
            if (string.IsNullOrEmpty(text))
                return null;
            Byte[] bUTF8 = Encoding.UTF8.GetBytes(text);
            int nSize = bUTF8.Length;
            int nCount = nLen == 0 ? nSize : nLen;

            // An nLen larger than the encoded size is clamped, so the result is never padded;
            // StringToByteEx pads instead.
            nCount = nCount > nSize ? nSize : nCount;

            Byte[] bData = new byte[nCount];
            try
            {
                Array.Clear(bData, 0, nCount);
                Buffer.BlockCopy(bUTF8, 0, bData, 0, nCount);
            }
            catch
            {

            }
            return bData;
        }

        /// <summary>
        /// 转成字符流
        /// </summary>
        /// <param name="text"></param>
        /// <param name="nLen"></param>
        /// <returns></returns>
        public static Byte[] StringToByteEx(string text, int nLen = 0)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            Byte[] bUTF8 = Encoding.UTF8.GetBytes(text);
            int nSize = bUTF8.Length;
            int nCount = nLen == 0 ? nSize : nLen;

            // The result is exactly nLen bytes whenever nLen is non-zero. Shorter text is
            // zero-padded: "ab" with nLen 5 gives 61 62 00 00 00, and "abcdef" with nLen 3 gives
            // 61 62 63.
            Byte[] bData = new byte[nCount];
            try
            {
                Array.Clear(bData, 0, nCount);
                int nNumToCopy = nSize > nLen ? nCount : nSize;
                Buffer.BlockCopy(bUTF8, 0, bData, 0, nNumToCopy);
            }
            catch
            {

            }
            return bData;
        }
        /// <summary>
        /// 获取字符串转成byte后的长度
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static int GetStringToByteLen(string text)
        {
            // Counts UTF-8 bytes, so "é" counts as 2.
            return Encoding.UTF8.GetByteCount(text);
        }
        /// <summary>
        /// 字符转成数据流
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static Boolean StringToByte(string text, ref Byte[] bOut)
        {
            // bOut must be non-null, because its Length is read before any other check. Empty text
            // or a zero-length buffer returns false and leaves bOut unchanged.
            if (string.IsNullOrEmpty(text) || bOut.Length == 0)
                return false;
            Byte[] bUTF8 = Encoding.UTF8.GetBytes(text);
            try
            {
                // The buffer is zeroed first, so bytes left over from earlier contents never
                // follow the new text.
                Array.Clear(bOut, 0, bOut.Length);
                // When the text does not fit, the buffer still receives as many leading bytes as
                // fit and the method returns false. For example, "hello" into 4 bytes stores
                // "hell". An exact fit returns true, with no room left for a terminating zero.
                if (bOut.Length < bUTF8.Length)
                {
                    Buffer.BlockCopy(bUTF8, 0, bOut, 0, bOut.Length);
                    return false;
                }
                else
                    Buffer.BlockCopy(bUTF8, 0, bOut, 0, bUTF8.Length);
            }
            catch
            {
            }

            return true;
        }
        /// <summary>
        /// 字符流转成字符
        /// </summary>
        /// <param name="bValue"></param>
        /// <returns></returns>
        public static string ByteToString(Byte[] bValue)
        {
            if (null == bValue)
                return "";
            // Decodes only up to the first zero byte, so { 0x68, 0x69, 0x00, 0x7A } becomes "hi".
            int nSize = strlen(bValue);
            Byte[] bEnd = new byte[nSize];
            for (int i = 0; i < nSize; i++)
            {
                bEnd[i] = bValue[i];
            }
            return Encoding.UTF8.GetString(bEnd).TrimEnd('\0');
        }


        // 转换类type类型 (带内存操作)   
        // obj 到 Byte[]
        static public Byte[] StructToBytes(object obj)
        {
            if (null == obj) return null;
            // Marshal.SizeOf runs outside the try, so an object without a marshalable layout
            // throws here instead of being swallowed.
            int rawsize = Marshal.SizeOf(obj);
            Byte[] rawdatas = new Byte[rawsize];
            IntPtr handle = Marshal.AllocHGlobal(rawsize);
            // Any failure while marshalling is swallowed, and the zero-filled array of the full
            // size is still returned. The unmanaged block is freed in finally on every path.
            try
            {
                // 把结构体拷到分配好的内存
                Marshal.StructureToPtr(obj, handle, false);
                // 从内存空间拷到byte数组
                Marshal.Copy(handle, rawdatas, 0, rawsize);
            }
            catch
            {
            }
            finally
            {
                Marshal.FreeHGlobal(handle);
            }
            return rawdatas;
        }

        // Byte[] 到 obj
        static public object BytesToStruct(Byte[] buf, int len, Type type)
        {
            // Returns null for a null buffer or for any exception, including a len larger than
            // buf. Only the first len bytes are read.
            if (null == buf) return null;
            object st = null;
            try
            {
                // 分配结构体需要的空间
                IntPtr bufIntPtr = Marshal.AllocHGlobal(len);

                // 将byte数组拷贝到分配好的内存空间
                Marshal.Copy(buf, 0, bufIntPtr, len);

                // 将分配好的数据转换成struct类型
                st = Marshal.PtrToStructure(bufIntPtr, type);

                // 释放内存空间
                Marshal.FreeHGlobal(bufIntPtr);
            }
            catch
            {
            }
            return st;
        }
        // Byte[] 到 obj with out alloc
        static public void BytesToStruct(Byte[] buf, int len, object rtn)
        {
            // Fills an existing object in place instead of creating one. Marshal.PtrToStructure
            // with an object target needs a class with sequential or explicit layout. Any failure
            // is swallowed, so the caller cannot tell whether rtn was filled.
            if (null == buf) return;
            try
            {
                // 分配结构体需要的空间
                IntPtr bufIntPtr = Marshal.AllocHGlobal(len);
                // Clamps len to the buffer so Marshal.Copy never reads past buf. This runs after
                // allocation, so the unmanaged block may be larger than the number of bytes
                // copied.
                len = buf.Length > len ? len : buf.Length;
                // 将byte数组拷贝到分配好的内存空间
                Marshal.Copy(buf, 0, bufIntPtr, len);

                // 将分配好的数据转换成struct类型
                Marshal.PtrToStructure(bufIntPtr, rtn);

                // 释放内存空间
                Marshal.FreeHGlobal(bufIntPtr);
            }
            catch
            {
            }
        }


        static public void BytesToStruct(byte[] buf, object rtn)
        {
            // Passes the whole buffer; a null buf throws here on buf.Length before the null check
            // in the callee.
            BytesToStruct(buf, buf.Length, rtn);
        }
        // Byte[] 到 obj
        static public object BytesToStruct(Byte[] buf, Type type)
        {
            // Uses the whole buffer as the structure image. A null buf throws on buf.Length.
            return BytesToStruct(buf, buf.Length, type);
        }
        // copy of struct
        static public object Structcpy(object src_obj)
        {
            // Makes a new object from a round trip through the marshalled byte image; it returns
            // null on null input or any failure.
            if (null == src_obj) return null;
            object des_obj = null;
            try
            {
                // obj转成Byte[],由于Type动态，无法使用泛型 
                // 最简单办法
                Byte[] Src_buf = StructToBytes(src_obj);
                int sSize = Src_buf.Length;
                // 取得指向新的一个apk的有效地址
                Byte[] Des_buf = StructToBytes(src_obj);
                // 置空
                Array.Clear(Des_buf, 0, sSize);
                IntPtr bufIntPtr = Marshal.UnsafeAddrOfPinnedArrayElement(Des_buf, 0);
                Marshal.Copy(Src_buf, 0, bufIntPtr, sSize);
                des_obj = BytesToStruct(Des_buf, src_obj.GetType());
            }
            catch
            {

            }
            return des_obj;
        }

        static public object Structcpy(object des_obj1, object src_obj2)
        {
            // Copies the shorter of the two marshalled images over the destination's image, then
            // rebuilds an object of the source's type. The argument is reassigned only locally, so
            // callers must use the returned object, which is des_obj1 itself if a step fails.
            if (null == src_obj2) return null;
            try
            {
                Byte[] des_buf = StructToBytes(des_obj1);
                IntPtr bufIntPtr = Marshal.UnsafeAddrOfPinnedArrayElement(des_buf, 0);
                Byte[] Src_buf = StructToBytes(src_obj2);
                int minlen = des_buf.Length > Src_buf.Length ? Src_buf.Length : des_buf.Length;
                Marshal.Copy(Src_buf, 0, bufIntPtr, minlen);
                des_obj1 = BytesToStruct(des_buf, src_obj2.GetType());
            }
            catch
            {
            }
            return des_obj1;
        }


        // 为了patch的read构造类
        static public CPacketRecv RecvFromSend(CPacketSend PacketSend)
        {
            // Lets sent bytes be read back through the receive API. Returns null if the packet is
            // null or has no byte buffer.
            if (null == PacketSend)
            {
                return null;
            }
            CPacketRecv res = new CPacketRecv();
            Byte[] buffer = PacketSend.GetByte();
            if (null == buffer)
            {
                return null;
            }

            res.Init(buffer);
            return res;
        }
        // 为了patch的read构造类
        static public CPacketRecv RecvFromByte(Byte[] SendBuf)
        {
            // Wraps the given bytes in a new receive packet. Init receives the array itself, with
            // no copy made here.
            if (null == SendBuf)
            {
                return null;
            }
            CPacketRecv PacketRecv = new CPacketRecv();
            PacketRecv.Init(SendBuf);
            return PacketRecv;
        }
        // 为了patch的read构造类
        static public CPacketRecv RecvFromString(string Text)
        {
            // Empty text returns null. Otherwise the text is encoded as UTF-8 through StringToByte
            // and the bytes are used as the packet body.
            if (string.IsNullOrEmpty(Text))
            {
                return null;
            }
            CPacketRecv PacketRecv = new CPacketRecv();
            Byte[] SendBuf = StringToByte(Text);
            if (null == SendBuf) return PacketRecv;
            PacketRecv.Init(SendBuf);
            return PacketRecv;

        }

        /// <summary>
        /// Works like C strlen: counts bytes before the first zero byte, or the whole array if
        /// there is none.
        /// </summary>
        public static int strlen(byte[] bArray)
        {
            if (null == bArray) return 0;
            int nStrLen = 0;
            for (int i = 0; i < bArray.Length; i++)
            {
                if (bArray[i] == '\0')
                {
                    break;
                }
                nStrLen++;
            }
            return nStrLen;
        }

        /// <summary>
        /// Unlike the byte overload, zeros do not end the count; they are only skipped. So { 1, 0,
        /// 2 } gives 2.
        /// </summary>
        public static int strlen(int[] bArray)
        {
            if (null == bArray) return 0;
            int nStrLen = 0;
            for (int i = 0; i < bArray.Length; i++)
            {
                if (bArray[i] == 0)
                {
                    continue;
                }
                nStrLen++;
            }
            return nStrLen;
        }

        /// <summary>
        /// Counts entries that are neither null nor empty across the whole array.
        /// </summary>
        public static int strlen(string[] bArray)
        {
            if (null == bArray) return 0;
            int nStrLen = 0;
            for (int i = 0; i < bArray.Length; i++)
            {
                if (string.IsNullOrEmpty(bArray[i]))
                {
                    continue;
                }
                nStrLen++;
            }
            return nStrLen;
        }

        /// <summary>
        /// Returns the UTF-8 byte length, not the character count, so "é" gives 2.
        /// </summary>
        public static int strlen(string text)
        {
            if (string.IsNullOrEmpty(text))
                return 0;
            Byte[] bData = null;
            bData = StringToByte(text);

            int nLen = bData == null ? 0 : bData.Length;

            return nLen;
        }
        /// <summary>
        /// Takes at most endIndex characters from the start. A negative endIndex gives "", and a
        /// value past the end returns the whole string.
        /// </summary>
        public static string GetSubString(string origStr, int endIndex)
        {
            if (string.IsNullOrEmpty(origStr))
                return "";
            int nCharCount = origStr.Length;
            int nLen = nCharCount > endIndex ? endIndex : nCharCount;
            if (nLen < 0) nLen = 0;

            return origStr.Substring(0, nLen);
        }
        /// <summary>
        /// Any exception from the copy is swallowed, leaving dest partly or wholly unchanged.
        /// </summary>
        public static void memcpy(Array src, Array dest)
        {
            if (null == dest) return;
            try
            {
                int nDestSize = dest.Length;
                if (null == src) src = new Array[nDestSize];
                int nMinSize = Math.Min(src.Length, dest.Length);
                Buffer.BlockCopy(src, 0, dest, 0, nMinSize);
            }
            catch
            {
            }
        }

        public static void memcpy<T>(T[] src, T[] dest)
        {
            if (null == dest) return;
            int nDestSize = dest.Length;
            // A null source becomes an array of default values, so the call then resets the first
            // elements of dest to default(T).
            if (null == src) src = new T[nDestSize];
            int nMinSize = Math.Min(src.Length, nDestSize);
            for (int i = 0; i < nMinSize; i++)
            {
                dest[i] = src[i];
            }
        }

#region DOTNET profiler
        /// <summary>
        /// Because of the Conditional attributes, call sites are compiled away unless
        /// ENABLE_PROFILER or OpenDebugInfo_Profiler is defined.
        /// </summary>
        [Conditional("ENABLE_PROFILER"), Conditional("OpenDebugInfo_Profiler")]
        public static void PP_BY_NAME_START(string name)
        {
        }

        [Conditional("ENABLE_PROFILER"), Conditional("OpenDebugInfo_Profiler")]
        public static void PP_BY_NAME_STOP()
        {
        }
#endregion

        // 返回一个[min, max)之间的随机数
        public static int RangeRand(int min, int max)
        {
            // Each call seeds a new Random by combining the low 32 bits of the current tick count
            // with the higher bits shifted down. max is exclusive, min == max returns min, and min
            // > max makes Random.Next throw.
            var tick = DateTime.Now.Ticks;
            Random ran = new Random(unchecked((int)((tick & 0xffffffffL) | (tick >> 32))));
            return ran.Next(min, max);
        }

        public static List<T> GetRandomList<T>(List<T> list, int count) where T : RandomObject
        {
            // Returns the input list itself, not a copy, when it is null, when count is 0 or less,
            // or when the list has count items or fewer.
            if (list != null && list.Count > count && count > 0)
            {
                //先随机，移除不在random内的map，避免被重复随机到，Distinct针对 Equals和GetHashCode操作
                int nTotalWeight = 0;
                for (int i = 0; i < list.Count; i++)
                {
                    // Adds 1 to each weight so that items with weight 0 still have a chance.
                    nTotalWeight += list[i].Weight + 1;
                }
                Random random = new Random(GetRandomSeed());
                List<KeyValuePair<int, int>> index_value = new List<KeyValuePair<int, int>>();
                for (int i = 0; i < list.Count; ++i)
                {
                    // Each item's score is its weight + 1 plus a shared-range random number in [0,
                    // total). For weights 0 and 9, the total is 1 + 10 = 11, so the scores are 1 +
                    // r and 10 + r with r in [0, 11). The heavier item therefore usually sorts
                    // first.
                    int nValue = list[i].Weight + 1 + random.Next(0, nTotalWeight);
                    index_value.Add(new KeyValuePair<int, int>(i, nValue));
                }

                // Sorts by score, highest first. The first count entries are taken and map back to
                // distinct list positions, so no item is picked twice.
                index_value.Sort((kvp1, kvp2) => { return kvp2.Value - kvp1.Value; });

                List<T> rs = new List<T>();
                for (int i = 0; i < count; ++i)
                {
                    T p = list[index_value[i].Key];
                    rs.Add(p);
                }
                return rs;
            }
            return list;
        }

        static int GetRandomSeed()
        {
            // Fills four bytes from the cryptographic generator and reads them as one int, which
            // can be negative. The Random constructor accepts that.
            byte[] bytes = new byte[4];
            RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
            rng.GetBytes(bytes);
            return BitConverter.ToInt32(bytes, 0);
        }

        /// <summary>
        /// Copies the object through a BinaryFormatter round trip, so every object in the graph
        /// must be serializable. A failure logs the message and stack trace and returns default(T).
        /// </summary>
        public static T DeepCopy<T>(T obj)
        {
            object retval;
            using (MemoryStream ms = new MemoryStream())
            {
                try
                {
                    // 序列化成流BinaryFormatter
                    System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                    bf.Serialize(ms, obj);
                    ms.Seek(0, SeekOrigin.Begin);
                    // 反序列化成对象
                    retval = bf.Deserialize(ms);
                    ms.Close();
                }
                catch (Exception e)
                {
                    TRACE.ErrorLn(e.Message);
                    TRACE.ErrorLn(e.StackTrace);
                    return default(T);
                }
            }
            return (T)retval;
        }


    	/// <summary>
/// 显示16进制转成二进制字符串
/// </summary>
/// <param name="hexString">16进制字符串</param>
/// <param name="nlength">默认，显示长度</param>
/// <returns></returns>
public static string HexString2BinString(string hexString,int nlength)
{
	// Turns each hex digit into a 4-digit binary group followed by a space. For example, 'A' → 10
	// → "1010", and '3' → 3 → "11" → 11 → "0011". The binary digits are read back as a decimal
	// number so that "{0:d4}" pads them with zeros. A non-hex character throws FormatException.
	int i = 0;
	string strTemp = string.Empty;
	foreach (char c in hexString)
	{
		//将16进制字符转成十进制数字，在将10进制数字转成二进制数字
		int tDex = Convert.ToInt32(c.ToString(), 16);
		int temp = int.Parse(Convert.ToString(tDex, 2));
		strTemp += string.Format("{0:d4} ", temp);
		i++;
		// The counter is checked after appending, so nlength + 1 groups are returned. For example,
		// "ABC" with nlength 1 gives "1010 1011 ".
		if (i > nlength)
		{
			return strTemp;
		}
	}
	return strTemp;
}
        public static string GetApplicationUserPath()
        {
            string szPath = "";
            // IsMobilePlatform always returns false, so the path is always built from the parent
            // directory of the application base.
            if (IsMobilePlatform())
            {
                szPath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "/User/";
            }
            else
            {
                szPath = Directory.GetParent(AppDomain.CurrentDomain.SetupInformation.ApplicationBase).FullName + "/User/";
            }

            return szPath;
        }
        public static void Set_Update_CallBack(Update_CallBack callback)
        {
            m_CallBack = callback;
        }

        public static Update_CallBack Get_Update_CallBack()
        {
            return m_CallBack;
        }


        /// <summary>
        /// Divides every number after "&lt;size=" by refScale and truncates the result. For
        /// example, "&lt;size=30&gt;Hi&lt;/size&gt;" with refScale 1.5 becomes
        /// "&lt;size=20&gt;Hi&lt;/size&gt;". Text without a size tag is returned unchanged.
        /// </summary>
        public static string ResetTextFontSize(string content, float refScale)
        {
            string result = "";
            LoopReplaceString(content, refScale, ref result);
            return result;


        }
        private static void LoopReplaceString(string pContent, float refScale, ref string result)
        {
            // Ends the recursion once no size tag is left; the remaining text is appended as is.
            if (!pContent.Contains("<size="))
            {
                result += pContent;
                return;
            }
            int index = pContent.IndexOf("<size=");
            // Keeps everything up to and including "<size=". The ">" stays at the start of
            // content, so the next pass appends it after the new number.
            string resultString = pContent.Substring(0, index + 6);
            string content = pContent.Substring(index + 6, pContent.Length - index - 6);

            int lastIndex = content.IndexOf(">");
            string num = content.Substring(0, lastIndex);
            content = content.Substring(lastIndex, content.Length - lastIndex);

            // The text between "<size=" and ">" must be a plain integer. Otherwise int.Parse
            // throws, and a tag with no ">" makes Substring throw.
            int font_num = int.Parse(num);
            font_num = (int)(font_num * 1.0f / refScale);

            result += resultString + font_num.ToString();

            LoopReplaceString(content, refScale, ref result);
        }
        public static void SetScreenScale(float fact)
        {
        }
        public static void SetScreenResolution(int height)
        {
        }

        // 国际化
        public static string _GT(string szValue)
        {
            // Passes the text to Singleton<mo>.Instance.gettext_ucs2 and returns its result.
            return Singleton<mo>.Instance.gettext_ucs2(szValue);
        }
        // 国际化age
        public static string _NGT(string szValue)
        {
            // Returns the text unchanged; no lookup is done.
            return szValue;
        }
        public static string getText_Lua(string utf8_str, uint type = 2)
        {
            // Passes the string's length in UTF-16 characters as the utf8_len argument; type
            // defaults to 2.
            return getText(utf8_str, utf8_str.Length, type);
        }
        // 转text
        public static string getText(string utf8_str, int utf8_len, uint type)
        {
            return Singleton<mo>.Instance.getText(utf8_str, utf8_len, type);
        }

        public static void PrintfMO(uint type, string strDes = "")
        {
            Singleton<mo>.Instance.Printf(type, strDes);
        }

        public static bool FloatEqual(float a, float b)
        {
            // Uses a fixed absolute tolerance of 0.000001, so 1.0 and 1.0000005 are equal. The
            // same tolerance applies to very large and very small values.
            if (Math.Abs(a - b) < 0.000001)
                return true;
            else
                return false;
        }

        public static bool IsEditor()
        {
            return false;
        }

        public static string AppendFilePrefix(string path)
        {
            // Returns the path unchanged.
            return path;
        }

        //以bit位M解K
        public static uint SetBitValue(uint nValue, byte byPos, bool bFlag)
        {
            // Positions are 1-based: 1 is the lowest bit and 32 the highest. byPos is a byte, so
            // the lower check catches 0. Out-of-range positions are logged and the value is
            // returned unchanged.
            if( byPos<=0 || byPos>32)
            {
                TRACE.ErrorLn("SetBitValue, 指定bit的位置超出范围,byPos="+byPos);
                return nValue;
            }
            // For example, byPos 3 gives mask 4, so SetBitValue(0, 3, true) returns 4 and
            // SetBitValue(7, 3, false) returns 3.
            uint nBitValue = (uint)1 << (byPos-1);
            if (bFlag)
            {
                nValue = nValue | nBitValue;
            }
            else
            {
                nValue = nValue & (~nBitValue);
            }
            return nValue;
        }

        // 直接指定bit的值标志位
        public static uint SetBitValueEx(uint nValue, uint nBitValue, bool bFlag)
        {
            // The mask can cover several bits at once. For example, nValue 0xF with nBitValue 0x5
            // and bFlag false gives 0xA.
            if (bFlag)
            {
                nValue = nValue | nBitValue;
            }
            else
            {
                nValue = nValue & (~nBitValue);
            }
            return nValue;
        }
    }
}
