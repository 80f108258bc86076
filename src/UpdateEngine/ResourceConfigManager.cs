/*
 * Keeps the local asset list in memory, keyed by each record's numeric szName, and stores it in a
 * binary file under the work directory. Init and ReloadAssetBundleInfo load that file through
 * BinParser, replacing everything in memory. Edits go through Add and Remove and reach disk only
 * when WriteAssetBundleListBin rewrites the whole file. BinParser reads and writes a record count
 * followed by each record's fields in a fixed order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using calrivio.Common;

namespace calrivio.UpdateEngine
{
    /// <summary>
    /// 本地资源列表：每个资源（按数字名）记录版本和所在位置，保存在工作目录的AssetBundleList.bin里
    /// </summary>
    public class ResourceConfigManager
    {
        public const string ASSET_BUNDLE_LIST_FILE = "AssetBundleList.bin";

        // 随程序发布的配置文件和资源，首次安装时登记到列表
        public static string[] m_FixedFileName = new string[0];
        public static string[] m_AssetFileName = new string[0];
        // replace命令用scripts/<名字>.data替换Managed/<名字>.dll
        public static string[] m_RequiredDllNames = new string[0];

        private Dictionary<int, AssetBundleListInfo> m_AssetBundleList = new Dictionary<int, AssetBundleListInfo>();
        // 分块下载的方案名，升级时删除它们的方案文件
        private Dictionary<string, string> m_BlockConfig = new Dictionary<string, string>();
        private bool m_bReloadSucc = false;

        public void Init()
        {
            ReadAssetBundleListBin();
        }

        /// <summary>
        /// 资源包由宿主的资源加载挂载，列表不需要做什么
        /// </summary>
        public void InitMpk()
        {
        }

        public void Release()
        {
            // Only memory is cleared. The file on disk is untouched until the next write.
            m_AssetBundleList.Clear();
        }

        public AssetBundleListInfo GetAssetBundleListData(int nName)
        {
            AssetBundleListInfo info = null;
            m_AssetBundleList.TryGetValue(nName, out info);
            return info;
        }

        /// <summary>
        /// 同名的记录被替换
        /// </summary>
        public void AddAssetBundleListData(AssetBundleListInfo info)
        {
            m_AssetBundleList[info.szName] = info;
        }

        public void RemoveAssetBundleListData(int nName)
        {
            m_AssetBundleList.Remove(nName);
        }

        public List<int> GetAssetBundleList()
        {
            // Returns a copy of the keys, so callers can remove records while looping over the
            // result.
            return new List<int>(m_AssetBundleList.Keys);
        }

        public Dictionary<string, string> GetBlockConfig()
        {
            // Returns the live dictionary. Nothing in this class fills it.
            return m_BlockConfig;
        }

        public void WriteAssetBundleListBin()
        {
            // Writes every record currently in memory and replaces the file. A failure is only
            // logged, and the in-memory list stays as it is.
            if (!BinParser.Save(GetAssetBundleListPath(), m_AssetBundleList.Values))
            {
                Help_Update.ErrorLn("ResourceConfigManager WriteAssetBundleListBin failed:" + GetAssetBundleListPath());
            }
        }

        /// <summary>
        /// 重新读入列表文件；文件不存在时列表为空，读不出来时GetReloadSucc为false
        /// </summary>
        public IEnumerator ReloadAssetBundleInfo()
        {
            // The read happens synchronously on the first step and the coroutine then ends, so a
            // caller waiting on it sees the result right after.
            m_bReloadSucc = ReadAssetBundleListBin();
            yield break;
        }

        public bool GetReloadSucc()
        {
            return m_bReloadSucc;
        }

        private bool ReadAssetBundleListBin()
        {
            // Clearing first means a failed read leaves the list empty rather than holding the old
            // records.
            m_AssetBundleList.Clear();
            string szPath = GetAssetBundleListPath();
            if (!File.Exists(szPath))
            {
                // A missing file counts as success with an empty list, for example before the
                // first write.
                return true;
            }

            BinParser bin = new BinParser();
            if (!bin.Load(szPath))
            {
                Help_Update.ErrorLn("ResourceConfigManager read failed:" + szPath);
                return false;
            }

            // GetAllData returns the dictionary as object, so it is cast back. Every value Load
            // stores is an AssetBundleListInfo, which makes the cast of each value hold.
            foreach (KeyValuePair<int, BinDatabase> pair in (Dictionary<int, BinDatabase>)bin.GetAllData())
            {
                m_AssetBundleList[pair.Key] = (AssetBundleListInfo)pair.Value;
            }
            return true;
        }

        private string GetAssetBundleListPath()
        {
            return Api.GetWorkDir() + "/" + ASSET_BUNDLE_LIST_FILE;
        }
    }

    /// <summary>
    /// 资源列表的一条记录，szName是资源的数字名
    /// </summary>
    public class AssetBundleListInfo : BinDatabase
    {
        public int nVer;
        public int nExternal;                       ///< 在外部（可写）目录
        public int nLocal;                          ///< 已在本地
        public int nSetupType;                      ///< SetupConst.Operation
        public string szMain = string.Empty;
    }

    public class SetupConst
    {
        /// <summary>
        /// 资源的安装方式：A解压，C删除并移出列表，D删除
        /// </summary>
        public enum Operation
        {
            SETUP_A = 0,
            SETUP_C = 2,
            SETUP_D = 3,
        }
    }

    /// <summary>
    /// 资源列表文件：记录数，然后每条记录的szName、nVer、nExternal、nLocal、nSetupType、szMain
    /// </summary>
    public class BinParser
    {
        private Dictionary<int, BinDatabase> m_Data = new Dictionary<int, BinDatabase>();

        public bool Load(string szPath)
        {
            m_Data.Clear();
            try
            {
                using (BinaryReader reader = new BinaryReader(File.OpenRead(szPath)))
                {
                    // Each record holds five 32-bit integers followed by a length-prefixed string.
                    // One record with an empty szMain therefore takes 4*5+1 = 21 bytes after the
                    // 4-byte count.
                    int nCount = reader.ReadInt32();
                    for (int i = 0; i < nCount; ++i)
                    {
                        AssetBundleListInfo info = new AssetBundleListInfo();
                        info.szName = reader.ReadInt32();
                        info.nVer = reader.ReadInt32();
                        info.nExternal = reader.ReadInt32();
                        info.nLocal = reader.ReadInt32();
                        info.nSetupType = reader.ReadInt32();
                        info.szMain = reader.ReadString();
                        // A repeated szName overwrites the earlier record, so the last one in the
                        // file wins.
                        m_Data[info.szName] = info;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Help_Update.ErrorLn("BinParser Load:" + e.Message);
                // Records read before the failure are dropped, so a failed Load never exposes half
                // a list.
                m_Data.Clear();
                return false;
            }
        }

        public static bool Save(string szPath, ICollection<AssetBundleListInfo> list)
        {
            try
            {
                // File.Create truncates an existing file. The count is written first from
                // list.Count and must match the number of records enumerated after it.
                using (BinaryWriter writer = new BinaryWriter(File.Create(szPath)))
                {
                    writer.Write(list.Count);
                    foreach (AssetBundleListInfo info in list)
                    {
                        writer.Write(info.szName);
                        writer.Write(info.nVer);
                        writer.Write(info.nExternal);
                        writer.Write(info.nLocal);
                        writer.Write(info.nSetupType);
                        // A null szMain is written as an empty string, so Load returns "" for it
                        // instead of null.
                        writer.Write(info.szMain == null ? string.Empty : info.szMain);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Help_Update.ErrorLn("BinParser Save:" + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Dictionary&lt;int, BinDatabase&gt;，键是szName
        /// </summary>
        public object GetAllData()
        {
            return m_Data;
        }
    }
}
