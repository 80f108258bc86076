/*
 * Builds the files an update server hosts for the example: two versioned packages, a version list
 * describing them and a copy of the shipped update scheme. The download base comes from the
 * scheme's remote_version url, so the list points at the same directory the client fetches the
 * list from. Each package holds a readme and a nested data.mpk. Both are built in a temporary work
 * directory that is removed at the end.
 */
using System;
using System.IO;
using calrivio;
using calrivio.Common;
using calrivio.FileSystem;

namespace calrivio.Example
{
    /// <summary>
    /// 更新服务器提供的文件，用项目的PkgOperation做出：
    /// 2.mpk、3.mpk两个补丁包（readme.txt和一个内层data.mpk，装到%UPDATE_DIR%game/，3的data.mpk合并进2装好的那个），
    /// version_list.xml（两个版本，带大小和CRC32），UpdateScheme.xml（随程序发布的方案，首次启动时下载）。
    /// 地址取自随程序发布的UpdateScheme.xml中remote_version的地址
    /// </summary>
    public static class ServerFiles
    {
        public static int Make(string szDir)
        {
            Api.Init();
            new TRACE();
            string szAppBase = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
            string szScheme = File.ReadAllText(szAppBase + "UpdateScheme.xml");
            string szListUrl = string.Empty;
            Api.GetXmlReaderByData(szScheme).GetXmlChildAttributeString("update_scheme>0>project>0>remote_version>0>@url", ref szListUrl);
            // Keeps everything up to and including the last '/', so "a/b/version_list.xml" gives
            // "a/b/"; a url with no '/' gives an empty base.
            string szBaseUrl = szListUrl.Substring(0, szListUrl.LastIndexOf('/') + 1);

            Directory.CreateDirectory(szDir);
            string szWork = Path.Combine(Path.GetTempPath(), "calrivio-make-server");
            Directory.CreateDirectory(szWork);

            string szList = "<version_list>\n";
            for (int nVer = 2; nVer <= 3; ++nVer)
            {
                // 内层包：2带a.txt，3带b.txt
                string szInner = nVer == 2 ? "a.txt" : "b.txt";
                File.WriteAllText(szWork + "/readme.txt", "example version " + nVer + "\n");
                File.WriteAllText(szWork + "/" + szInner, "file " + szInner + " of version " + nVer + "\n");
                // The inner data.mpk is rebuilt for each version at the same work path;
                // MakePackage deletes the previous one first.
                MakePackage(szWork + "/data.mpk", szInner, szWork + "/" + szInner);
                string szPackage = Path.GetFullPath(szDir + "/" + nVer + ".mpk");
                MakePackage(szPackage, "readme.txt", szWork + "/readme.txt", "data.mpk", szWork + "/data.mpk");

                // Size and CRC32 are read from the finished outer package, so they are computed
                // only after MakePackage has closed it.
                szList += string.Format("  <version ver=\"{0}\" file_size=\"{1}\" file_hash=\"{2}\">\n    <http url=\"{3}{0}.mpk\"/>\n    <execute command=\"setup %DOWNLOAD_DIR%{0}.mpk %UPDATE_DIR%game/\"/>\n  </version>\n",
                    nVer, new FileInfo(szPackage).Length, HashHelper.ComputeCRC32(szPackage), szBaseUrl);
            }
            szList += "</version_list>\n";
            File.WriteAllText(szDir + "/version_list.xml", szList);
            File.WriteAllText(szDir + "/UpdateScheme.xml", szScheme);
            Directory.Delete(szWork, true);
            Program.Output.WriteLine("made " + Path.GetFullPath(szDir) + ": 2.mpk 3.mpk version_list.xml UpdateScheme.xml for " + szBaseUrl);
            return 0;
        }

        // nameAndPath: 包内名字, 文件路径, ...
        private static void MakePackage(string szFile, params string[] nameAndPath)
        {
            // Starts from a new file so streams from an earlier run are not kept.
            if (File.Exists(szFile))
            {
                File.Delete(szFile);
            }
            IPkgOperation pkg = PkgOperation.CreatePkgOperation();
            pkg.CreatePackage("", szFile);
            // Arguments are read as name and path pairs, so their count must be even.
            for (int i = 0; i < nameAndPath.Length; i += 2)
            {
                pkg.AddStream(nameAndPath[i], nameAndPath[i + 1]);
            }
            pkg.ClosePackage();
            pkg.Release();
        }
    }
}
