/*
 * Commands that edit a resource package on disk: add a directory, add a file, merge in another
 * package, and rebuild the package without fragments. Each Execute reads its parameters and passes
 * every path through FilloutPath. It then runs the package path through ToggleFullPath. The first
 * three commands open an IPkgOperation on that package, run one operation, then close and release
 * it, storing a message in m_Output on failure. CleanFragment calls the static
 * PkgOperation.CleanPackage on the path instead. Clone returns a fresh instance, so parameters
 * parsed into one command never reach another.
 */
using calrivio.Common;
using calrivio.FileSystem;

namespace calrivio.UpdateEngine
{
    /// brief	把磁盘上的目录加进包
    public class Command_AddDir : Command
    {
        public Command_AddDir()
            : base("AddDir", Api._GT("添加目录"))
        {
            DeclareStrParam("", "", false, "packfile", Api._GT("包文件路径."));
            DeclareStrParam("", "", false, "dir", Api._GT("要添加的目录."));
            DeclareStrParam("", "", true, "pkgdir", Api._GT("包中的目录."));
        }

        /// <summary>
        /// Clone ignores this instance's state and returns a new command that has only its
        /// declarations, which lets CommandFactory keep this object as an untouched prototype.
        /// </summary>
        public override ICommand Clone()
        {
            return new Command_AddDir();
        }

        public override bool Execute()
        {
            string szPackFile = string.Empty;
            string szDir = string.Empty;
            string szPkgDir = string.Empty;

            // Only the package path is checked here. The other reads ignore their result, so
            // execution continues even when those parameters are absent.
            if (!GetStrParam("unnamed0", ref szPackFile))
            {
                Help_Update.ErrorLn("Command_AddDir unnamed0 Error");
                return false;
            }
            GetStrParam("unnamed1", ref szDir);
            GetStrParam("unnamed2", ref szPkgDir);

            FilloutPath(ref szPackFile);
            FilloutPath(ref szDir);
            FilloutPath(ref szPkgDir);

            CPath PackFile = new CPath(szPackFile);
            CPath.ToggleFullPath(ref PackFile);
            // Both directories are built with false as the second CPath argument. Only the disk
            // directory goes through ToggleFullPath; the package directory is passed on as given.
            CPath AbsoluteDir = new CPath(szDir, false);
            CPath.ToggleFullPath(ref AbsoluteDir);
            CPath RelativeDir = new CPath(szPkgDir, false);

            IPkgOperation pkgOper = PkgOperation.CreatePkgOperation();
            if (!pkgOper.OpenPackage(PackFile.str))
            {
                m_Output = Api._GT("打开游戏资源包文件失败!");
                // The operation object is released on every exit path. Here the package never
                // opened, so Release is called without ClosePackage.
                pkgOper.Release();
                return false;
            }

            bool bRet = pkgOper.AddDir(ref AbsoluteDir, ref RelativeDir, true);
            if (!bRet)
            {
                m_Output = Api._GT("添加游戏资源目录失败!");
            }

            // Close comes before Release, and both run whether or not AddDir succeeded, so the
            // result is returned only after the package is closed.
            pkgOper.ClosePackage();
            pkgOper.Release();

            return bRet;
        }
    }

    /// brief	把磁盘上的文件加进包
    public class Command_AddFile : Command
    {
        public Command_AddFile()
            : base("AddFile", Api._GT("添加文件"))
        {
            DeclareStrParam("", "", false, "packfile", Api._GT("包文件路径."));
            DeclareStrParam("", "", false, "file", Api._GT("要添加的文件."));
            DeclareStrParam("", "", false, "name", Api._GT("包中的名称."));
        }

        public override ICommand Clone()
        {
            return new Command_AddFile();
        }

