/*
 * Runs a loopback HTTP server and a real update engine so a test can drive a whole update, from
 * the scheme to the installed package. The constructor picks a free port, starts the listener
 * thread and writes GameIni.ini and the settings. A test then calls Schemes and Publish to fill
 * Files, Start to create the engine and subscribe to its events, and Pump or RunToEnd to step it.
 * Each request is logged in Requests and answered from Files, or with 404, and a request for
 * GatePath is held until Gate is set. Dispose releases the engines, closes the listener, deletes
 * what was written and restores the previous engine and trace backend.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using calrivio.Common;
using calrivio.DownloadEngine;
using calrivio.FileSystem;
using calrivio.UpdateEngine;

namespace calrivio.Tests.Start
{
    /// <summary>
    /// What the example does, for the tests: an update server on 127.0.0.1 (files by path, 404 for the
    /// rest, a log of the requests), the settings and schemes in the application base, the engine stepped
    /// as the host steps it. The scheme's working copy, downloads and installs go to DIR (GameIni UpdateDir).
    /// </summary>
    internal sealed class UpdateHost : IEventExecuteSink, IDisposable
    {
        /// <summary>
        /// Relative folder under Base that goes into GameIni.ini as UpdateDir; Dispose deletes it
        /// with its contents.
        /// </summary>
        public const string DIR = "start-test/";
        public static readonly string Base = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
        public string Url;
        /// <summary>
        /// Bodies keyed by request path without the leading slash, and locked on every access
        /// because listener threads read it while tests write it.
        /// </summary>
        public Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        /// <summary>
        /// Paths in arrival order with duplicates kept, locked on the list itself by both the
        /// handler threads and Requested.
        /// </summary>
        public List<string> Requests = new List<string>();
        public List<string> Shown = new List<string>();             // GetUpdateMsg() texts
        public List<string> Events = new List<string>();            // "id,source type,message type"
        public string GatePath;                                      // its request waits for Gate
        /// <summary>
        /// Starts unset, so a gated request blocks until a test sets it or 10 s pass.
        /// </summary>
        public ManualResetEventSlim Gate = new ManualResetEventSlim(false);
        public CUpdateEngine Engine;
        /// <summary>
        /// Accumulated version elements per list name, so each Publish appends to what earlier
        /// calls put in the same list.
        /// </summary>
        private Dictionary<string, string> m_lists = new Dictionary<string, string>();
        private HttpListener m_listener = new HttpListener();
        /// <summary>
        /// Captured here, and the trace backend after TestEnv.Init, so that Dispose can put both
        /// process-wide values back.
        /// </summary>
        private object m_oldEngine = Api.GetUpdateEngine();
        private TRACE.CTraceImp m_oldTrace;

        public UpdateHost(string settings = "")
        {
            TestEnv.Init();
            m_oldTrace = TRACE.m_cTrace;
            // Port 0 lets the OS pick a free loopback port; the probe is stopped so that
            // HttpListener can take that port for Url.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            m_listener.Prefixes.Add(Url);
            m_listener.Start();
            // A background thread, so a GetContext blocked on the listener does not keep the
            // process alive.
            new Thread(Serve) { IsBackground = true }.Start();

            Directory.CreateDirectory(Base + DIR);
            // Points the engine at DIR and at the served UpdateScheme.xml; the caller's extra
            // settings lines follow on their own line.
            File.WriteAllText(Base + "GameIni.ini", "UpdateDir=" + DIR + "\nAndroidUpdateScheme=" + Url + "UpdateScheme.xml\n" + settings);
            Singleton<UpdateIni>.Instance.SetString("Login", "District", "龙腾");
            Singleton<UpdateIni>.Instance.SetInt("Update", "SetupType", 3);
            IniHelper.PlayerPrefSetInt("UpdateCheckValidity", 0);
            // Cleared because the default scheme callback sets it to yes, which lets a test tell
            // whether the callback ran.
            Singleton<UpdateScheme>.Instance.SetSchemeVar("%CALLBACK_RAN%", "");
        }

        /// <summary>
        /// Builds a one-project scheme; for example, Scheme(2) lists Url + version_list.xml as the
        /// remote list, local version 2, temp dir temp/, an empty backup URL and the callback
        /// command.
        /// </summary>
        public string Scheme(int nLocalVer, string szList = "version_list.xml", string szCallback = "setvar %CALLBACK_RAN% yes")
        {
            return "<update_scheme><project name=\"main\"><remote_version url=\"" + Url + szList + "\"/><backup_url url=\"\"/>"
                + "<local_version ver=\"" + nLocalVer + "\"/><temp_dir dir=\"temp/\"/><callback command=\"" + szCallback + "\"/></project></update_scheme>";
        }

        // the shipped copy in the application base, and the working copy in DIR
        public void Schemes(int nLocalVer, bool bWorkingCopy = true)
        {
            File.WriteAllText(Base + "UpdateScheme.xml", Scheme(nLocalVer));
            // With false, only the shipped copy exists, so DIR starts without a working copy.
            if (bWorkingCopy)
            {
                File.WriteAllText(Base + DIR + "UpdateScheme.xml", Scheme(nLocalVer));
            }
        }

        // a package made by PkgOperation; nameAndContent: name, text or byte[], ...
        public static byte[] Package(params object[] nameAndContent)
        {
            // A scratch folder unique to this call, deleted once the package bytes have been read
            // back.
            string dir = Path.Combine(Path.GetTempPath(), "calrivio-start-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            IPkgOperation pkg = PkgOperation.CreatePkgOperation();
            pkg.CreatePackage("", dir + "/p.mpk");
            // Arguments come in name/content pairs, so an odd count throws at i + 1; each content
            // is written to a file named by its index and added under its name, and content that
            // is neither string nor byte[] fails the cast.
            for (int i = 0; i < nameAndContent.Length; i += 2)
            {
                object content = nameAndContent[i + 1];
                File.WriteAllBytes(dir + "/" + i, content is string ? Encoding.UTF8.GetBytes((string)content) : (byte[])content);
                pkg.AddStream((string)nameAndContent[i], dir + "/" + i);
            }
            pkg.ClosePackage();
            pkg.Release();
            byte[] data = File.ReadAllBytes(dir + "/p.mpk");
            Directory.Delete(dir, true);
            return data;
        }

        // adds a version to szList: its package, with size and CRC32, is set up into %UPDATE_DIR%game/
        public void Publish(int nVer, byte[] package, string szAttrs = "", string szList = "version_list.xml")
        {
            // The CRC is taken over a temporary file because ComputeCRC32 is given a path.
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, package);
            string crc = HashHelper.ComputeCRC32(path);
            File.Delete(path);
            string list;
            m_lists.TryGetValue(szList, out list);
            // list is null on the first entry for a list, and += treats it as empty; Publish(3,
            // pkg) appends ver 3 with pkg.Length, its CRC, the URL Url + 3.mpk and a setup command
            // into %UPDATE_DIR%game/. The whole list is then re-served, so earlier versions stay
            // listed.
            m_lists[szList] = list += string.Format("<version ver=\"{0}\" file_size=\"{1}\" file_hash=\"{2}\" {3}><http url=\"{4}{0}.mpk\"/>"
                + "<execute command=\"setup %DOWNLOAD_DIR%{0}.mpk %UPDATE_DIR%game/\"/></version>", nVer, package.Length, crc, szAttrs, Url);
            Serve(nVer + ".mpk", package);
            Serve(szList, "<version_list>" + list + "</version_list>");
        }

        public void Serve(string path, object content)
        {
            lock (Files)
            {
                // Strings are stored as UTF-8; serving the same path again replaces the body for
                // later requests.
                Files[path] = content is string ? Encoding.UTF8.GetBytes((string)content) : (byte[])content;
            }
        }

        public void Start()
        {
            // Subscribes this host under "test" to event ids 1 and 2 from source type 26, and to
            // id 1 from the SHOW_CONFIRM_ERROR_MESSAGE source type; each delivery lands in
            // OnExecute.
            Engine = new CUpdateEngine();
            if (!Engine.Create())
            {
                throw new Exception("Create failed");
            }
            IEventEngine events = Engine.GetEventEngine();
            events.Subscibe(this, 1, 26, 0, "test");
            events.Subscibe(this, 2, 26, 0, "test");
            events.Subscibe(this, 1, (byte)UpdateMessageType.SHOW_CONFIRM_ERROR_MESSAGE, 0, "test");
        }

        // steps frames as the host does until the condition holds; false after the deadline
        public bool Pump(Func<bool> until, int nMs = 20000)
        {
            // Each pass runs coroutines, the engine's fixed step and the callback dispatch, then
            // drains pending messages into Shown before the condition is checked, so until() sees
            // the current Shown.
            DateTime end = DateTime.Now.AddMilliseconds(nMs);
            while (DateTime.Now < end)
            {
                CoroutineManager.Instance.Update();
                Engine.FixedUpdate();
                Singleton<CallbackDispatcher>.Instance.DispatchCallback(5);
                string msg;
                // An empty string marks the end of the queued messages.
                while ((msg = Engine.GetUpdateMsg()) != "")
                {
                    Shown.Add(msg);
                }
                if (until())
                {
                    return true;
                }
                Thread.Sleep(10);
            }
            return false;
        }

        public bool RunToEnd()
        {
            // Stops on success or on any error code other than _NO_ERROR, and returns false only
            // when 20 s pass with neither.
            return Pump(() => Engine.IsUpdateOK() || Engine.GetLastError() != C_ERROR_CODE._NO_ERROR);
        }

        public bool Requested(string path)
        {
            lock (Requests)
            {
                return Requests.Contains(path);
            }
        }

        /// <summary>
        /// The handle is closed and released before the list is returned.
        /// </summary>
        public static List<string> PackageFiles(string path)
        {
            IPkgOperation pkg = PkgOperation.CreatePkgOperation();
            pkg.OpenPackage(path);
            List<string> files = new List<string>(pkg.GetFileList());
            pkg.ClosePackage();
            pkg.Release();
            return files;
        }

        public void OnExecute(ushort wEventID, byte bSrcType, uint dwSrcID, object pContext)
        {
            // The context is cast to SUpdateMessage, so a context of another type throws here.
            Events.Add(wEventID + "," + bSrcType + "," + ((SUpdateMessage)pContext).Type);
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    // Blocks for the next request; each one gets its own thread, so a gated
                    // request does not hold up the others.
                    HttpListenerContext ctx = m_listener.GetContext();
                    new Thread(() =>
                    {
                        // AbsolutePath leaves out the query, and trimming the slash makes the path
                        // match the keys in Files.
                        string path = ctx.Request.Url.AbsolutePath.TrimStart('/');
                        lock (Requests)
                        {
                            Requests.Add(path);
                        }
                        if (path == GatePath)
                        {
                            // Waits at most 10 s, then answers normally even if Gate was never
                            // set.
                            Gate.Wait(10000);
                        }
                        byte[] body;
                        lock (Files)
                        {
                            Files.TryGetValue(path, out body);
                        }
                        // An unknown path gets 404 with no body.
                        ctx.Response.StatusCode = body == null ? 404 : 200;
                        if (body != null)
                        {
                            ctx.Response.ContentLength64 = body.Length;
                            ctx.Response.OutputStream.Write(body, 0, body.Length);
                        }
                        ctx.Response.Close();
                    }) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // the listener was closed
            }
        }

        public void Dispose()
        {
            // Set first so that any handler waiting on the gate can finish.
            Gate.Set();
            // The download engine is released before the update engine itself.
            if (Engine != null)
            {
                ((CDownloadEngine)Engine.GetDownloadEngine()).Release();
                Engine.Release();
            }
            m_listener.Close();
            // Removes DIR with everything downloaded or installed there, then the files in Base,
            // and reopens GameIni after its file is gone.
            Directory.Delete(Base + DIR, true);
            File.Delete(Base + "UpdateScheme.xml");
            File.Delete(Base + "GameIni.ini");
            File.Delete(Base + ResourceConfigManager.ASSET_BUNDLE_LIST_FILE);
            Singleton<GameIni>.Instance.Open();
            // Puts back the engine and trace backend captured at construction.
            Api.SetUpdateEngine(m_oldEngine);
            TRACE.m_cTrace = m_oldTrace;
        }
    }
}
