/*
 * Installs the entries of a downloaded package file into a setup directory as a coroutine.
 * StartSetupThread stores the package path, target directory and overwrite flag, then passes the
 * object to the coroutine pool as an IRunnable; OnExcute does the work. OnExcute checks disk space
 * and local packages, opens the package and walks its file list. It merges .mpk entries into local
 * packages through MergeMPK, whose outcome comes back through m_bRet and GetRet, and extracts
 * every other entry directly. At the end it records a numeric package name in the asset bundle
 * list, reloads that list as a check and, on success, signals the flow handle given by
 * SetProcessHandle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using calrivio.Common;
using calrivio.FileSystem;

namespace calrivio.UpdateEngine
{
    /// <summary>
    /// The task cannot be cancelled: CanCancel always answers false and OnCanceled does nothing.
    /// </summary>
    public class SetupMPK : IRunnable
    {
        /// <summary>
        /// Read by OnExcute to open the source package; the part after its last slash, when it
        /// parses as an integer, becomes the name of the asset bundle list record.
        /// </summary>
        private string g_mpk_path;  //要挂载的远程mpk文件
        /// <summary>
        /// Made absolute, given a trailing slash and normalized before entry names are appended to
        /// it.
        /// </summary>
        private string g_setup_dir; //本地mpk路径
        /// <summary>
        /// Set by MergeMPK just before a merge starts, so that SetupCallback's progress message
        /// names the package being merged.
        /// </summary>
        private string g_setup_mpk; //本地mpk名称
        /// <summary>
        /// Static, so the one-second message throttle in SetupCallback is shared by every SetupMPK
        /// instance.
        /// </summary>
        private static uint s_dwLastTick = 0;
        private UpdateFlow_Execute m_hProcess = null;
        private bool m_bOverwrite = false;
        /// <summary>
        /// Result of the latest MergeMPK run; every exit path of MergeMPK assigns it.
        /// </summary>
        private bool m_bRet = false;
        private bool m_bCheckValidity = false;
        private bool m_bCopySucc = false;

        /// <summary>
        ///  加载mpk完成后的回调
        /// </summary>
        private bool SetupCallback(string streamName, uint curStream, uint maxStreamCount, PkgBlock block)
        {
            // A zero total would divide by zero below, so the callback answers false instead.
            if (maxStreamCount == 0)
                return false;

            // Integer percentage with truncation, for example curStream 3 of maxStreamCount 8
            // gives 300 / 8 = 37; values above 100 are clamped.
            int progress = (int)((curStream * 100) / maxStreamCount);
            if (progress > 100)
            {
                progress = 100;
            }

            // An unchanged percentage returns early, so the engine is not updated again and no
            // message is written.
            if (progress == Help_Update.GetUpdateEngine().GetProgress())
            {
                return true;
            }

            Help_Update.GetUpdateEngine().SetProgress(progress);

            // The text message is written at most once per 1000 ticks, while the progress value
            // above is set on every change.
            if (Api.GetTickCount() - s_dwLastTick > 1000)
            {
                s_dwLastTick = (uint)Api.GetTickCount();

                Help_Update.GetUpdateEngine().OutputMsg(String.Format(Api._GT("正在安装资源文件[{0}]...{1:d}%"), g_setup_mpk, progress));
            }

            return true;
        }

        #region 检查客户端是不是处于同步状态,是的话无法进行更新操作
        /// <summary>
        /// Browse callback that aborts the walk at the first file whose relative path contains
        /// ".nm!" after its first character; directories and all other files let the walk continue.
        /// </summary>
        private DFP_RESULT dirFileProc(bool isFile, String absolutePath, String relativePath, String name, object userdata)
        {
            if (isFile)
            {
                // .nm文件表示网吧文件同步中，此时不能进行更新操作
                if (relativePath.Length > 4)
                {
                    if (relativePath.IndexOf(".nm!") > 0)
                    {
                        return DFP_RESULT.DFP_ABORT;
                    }
                }
            }

            return DFP_RESULT.DFP_OK;
        }

        /// <summary>
        /// Answers true only when the work directory exists and the browse was aborted by a marker
        /// file; OnExcute uses it to choose between the "still syncing" and "incomplete" error
        /// texts.
        /// </summary>
        public bool has_nm_file()
        {
            //检查MPK是否全部加载
            string dir = Api.GetWorkDir();
            bool bRet = false;

            // The browse stops (answers false) at a marker file; bRet is passed by value and stays as is.
            bRet = Directory.Exists(dir) && !CPath.BrowseDirectoryEx(dir, "", new DirFileProc(this.dirFileProc), bRet, 1, false, false);

            return bRet;
        }

        //检查mpk路径下是否存在.nm文件,存在代表同步中
        private bool patch_is_nm_status(string patch_dir)
        {
            // Same marker test as has_nm_file, run on a given folder; MergeMPK applies it to the
            // folder of the target package before extracting anything there.
            bool bRet = false;

            bRet = Directory.Exists(patch_dir) && !CPath.BrowseDirectoryEx(patch_dir, "", new DirFileProc(this.dirFileProc), bRet, 1, false, false);

            return bRet;
        }
        #endregion
        /// <summary>
        /// Merges one package entry into the local package of the same name under target_path, or
        /// extracts the entry whole when no local package can be found. The stream argument is used
        /// only on the extraction path; the merge path opens its own stream from pkg. The caller
        /// waits on this enumerator and then reads GetRet.
        /// </summary>
        private System.Collections.IEnumerator MergeMPK(CStream stream, IPkgOperation pkg, String mpk_name, String target_path)
        {
            TRACE.TraceLn("开始合并:" + mpk_name);

            String target_file = target_path + mpk_name;

            // CheckMPK also moves a .seg.mpk or .old.mpk copy into place, so false here means none
            // of the three files exists.
            if (!CheckMPK(target_file))
            {
                // The path is cut back to its parent folder so that the marker check covers the
                // folder that would receive the extracted file.
                CPath patch_dir = new CPath(target_file);
                patch_dir.str = patch_dir.getParentDir();
                String msg = "";
                if (patch_is_nm_status(patch_dir.str))
                {
                    msg = string.Format(Api._GT("系统检测到网吧同步过程还未结束，此时不能进行更新操作，请稍等再试，或找网吧管理员进行更新！[{0}]"), target_file);
                    Help_Update.GetUpdateEngine().OutputErrorMsg(msg, C_ERROR_CODE._DEFAULT_ERROR);
                    Help_Update.ErrorLn("CheckMPK failed:" + target_file);

                    m_bRet = false;
                    yield break;
                }
                //不和合并(必发包),直接解压文件到本地
                TRACE.TraceLn("Extract mpk stream to directory:" + mpk_name);
                // Extraction writes the entry under target_path as it is, without merging; it
                // succeeds or fails as a whole and ends the merge either way.
                yield return new WaitForIEnumerator(pkg.ExtractStreamToDir(stream, mpk_name, target_path));
                if (!pkg.GetRet())
                {
                    Help_Update.GetUpdateEngine().OutputErrorMsg(String.Format(Api._GT("安装资源文件失败!请确定文件是否被占用或重起后再更新![{0}/{1}]"), target_path, target_file), C_ERROR_CODE._DEFAULT_ERROR);
                    Help_Update.ErrorLn("extractStreamToDir failed:" + target_file);

                    m_bRet = false;
                    yield break;
                }
                else
                {
                    TRACE.TraceLn("结束合并(扩展):" + mpk_name);
                    m_bRet = true;
                    yield break;
                }
            }
            float ratio;
            {
                // The entry is opened as a stream inside the source package, read-only and binary,
                // before the local package is touched.
                CStream pStream = pkg.OpenStream(mpk_name);
                if (pStream == null)
                {
                    String msg = "";
                    msg = String.Format(Api._GT("读取流文件{0}失败!"), mpk_name);
                    Help_Update.GetUpdateEngine().OutputErrorMsg(msg, C_ERROR_CODE._DEFAULT_ERROR);
                    Help_Update.ErrorLn(msg);

                    m_bRet = false;
                    yield break;
                }

                TRACE.WarningLn("open stream:" + mpk_name);
                if (!pStream.Open((uint)(EMOpenFlag.READ | EMOpenFlag.BINARY)))
                {
                    String msg = "";
                    msg = String.Format(Api._GT("打开流文件{0}失败!"), mpk_name);
                    Help_Update.GetUpdateEngine().OutputErrorMsg(msg, C_ERROR_CODE._DEFAULT_ERROR);
                    Help_Update.ErrorLn(msg);

                    m_bRet = false;
                    yield break;
                }

                IPkgOperation pMpk = PkgOperation.CreatePkgOperation();
                if (pMpk == null)
                {
                    Help_Update.GetUpdateEngine().OutputErrorMsg(Api._GT("创建资源文件对象失败,请联系官网客服!"), C_ERROR_CODE._DEFAULT_ERROR);
                    Help_Update.ErrorLn("createPkgOperation failed");

                    m_bRet = false;
                    yield break;
                }

                TRACE.WarningLn("open mpk:" + target_file);
                if (!pMpk.OpenPackage(target_file))
                {
                    String msg = String.Format(Api._GT("打开资源包出错,客户端安装不完整![{0}]"), target_file);
                    Help_Update.GetUpdateEngine().OutputErrorMsg(msg, C_ERROR_CODE._DEFAULT_ERROR);
                    Help_Update.ErrorLn("openPackage failed:" + target_file);

                    //打开文件失败后检查是否存在Dump程序
                    String strDumpStr = Singleton<UpdateScheme>.Instance.GetCallbackDir();
                    strDumpStr += "Dump.exe";
                    if (CPath.IsFile(strDumpStr))
                    {
                        Help_Update.WarningLn("shellExecute Dump.exe");
                    }

                    m_bRet = false;
                    yield break;
                }

                //先进行文件合并操作
                long len = pStream.Length;
                // The whole entry is buffered in memory: the length is cast to int for a single
                // Read call, and a result of zero or less counts as a read failure.
                byte[] pData = new byte[len];
                Help_Update.WarningLn("load stream to memory, len:" + len);
                if (pData == null || !(pStream.Read(pData, 0, (int)len) > 0))
                {
                    String msg = String.Format(Api._GT("读取资源文件{0}失败!len={1:d}"), mpk_name, len);
                    Help_Update.GetUpdateEngine().OutputErrorMsg(msg, C_ERROR_CODE._DEFAULT_ERROR);
                    Help_Update.ErrorLn(msg);

                    m_bRet = false;
                    yield break;
                }

                Help_Update.WarningLn("addMemoryMpk");
                // Set before AddMemoryMpk so that SetupCallback's progress messages carry this
                // entry's name.
                g_setup_mpk = mpk_name;
                pMpk.SetCryptMask(0);

                //注释：由于命令行参数压缩选项默认为1完全压缩，战斗里面的脚本在单位创建模块中log4的会产生一些文件，
                // 如果没有压缩，这其中部分文件需要打包时直接跳过，非压缩模式会失败，故添加是否支持压缩选项
                pMpk.SetCompressMask((uint)Singleton<UpdateIni>.Instance.GetInt("Update", "compress", 0));

                pMpk.SetOptimization(true);
                pMpk.SetRatioWaterLine(0.95f);

                // Merges the buffered entry into the opened local package. SetupCallback receives
                // the stream counts during the merge and drives the engine's progress bar and
                // message.
                if (!pMpk.AddMemoryMpk(pData, (uint)len, true, SetupCallback))
                {
                    Help_Update.GetUpdateEngine().OutputErrorMsg(Api._GT("合并资源文件失败,请检查是否拥有足够磁盘空间,另可查看log.html文件中的错误日志,并联系官网客服!"), C_ERROR_CODE._DEFAULT_ERROR);
                    Help_Update.ErrorLn("addMemoryMpk failed");

                    m_bRet = false;
                    yield break;
                }

                // The segment ratio is read before the package is closed and is combined below
                // with the merged file's size.
                ratio = pMpk.CalcSegmentRatio();

                pMpk.ClosePackage();
                pMpk.Release();
                pStream.Release();
            }

            FileInfo file = new FileInfo(target_file);
            long nFileSize = file.Length;
            // The clean-fragment flag is raised only when both limits are passed. A 512 MB file at
            // ratio 0.3 gives about 153.6 MB, which is above 128 MB, so the flag is set. A 2 GB
            // file at ratio 0.1 passes the size limit but fails ratio > 0.2, so it is not.
            if (nFileSize * ratio > 128 * 1024 * 1024 && ratio > 0.2)
            {
                Help_Update.GetUpdateEngine().SetCleanFragment(true);
            }

            TRACE.TraceLn("结束合并:" + mpk_name);
            m_bRet = true;
        }

        /// <summary>
        /// 启动安装
        /// </summary>
        /// <returns></returns>
        public object StartSetupThread(String mpk_path, String setup_dir, bool bOverwrite)
        {
            // The three fields must be set before the pool runs OnExcute, which reads them. The
            // method always returns null.
            TRACE.TraceLn("SetupMPK StartSetupThread!");

            g_mpk_path = mpk_path;
            g_setup_dir = setup_dir;
            m_bOverwrite = bOverwrite;

            Help_Update.GetCoroutinePool().ExcuteOperation(this);
            return null;
        }

        public bool CheckMPKs()
        {
            //mc版直接全覆盖,不需要保持原本目录结构,不需要考虑路径分隔符，由外层ini配的文件直接拷贝
            if (Singleton<UpdateIni>.Instance.GetInt("Update", "MicroClient", 0) == 1)
            {
                return true;
            }

            TRACE.TraceLn("开始检查MPKs");

            bool bRet = true;

            TRACE.TraceLn("结束检查MPKs");

            return bRet;
        }

        /// <summary>
        /// Makes sure the package at mpk_path exists. When it is missing, a .seg.mpk copy and then
        /// a .old.mpk copy are looked for, and the first one found is moved to the full name.
        /// </summary>
        public bool CheckMPK(String mpk_path)
        {
            // An empty path fails at once; a null path is not equal to String.Empty and goes on.
            if (mpk_path == String.Empty)
                return false;

            // 这里检查带扩展名的mpk文件是否存在
            string full_name = mpk_path;

            CPath mpk_file = new CPath(full_name);

            // The alternative names are built from the parent directory, a slash and
            // getFileTitle's result, then the suffix is added.
            string path_no_ext = mpk_file.getParentDir();
            path_no_ext += "/";
            path_no_ext += mpk_file.getFileTitle();
            // The order of the search matters: .seg.mpk wins over .old.mpk when both exist, and
            // the other one is left in place.
            if (!CPath.IsFile(full_name))
            {
                string seg_mpk = path_no_ext;
                seg_mpk += ".seg.mpk";

                if (!CPath.IsFile(seg_mpk))
                {
                    string old_mpk = path_no_ext;
                    old_mpk += ".old.mpk";

                    if (!CPath.IsFile(old_mpk))
                    {
                        Help_Update.ErrorLn("CheckMPKs(), file missing:" + full_name);
                        return false;
                    }
                    else
                    {
                        CFile.Move(old_mpk, full_name);
                    }
                }
                else
                {
                    CFile.Move(seg_mpk, full_name);
                }
            }

            return true;
        }

        /// <summary>
        /// 异步Execute函数,负责挂载Mpk
        /// </summary>
        /// <returns></returns>
        public System.Collections.IEnumerator OnExcute()
        {
            //开始加载mpk文件

            //每次更新前先检查剩余空间
            Help_Update.GetUpdateEngine().SetCleanFragment(false);
            // A negative result means the query failed, and the update goes on with only a log
            // line. A value below 200 * 1024 * 1024 = 209,715,200 bytes stops the install with
            // progress reset to 0; for example, 150 MB free ends the install here.
            long free_space = Singleton<Dependence>.Instance.GetDiskFreeSpace();
            if (free_space < 0)
            {
                //检查失败也不要阻止更新
                Help_Update.ErrorLn(Api._NGT("取磁盘剩余空间失败"));
            }
            else if (free_space < 200 * 1024 * 1024)	//剩余空间低于200M
            {
                //对于空间不够的情况统一提示很小的空间不够，比如200m, 不区分是服务器还是本地磁盘空间剩余不够
                Help_Update.GetUpdateEngine().OutputErrorMsg(Api._GT("磁盘剩余空间低于200M,更新过程可能会失败,请腾出更多空间后重试！"), C_ERROR_CODE._DEFAULT_ERROR);
                Help_Update.ErrorLn(Api._NGT("磁盘剩余空间低于200M,当前容量：") + free_space);

                Help_Update.GetUpdateEngine().SetProgress(0);
                yield break;
            }

            // The package check runs unless the Update/CheckMPK ini value is set to something
            // other than 1, since the default is 1.
            if (Singleton<UpdateIni>.Instance.GetInt("Update", "CheckMPK", 1) == 1)
            {
                if (!CheckMPKs())
                {
                    if (this.has_nm_file())
                    {
                        Help_Update.GetUpdateEngine().OutputErrorMsg(Api._GT("客户端文件还在同步中可尝试重起客户端!"), C_ERROR_CODE._DEFAULT_ERROR);
                    }
                    else
                    {
                        Help_Update.GetUpdateEngine().OutputErrorMsg(Api._GT("客户端文件不完整,可尝试重起客户端!"), C_ERROR_CODE._DEFAULT_ERROR);
                    }
                    yield break;
                }
            }

            Help_Update.GetUpdateEngine().OutputMsg(Api._GT("正在安装资源文件,请耐心等待..."));
            Help_Update.GetUpdateEngine().SetProgress(0);

            TRACE.TraceLn("开始安装:" + g_mpk_path);

            // This package object is the downloaded package at g_mpk_path; it is also the source
            // that MergeMPK and the extractions read from.
            IPkgOperation pMpk = PkgOperation.CreatePkgOperation();
            if (pMpk == null)
            {
                Help_Update.GetUpdateEngine().OutputErrorMsg(Api._GT("创建资源文件对象失败,请联系官网客服!"), C_ERROR_CODE._DEFAULT_ERROR);
                pMpk = null;
                yield break;
            }

            TRACE.TraceLn("open mpk:" + g_mpk_path);
            if (!pMpk.OpenPackage(g_mpk_path))
            {
                Help_Update.GetUpdateEngine().OutputErrorMsg(Api._GT("打开临时资源文件失败,请联系官网客服!"), C_ERROR_CODE._DEFAULT_ERROR);
                pMpk.ClosePackage();
                pMpk.Release();
                pMpk = null;
                yield break;
            }

            List<string> res_list = pMpk.GetFileList();

            int total_streams = res_list.Count;
            uint curr_streams = 0;

            // The logged count is one less than the list size, to match the list-file entry that
            // the loop skips.
            TRACE.TraceLn("install " + (total_streams - 1).ToString() + " streams");

            Help_Update.GetUpdateEngine().SetProgress(0);

            int nCurProjectIndex = Help_Update.GetUpdateEngine().GetCurrentProject();
            // The project's nLocalVersion is kept as LatestVersion and is stored as nVer in the
            // asset bundle record after the loop.
            UPDATE_PROJECT pProject = Singleton<UpdateScheme>.Instance.GetProjectInfo(nCurProjectIndex);
            if (pProject == null)
            {
                Help_Update.GetUpdateEngine().OutputErrorMsg(string.Format(UpdateDef.UPDATE_MSG_EXECUTE_ERROR, Api._GT("数据丢失")), C_ERROR_CODE._DEFAULT_ERROR);
                pMpk.ClosePackage();
                yield break;
            }
            int LatestVersion = pProject.nLocalVersion;
            int curr_time = Api.GetTickCount();

            // The directory is made absolute with a trailing slash so that appending an entry name
            // gives a full path, and backslashes are then turned into forward slashes.
            CPath setup_dir = new CPath(g_setup_dir);
            CPath.ToggleFullPath(ref setup_dir);

            setup_dir.addTailSlash();
            setup_dir.normalize();

            //必须使用CPkgStream
            for (int i = 0; i < res_list.Count; ++i)
            {
                string res_name = res_list[i];

                // The package's own list-file entry is skipped without advancing curr_streams.
                if (res_name == EMPkgStruct_Def.PKG_LIST_FILE_NAME)
                    continue;

                Help_Update.GetUpdateEngine().OutputMsg(String.Format(Api._GT("正在安装({0}/{1})，请勿关闭！"), (int)curr_streams, res_list.Count));

                string szName = res_name.ToUpper();
                string szFullName = String.Format("{0}{1}", setup_dir.str, res_name).Replace("\\", "/");

                TRACE.TraceLn("szFullName===>" + szFullName);
                // Entries that resolve outside the setup directory are skipped but still counted.
                // For example, with setup dir C:/game/ the entry ../x.dll resolves to C:/x.dll,
                // which does not start with C:/game/.
                if (!IsInsideDir(setup_dir.str, szFullName))
                {
                    Help_Update.ErrorLn("SetupMPK OnExcute: entry outside setup dir, res_name=" + res_name);
                    curr_streams++;
                    continue;
                }
                //文件覆盖判定，MPK文件都是采用追加方式更新的，所以追加MPK会导致显示目录很大
                if (m_bOverwrite == false && File.Exists(szFullName))
                {
                    continue;
                }

                //对于补丁包(全量或者增量)，按照版本号发放，需要和本地已有的文件合并
                bool bIsMPKFile = (szName.IndexOf(".MPK") >= 0);
                bool bIsPatchMPK = false;
                if (bIsMPKFile)
                {
                    bIsPatchMPK = szName.IndexOf("PATCH.MPK") >= 0;
                    if (!bIsPatchMPK)
                        bIsPatchMPK = szName.IndexOf("PATCH_U.MPK") >= 0;
                    if (!bIsPatchMPK)
                        bIsPatchMPK = szName.IndexOf("PATCH_S.MPK") >= 0;
                }

                // A package entry is merged when a local file of that name exists or when it is a
                // patch package; MergeMPK itself falls back to plain extraction if no local
                // package can be found.
                if (bIsMPKFile && (CPath.IsFile(szFullName) || bIsPatchMPK))
                {
                    //合并补丁包(new_file + old_file == MERGERED_FILE)
                    CStream mergeStream = new CPkgStream();

                    //内容异步化
                    yield return new WaitForIEnumerator(MergeMPK(mergeStream, pMpk, res_name, setup_dir.str));
                    // MergeMPK has finished by the time the wait ends, so m_bRet holds this
                    // entry's result. A merged entry does not advance curr_streams.
                    if (GetRet())
                    {
                        TRACE.TraceLn("MergeMPK OK");
                    }
                    else
                    {
                        // A failed merge ends the install; MergeMPK has output the error.
                        pMpk.ClosePackage();
                        yield break;
                    }
                }
                else
                {
                    uint cryptMask = 0;
                    uint compressMask = 0;

                    // Entries whose uppercased name contains DATA/YACE or DATA/NEICE are extracted
                    // with crypt mask 2 and compress mask 1; all other entries use 0 for both.
                    bool bIsYaCe = szName.IndexOf("DATA/YACE") >= 0;
                    bool bIsNeiCe = szName.IndexOf("DATA/NEICE") >= 0;
                    bool bIsYaCeOrNeiCe = bIsYaCe || bIsNeiCe;

                    if (bIsYaCeOrNeiCe)
                    {
                        cryptMask = 2u;
                        compressMask = 1u;
                    }

                    //always extract directly
                    string szSrcFileName = res_name.Replace("\\", "/");
                    // Drops everything up to the first slash, so Data/ui/a.png becomes ui/a.png,
                    // and a name with no slash stays whole. The result is used only in trace
                    // lines.
                    szSrcFileName = szSrcFileName.Substring(szSrcFileName.IndexOf("/") + 1);

                    CPkgStream pStream = null;

                    AssetBundleListInfo pAssetBundle = new AssetBundleListInfo();
                    // nSetupType is fixed at 0, so the branch taken depends on which
                    // SetupConst.Operation value equals 0. The delete and mark branches only trace
                    // and count.
                    pAssetBundle.nSetupType = 0;
                    if (pAssetBundle.nSetupType == (int)SetupConst.Operation.SETUP_A)
                    {
                        pStream = new CPkgStream();
                    }
                    else if (pAssetBundle.nSetupType == (int)SetupConst.Operation.SETUP_C)
                    {
                        TRACE.TraceLn("SetupMPK OnExcute:Delete ,szSrcFileName=" + szSrcFileName);
                        curr_streams++;
                        continue;
                    }
                    else if (pAssetBundle.nSetupType == (int)SetupConst.Operation.SETUP_D)
                    {
                        TRACE.TraceLn("SetupMPK OnExcute:Mark ,szSrcFileName=" + szSrcFileName);
                        curr_streams++;
                        continue;
                    }

                    //内容异步化
                    yield return new WaitForIEnumerator(pMpk.ExtractStreamToDir(pStream, res_name, setup_dir.str, cryptMask, compressMask));
                    // A failed extraction ends the install, as a failed merge does.
                    if (!pMpk.GetRet())
                    {
                        Help_Update.GetUpdateEngine().OutputErrorMsg(Api._GT("安装资源文件失败!"), C_ERROR_CODE._DEFAULT_ERROR);
                        Console.WriteLine(string.Format("安装资源文件失败!请确定文件是否被占用或重起后再更新![{0}/{1}]", setup_dir.str, res_name));
                        pMpk.ClosePackage();
                        yield break;
                    }

                    //incr count
                    ++curr_streams;

                    //set progress, notify updateEngine progress bound
                    int progress = (int)(((float)curr_streams * (1.0f / (total_streams * 1.0f))) * 100);
                    Help_Update.GetUpdateEngine().SetProgress(progress);
                }
            }

            TRACE.TraceLn("SetupMPK:OnExcute 安装步骤完成");
            Help_Update.GetUpdateEngine().SetProgress(100);

            yield return new WaitForOneFrame();

            Help_Update.GetUpdateEngine().OutputMsg(Api._GT("安装完成...."));
            Help_Update.GetUpdateEngine().SetProgress(100);

            yield return new WaitForOneFrame();

            //update AssetBundleList
            string szMpkName = g_mpk_path.Substring(g_mpk_path.LastIndexOf("/") + 1);

            int nMpkName = 0;
            if (int.TryParse(szMpkName, out nMpkName))
            {
                AssetBundleListInfo pAssetBundleListInfo = new AssetBundleListInfo();
                pAssetBundleListInfo.szName = nMpkName;
                pAssetBundleListInfo.nVer = LatestVersion;
                pAssetBundleListInfo.nExternal = 1;
                pAssetBundleListInfo.nLocal = 1;
                // The record is added and the list is written to its binary file before the reload
                // below reads it back.
                Singleton<ResourceConfigManager>.Instance.AddAssetBundleListData(pAssetBundleListInfo);
                Singleton<ResourceConfigManager>.Instance.WriteAssetBundleListBin();
            }

            TRACE.TraceLn("SetupMPK:CheckValidity 开始验证");
            // The reload acts as the validity check. If it fails, the install ends with the error
            // and the process handle is not resumed.
            yield return new WaitForIEnumerator(Singleton<ResourceConfigManager>.Instance.ReloadAssetBundleInfo());
            if (!Singleton<ResourceConfigManager>.Instance.GetReloadSucc())
            {
                Help_Update.GetUpdateEngine().OutputErrorMsg(UpdateDef.UPDATE_MSG_VALIDITY_ERROR, C_ERROR_CODE._DEFAULT_ERROR);
                Help_Update.ErrorLn("SetupMPK ReloadAssetBundleInfo Fail , szMpkName=" + szMpkName);
                yield break;
            }

            // The first-run preference is written only when it is not already 1, and only after a
            // successful reload.
            int nAppFristRun = IniHelper.PlayerPrefGetInt("AppFristRun");
            if (nAppFristRun != 1)
            {
                IniHelper.PlayerPrefSetInt("AppFristRun", 1);
            }

            TRACE.WarningLn("用时:" + (Api.GetTickCount() - curr_time));
            TRACE.TraceLn("结束安装:" + g_mpk_path);
            Help_Update.GetUpdateEngine().OutputMsg(Api._GT("安装完成..."));
            Help_Update.GetUpdateEngine().SetProgress(100);

            pMpk.ClosePackage();
            pMpk.Release();
            pMpk = null;

            GC.Collect();

            // Only reached on the success path: the flow goes on with its list. Every failure above
            // has output its error, which ends the update there.
            if (m_hProcess != null)
                m_hProcess.OnEvent(null);
        }

        //检查资源配置信息
        private System.Collections.IEnumerator CheckValidity(List<string> res_list, BinParser bin)
        {
            // Walks the entry list and computes a CRC32 for each installed file, advancing
            // progress one frame per file. It then deletes the local files of list records marked
            // SETUP_C or SETUP_D, removes SETUP_C records from the manager, writes the list and
            // sets m_bCheckValidity.
            CPath cp_setup_dir = new CPath(g_setup_dir);
            CPath.ToggleFullPath(ref cp_setup_dir);
            cp_setup_dir.addTailSlash();
            cp_setup_dir.normalize();

            // This is the same entry that GetAssetBundleListAddFile extracts as Data\2.
            // Backslashes are replaced below before comparing, so both spellings match.
            string strExFolderName = String.Format("Data/{0}", "2");
            uint curr_streams = 0;
            int total_streams = res_list.Count;
            Help_Update.GetUpdateEngine().SetProgress(0);
            //对于增量Mpk
            for (int i = 0; i < res_list.Count; ++i)
            {
                Help_Update.GetUpdateEngine().OutputMsg(String.Format(Api._GT("正在验证 ({0}/{1})，请勿关闭，否则将造成无法正常运行游戏，此过程不消耗任何流量...."), (int)curr_streams, res_list.Count));
                string szName = res_list[i];
                string szSrcFileName = szName.Replace("\\", "/");

                if (szSrcFileName == EMPkgStruct_Def.PKG_LIST_FILE_NAME ||
                    szSrcFileName == strExFolderName)
                {
                    ++curr_streams;
                    continue;
                }

                szSrcFileName = szSrcFileName.Substring(szSrcFileName.IndexOf("/") + 1);
                TRACE.TraceLn("SetupMPK CheckValidity  name===>" + szSrcFileName);
                //相对于mpk文件路径
                string filePath = String.Format("{0}/{1}", cp_setup_dir.str, szName).Replace("\\", "/");

                //计算当前文件的crc32值
                string sz_Crc32 = HashHelper.ComputeCRC32(filePath);
                // A file with no CRC result is counted and passed over. The CRC value is only
                // tested for being empty.
                if (string.IsNullOrEmpty(sz_Crc32))
                {
                    ++curr_streams;
                    continue;
                }

                ++curr_streams;

                // Same percentage formula as in OnExcute, here counting every entry including the
                // skipped ones, so the last entry reaches 100.
                int progress = (int)(((float)curr_streams * (1.0f / (total_streams * 1.0f))) * 100);
                Help_Update.GetUpdateEngine().SetProgress(progress);

                yield return new WaitForOneFrame();
            }

            Help_Update.GetUpdateEngine().SetProgress(100);
            yield return new WaitForOneFrame();

            //检查是否与MPK包里面版本内容一致性（非静态读取）
            Dictionary<int, BinDatabase> list = bin.GetAllData() as Dictionary<int, BinDatabase>;

            foreach (KeyValuePair<int, BinDatabase> pair in list)
            {
                AssetBundleListInfo pListInfo = pair.Value as AssetBundleListInfo;
                if (pListInfo == null)
                {
                    continue;
                }

                if (pListInfo.nSetupType == (int)SetupConst.Operation.SETUP_C || pListInfo.nSetupType == (int)SetupConst.Operation.SETUP_D)
                {
                    if (pListInfo.nSetupType == (int)SetupConst.Operation.SETUP_C)
                        Singleton<ResourceConfigManager>.Instance.RemoveAssetBundleListData(pListInfo.szName);
                    // By default the file to delete is Data/ followed by the numeric record name.
                    // For names from 51 to 100 whose szMain contains scripts/, the path switches
                    // to Data/ followed by szMain, for example Data/scripts/main.lua.
                    string szFullName = string.Format("{0}Data/{1}", cp_setup_dir.str, pListInfo.szName);

                    //修复引擎脚本资源270010000不刷新的问题
                    if (pListInfo.szName > 100)
                    {
                    }
                    else if ((pListInfo.szName > 50) && !string.IsNullOrEmpty(pListInfo.szMain) && pListInfo.szMain.Contains("scripts/"))
                    {
                        szFullName = string.Format("{0}Data/{1}", cp_setup_dir.str, pListInfo.szMain);
                    }

                    if (File.Exists(szFullName))
                    {
                        // A failed delete is only logged as a warning, and the loop goes on to the
                        // next record.
                        try
                        {
                            File.Delete(szFullName);
                        }
                        catch (Exception ex)
                        {
                            Help_Update.WarningLn("SetupMPK CheckValidity:" + ex.Message);
                        }

                        TRACE.TraceLn("删除成功:" + szFullName);
                    }
                }
            }

            //更新本地数据文件的内容,删除SETUP_C SETUP_D模式文件
            Singleton<ResourceConfigManager>.Instance.WriteAssetBundleListBin();

            // Set only after the list file has been written.
            m_bCheckValidity = true;
        }

        /// <summary>
        /// 从资源包中解压AssetBundle附加列表文件
        /// </summary>
        private System.Collections.IEnumerator GetAssetBundleListAddFile(IPkgOperation pMpk, string szPath, uint compMask = 0, uint cryptMask = 0)
        {
            //检查本地目录下是否有该文件，有的话直接删除
            string szDesFileName = string.Empty;
            // The name is built with a backslash, while the full local path is joined with a
            // forward slash by GetAssetBundlePath.
            string szAssetBundleListAddFileName = string.Format("Data\\{0}", "2");
            GetAssetBundlePath(szAssetBundleListAddFileName, out szDesFileName);

            bool bIsExists = File.Exists(szDesFileName);
            if (bIsExists)
            {
                // The local copy under the application base directory is removed before
                // extraction, so a failed extraction leaves no file there.
                File.Delete(szDesFileName);
            }

            //always extract directly
            CStream stream = new CPkgStream();
            //内容异步化
            yield return new WaitForIEnumerator(pMpk.ExtractStreamToDir(stream, szAssetBundleListAddFileName, szPath, cryptMask, compMask));
            // A failed extraction is reported to the engine and the console only; no flag records
            // it.
            if (!pMpk.GetRet())
            {
                Help_Update.GetUpdateEngine().OutputErrorMsg(Api._GT("安装资源文件失败!"), C_ERROR_CODE._DEFAULT_ERROR);
                Console.WriteLine(string.Format("安装资源文件失败!请确定文件是否被占用或重起后再更新![{0}/{1}]", szPath, szAssetBundleListAddFileName));
            }
        }

        /// <summary>
        /// 判断路径是否位于指定目录之内
        /// </summary>
        private static bool IsInsideDir(string baseDir, string path)
        {
            try
            {
                // GetFullPath resolves .. segments before the comparison. Both paths use forward
                // slashes, and the base gets a trailing slash so that C:/game does not accept
                // C:/gamex/a.
                string fullBase = Path.GetFullPath(baseDir).Replace("\\", "/");
                if (!fullBase.EndsWith("/"))
                    fullBase += "/";
                string fullPath = Path.GetFullPath(path).Replace("\\", "/");
                // The prefix comparison ignores case; any exception thrown while resolving either
                // path answers false, so the entry is skipped.
                return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 获取AssetBundle相对路径
        /// </summary>
        private void GetAssetBundlePath(string name, out string sz_Path)
        {
            string szBasePath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
            // Joins the application base directory and the name with a forward slash.
            sz_Path = string.Format("{0}/{1}", szBasePath, name);
        }

        /// <summary>
        /// 替换引擎框架文件
        /// </summary>
        /// <param name="szSrcFileName"></param>
        /// <param name="szDesFileName"></param>
        /// <returns></returns>
        private System.Collections.IEnumerator CopyFile(string szSrcFileName, string szDesFileName)
        {
            string sz_Path = szDesFileName.Substring(0, szDesFileName.LastIndexOf("/"));
            if (!Directory.Exists(sz_Path))
            {
                try
                {
                    Directory.CreateDirectory(sz_Path);
                }
                catch (Exception ex)
                {
                    Help_Update.ErrorLn(ex.Message);
                }
            }

            szSrcFileName = string.Format(Api.AppendFilePrefix(szSrcFileName));
            yield return null;
        }

        /// <summary>
        /// 返回是否可以kill任务
        /// </summary>
        /// <returns></returns>
        public bool CanCancel()
        {
            return false;
        }

        public void SetProcessHandle(UpdateFlow_Execute Handle)
        {
            // The handle must be set before OnExcute reaches its end, or the flow receives no
            // OnEvent call.
            m_hProcess = Handle;
        }

        public void OnCanceled()
        {

        }

        public bool GetRet()
        {
            // OnExcute reads this after each MergeMPK wait to decide whether the install goes on.
            return m_bRet;
        }
    }
}
