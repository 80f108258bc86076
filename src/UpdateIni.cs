namespace calrivio
{
    public class UpdateIni : Singleton<UpdateIni>
    {
        static string m_ConfigFile;

        public UpdateIni()
        {
            string szPath = string.Empty;
            string szDir = GetGamePath();
            szPath = string.Format("{0}//PlayerPref.ini", szDir);
            SetPath(szPath);
        }

        ///<summary>
        ///得到游戏目录
        ///<summary>
        public string GetGamePath()
        {
            return Api.GetWorkDir();
        }
        ///<summary>
        ///获取配置文件路径
        ///<summary>
        public string GetConfigPath()
        {
            return m_ConfigFile;
        }
        ///<summary>
        ///设置配置文件路径
        ///<summary>
        public void SetPath(string szValue)
        {
            m_ConfigFile = szValue;
        }
        ///<summary>
        ///写入Ini文件
        /// @value  secName键名称
        /// @value  secKey键名称
        /// @value  inputValue键值
        ///<summary>
        public void SetString(string szStr, string szName, string szValue)
        {
            IniHelper.PlayerPrefSetString(szStr + szName, szValue);
        }
        ///<summary>
        ///写入Ini文件
        /// @value  secName键名称
        /// @value  secKey键名称
        /// @value  inputValue键值
        ///<summary>
        public void SetInt(string szStr, string szName, int nValue)
        {
            IniHelper.PlayerPrefSetInt(szStr + szName, nValue);
        }
        ///<summary>
        ///读取Ini文件
        /// @value  secName键名称
        /// @value  secKey键名称
        ///<summary>
        public int GetInt(string szStr, string szName, int nDefault)
        {
            return IniHelper.PlayerPrefGetInt(szStr + szName, nDefault);
        }
        public string GetString(string szStr, string szName, string def)
        {
            return IniHelper.PlayerPrefGetString(szStr + szName, def);
        }
    }
}
