/*
 * Sets up the shared reactor once behind a static flag and hands out file wrappers for
 * asynchronous IO. UnInitialize only clears the flag, so a later Initialize calls Create on the
 * reactor again.
 */
namespace calrivio.FileSystem
{
    #region 框架管理器

    public class AsynIoFrame
    {
        static public int MAX_ASYN_IO_BUFF_COUNT = 128;

        static public bool g_bInitialize = false;

        public static bool Initialize()    ///不需要逆初始化
        {
            if (g_bInitialize)
            {
                return true;
            }

            Singleton<CReactor>.Instance.Create();

            g_bInitialize = true;
            return true;
        }

        public static bool UnInitialize()
        {
            if (g_bInitialize)
            {
                g_bInitialize = false;
            }
            return true;
        }

        /// 同步、异步文件都是
        public static calrivio.Common.IAsyncFile CreateAsyncFile()
        {
            return  new CAsyncFileWrapper();
        }
    }

    #endregion 
}