        public override bool Execute()
        {
            string szPackFile = string.Empty;
            string szFile = string.Empty;
            string szName = string.Empty;

            if (!GetStrParam("unnamed0", ref szPackFile))
            {
                Help_Update.ErrorLn("Command_AddFile unnamed0 Error");
                return false;
            }
            GetStrParam("unnamed1", ref szFile);
            GetStrParam("unnamed2", ref szName);

            // The name inside the package goes through FilloutPath too, even though it names an
            // entry in the package rather than a disk path.
            FilloutPath(ref szPackFile);
            FilloutPath(ref szFile);
            FilloutPath(ref szName);

            CPath PackFile = new CPath(szPackFile);
            CPath.ToggleFullPath(ref PackFile);
            CPath File = new CPath(szFile);
            CPath.ToggleFullPath(ref File);

            IPkgOperation pkgOper = PkgOperation.CreatePkgOperation();
            if (!pkgOper.OpenPackage(PackFile.str))
            {
                m_Output = Api._GT("打开游戏资源包文件失败!");
                pkgOper.Release();
                return false;
            }

            // Unlike the source file, the name inside the package is not wrapped in CPath or
            // ToggleFullPath; it is passed as the filled-out string.
            bool bRet = pkgOper.AddStream(szName, File.str, true, true);
            if (!bRet)
            {
                m_Output = Api._GT("添加游戏资源文件失败!");
            }

            pkgOper.ClosePackage();
            pkgOper.Release();

            return bRet;
        }
    }

    /// brief	把一个包合并进另一个包，同名的文件被替换
    public class Command_MergeMPK : Command
    {
        public Command_MergeMPK()
            : base("MergeMPK", Api._GT("合并资源包"))
        {
            DeclareStrParam("", "", false, "packfile", Api._GT("包文件路径."));
            DeclareStrParam("", "", false, "mpkfile", Api._GT("要合并进来的包."));
        }

        public override ICommand Clone()
        {
            return new Command_MergeMPK();
        }

        public override bool Execute()
        {
            string szPackFile = string.Empty;
            string szMpkFile = string.Empty;

            if (!GetStrParam("unnamed0", ref szPackFile))
            {
                Help_Update.ErrorLn("Command_MergeMPK unnamed0 Error");
                return false;
            }
            GetStrParam("unnamed1", ref szMpkFile);

            FilloutPath(ref szPackFile);
            FilloutPath(ref szMpkFile);

            CPath PackFile = new CPath(szPackFile);
            CPath.ToggleFullPath(ref PackFile);
            CPath MpkFile = new CPath(szMpkFile);
            CPath.ToggleFullPath(ref MpkFile);

            IPkgOperation pkgOper = PkgOperation.CreatePkgOperation();
            if (!pkgOper.OpenPackage(PackFile.str))
            {
                m_Output = Api._GT("打开游戏资源包文件失败!");
                pkgOper.Release();
                return false;
            }

            bool bRet = pkgOper.AddMpk(MpkFile.str, true, null);
            if (!bRet)
            {
                m_Output = Api._GT("合并资源文件失败!");
            }

            pkgOper.ClosePackage();
            pkgOper.Release();

            return bRet;
        }
    }

    /// brief	整理包中的碎片：重写包，去掉替换和删除留下的空间
    public class Command_CleanFragment : Command
    {
        public Command_CleanFragment()
            : base("CleanFragment", Api._GT("整理资源包碎片"))
        {
            DeclareStrParam("", "", false, "packfile", Api._GT("包文件路径."));
        }

        public override ICommand Clone()
        {
            return new Command_CleanFragment();
        }

        public override bool Execute()
        {
            string szPackFile = string.Empty;

            if (!GetStrParam("unnamed0", ref szPackFile))
            {
                Help_Update.ErrorLn("Command_CleanFragment unnamed0 Error");
                return false;
            }

            FilloutPath(ref szPackFile);

            CPath PackFile = new CPath(szPackFile);
            CPath.ToggleFullPath(ref PackFile);

            // -1: 每个流保持它原来的加密和压缩方式
            EMPkgResult ret = PkgOperation.CleanPackage(PackFile.str, -1, -1, null, 1.0f, string.Empty);
            // This works on the path directly, so no IPkgOperation is created or released. Any
            // result other than PR_OK counts as failure, and its enum name is appended to
            // m_Output.
            if (ret != EMPkgResult.PR_OK)
            {
                m_Output = Api._GT("整理游戏资源包失败!") + ret.ToString();
                return false;
            }

            return true;
        }
    }
}
