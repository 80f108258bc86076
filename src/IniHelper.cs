/*
 * Static player-preference wrappers that forward to one shared GameIni, so each set call rewrites
 * the whole file.
 */
namespace calrivio
{
    /// <summary>
    /// 用户数据的键值存储，保存在UpdateIni给出的PlayerPref.ini中
    /// </summary>
    public static class IniHelper
    {
        /// <summary>
        /// Created by the static initializer, so the UpdateIni singleton must supply its config
        /// path before the first call into this class.
        /// </summary>
        private static GameIni m_store = new GameIni(Singleton<UpdateIni>.Instance.GetConfigPath());

        public static void PlayerPrefSetString(string szKey, string szValue)
        {
            m_store.SetString(szKey, szValue);
        }

        public static void PlayerPrefSetInt(string szKey, int nValue)
        {
            m_store.SetInt(szKey, nValue);
        }

        public static int PlayerPrefGetInt(string szKey, int nDefault = 0)
        {
            return m_store.GetInt(szKey, nDefault);
        }

        public static string PlayerPrefGetString(string szKey, string szDefault)
        {
            return m_store.GetString(szKey, szDefault);
        }
    }
}
