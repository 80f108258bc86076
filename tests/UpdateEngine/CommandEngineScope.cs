using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using calrivio.Common;
using calrivio.DownloadEngine;
using calrivio.FileSystem;
using calrivio.UpdateEngine;
using Xunit;

namespace calrivio.Tests.UpdateEngine
{
    /// <summary>
    /// An engine created as the host does, stepped until it has read its scheme (one project at
    /// version 1) and so registered the commands; its timers are not pumped, so no flow runs.
    /// Collects the messages to the player. Dispose puts back the engine, trace backend and scheme.
    /// </summary>
    internal sealed class CommandEngineScope : IDisposable, IEventExecuteSink
    {
        public CUpdateEngine m_engine = new CUpdateEngine();
        public List<SUpdateMessage> m_messages = new List<SUpdateMessage>();
        public string m_dir = Path.Combine(Path.GetTempPath(), "ue7_" + Guid.NewGuid().ToString("N"));
        private object m_oldEngine = Api.GetUpdateEngine();
        private TRACE.CTraceImp m_oldTrace;
        private string m_scheme = Api.GetWorkDir() + "/" + UpdateDef.UPDATE_SCHEME_FILE + ".xml";
        private string m_oldScheme;

        public CommandEngineScope()
        {
            TestEnv.Init();
            m_oldTrace = TRACE.m_cTrace;
            m_oldScheme = File.Exists(m_scheme) ? File.ReadAllText(m_scheme) : null;
            File.WriteAllText(m_scheme, "<update_scheme><project name=\"game\"><remote_version url=\"http://127.0.0.1:1/\"/>" +
                                        "<local_version ver=\"1\"/><temp_dir dir=\"dl/\"/></project></update_scheme>");
            Directory.CreateDirectory(m_dir);
            try
            {
                Assert.True(m_engine.Create());
                Pump(() => m_engine.GetInitFinish() && CommandFactory.Instance.GetCommandList().ContainsKey("help"));
                m_engine.GetEventEngine().Subscibe(this, (ushort)Net_Event_MsgId.Net_MsgID_Client_R, (byte)UltNetUpdateEvent.MessageUpdate, 0, "test");
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public void OnExecute(ushort wEventID, byte bSrcType, uint dwSrcID, object pContext)
        {
            m_messages.Add((SUpdateMessage)pContext);
        }

        // steps the coroutines frame by frame, as the host does, until done() (10 s at most)
        public static void Pump(Func<bool> done)
        {
            int limit = Environment.TickCount + 10000;
            while (!done() && Environment.TickCount < limit)
            {
                CoroutineManager.Instance.Update();
                Thread.Sleep(1);
            }
            Assert.True(done());
        }

        // a command made by the factory from its line, parsed and executed
        public static ICommand Run(string line, bool expected = true)
        {
            ICommand cmd = CommandFactory.Instance.CreateCommand(line);
            Assert.True(cmd.Parse(line), line + ": " + cmd.GetError());
            Assert.True(expected == cmd.Execute(), line + ": " + cmd.GetError());
            return cmd;
        }

        // a package of the given files (name, text, name, text ...) in the scratch folder
        public string Package(string name, params string[] files)
        {
            string src = m_dir + "/" + name + ".src/";
            for (int i = 0; i < files.Length; i += 2)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(src + files[i]));
                File.WriteAllText(src + files[i], files[i + 1]);
            }
            PackDir(src, m_dir + "/" + name);
            Directory.Delete(src, true);
            return m_dir + "/" + name;
        }

        public static void PackDir(string src, string file)
        {
            IPkgOperation op = PkgOperation.CreatePkgOperation();
            Assert.True(op.CreatePackage(src, file));
            op.ClosePackage();
        }

        // "name=text,..." of a package's entries, sorted; removed ones stay listed until it is cleaned
        public static string Entries(string file)
        {
            IPkgOperation op = PkgOperation.CreatePkgOperation();
            Assert.True(op.OpenPackage(file));
            List<string> entries = new List<string>();
            foreach (string name in op.GetFileList())
            {
                CStream stream = op.OpenStream(name);
                if (name != EMPkgStruct_Def.PKG_LIST_FILE_NAME && stream != null && stream.Open())
                {
                    byte[] data = new byte[stream.Length];
                    stream.Read(data, 0, data.Length);
                    entries.Add(name + "=" + System.Text.Encoding.UTF8.GetString(data));
                }
            }
            op.ClosePackage();
            entries.Sort(StringComparer.Ordinal);
            return string.Join(",", entries);
        }

        public void Dispose()
        {
            m_engine.Release();
            ((CDownloadEngine)m_engine.GetDownloadEngine()).Release();
            Api.SetUpdateEngine(m_oldEngine);
            TRACE.m_cTrace = m_oldTrace;
            File.Delete(m_scheme);
            if (m_oldScheme != null)
            {
                File.WriteAllText(m_scheme, m_oldScheme);
            }
            Directory.Delete(m_dir, true);
        }
    }
}
