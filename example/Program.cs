/*
 * Runs the update client, or with "make-server DIR" builds the server files instead. The client
 * creates a CUpdateEngine, subscribes to its UI message events and then steps coroutines, engine
 * timers and async IO callbacks every 25 ms. It stops when the update succeeds, when the engine
 * reports an error or when two minutes pass. Confirmation requests arrive in OnExecute and are
 * applied from the frame loop once the engine reaches its confirm flow. Update messages and
 * changed progress go to Output, which keeps the real console while Console output is discarded.
 */
using System;
using System.IO;
using System.Threading;
using calrivio;
using calrivio.Common;
using calrivio.FileSystem;
using calrivio.UpdateEngine;

namespace calrivio.Example
{
    /// <summary>
    /// 宿主程序：创建更新引擎，每帧推进它，显示它的消息和进度。
    /// 更新完成（IsUpdateOK）时退出码为0，引擎报告错误或超时时为1。
    /// "make-server DIR" 用项目的PkgOperation做出更新服务器提供的文件（见ServerFiles）
    /// </summary>
    public class Program : IEventExecuteSink
    {
        private const int FRAME_MS = 25;
        private const int TIMEOUT_MS = 120 * 1000;

        // 收到确认提示后，等确认流程开始时确认（界面上点了确定）
        private bool m_bConfirm = false;

        // 程序自己的输出；TRACE的输出只进日志文件（User/updatelog.html）
        public static TextWriter Output;

        public static int Main(string[] args)
        {
            // Output must take the real console before SetOut replaces it, or the program's own
            // lines would go to the null writer too.
            Output = Console.Out;
            Console.SetOut(TextWriter.Null);
            if (args.Length >= 2 && args[0] == "make-server")
            {
                return ServerFiles.Make(args[1]);
            }
            return new Program().Run();
        }

        private int Run()
        {
            // 客户端在自己的目录里运行：按原样使用%UPDATE_DIR%路径的命令相对当前目录
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            Api.Init();
            CUpdateEngine engine = new CUpdateEngine();
            Api.SetUpdateEngine(engine);
            if (!engine.Create())
            {
                Output.WriteLine("engine Create failed");
                return 1;
            }

            IEventEngine eventEngine = engine.GetEventEngine();
            eventEngine.Subscibe(this, (ushort)Net_Event_MsgId.Net_MsgID_Client_R, (byte)UltNetUpdateEvent.MessageUpdate, 0, "example");
            eventEngine.Subscibe(this, 2, (byte)UltNetUpdateEvent.MessageUpdate, 0, "example");
            eventEngine.Subscibe(this, 1, (byte)UpdateMessageType.SHOW_CONFIRM_ERROR_MESSAGE, 0, "example");

            // Starting at -1 makes the first frame print progress for any value other than -1;
            // after that, only changes are printed.
            int nProgress = -1;
            DateTime end = DateTime.Now.AddMilliseconds(TIMEOUT_MS);
            while (!engine.IsUpdateOK() && engine.GetLastError() == C_ERROR_CODE._NO_ERROR && DateTime.Now < end)
            {
                // 宿主每帧做的事：协程、引擎的定时器、异步IO的回调
                CoroutineManager.Instance.Update();
                engine.FixedUpdate();
                Singleton<CallbackDispatcher>.Instance.DispatchCallback(5);

                // The confirm request can arrive before the confirm flow is running, so it waits
                // in m_bConfirm and is used only when that flow is current.
                if (m_bConfirm && engine.GetCurrentFlow() is UpdateFlow_CheckConfirm)
                {
                    m_bConfirm = false;
                    engine.SetCheckConfirmFlag();
                }

                PrintMessages(engine);
                if (engine.GetTotalProgress() != nProgress)
                {
                    nProgress = engine.GetTotalProgress();
                    Output.WriteLine(string.Format("[progress {0}% of {1} bytes]", nProgress, engine.GetTotalBytesNeedDownload()));
                }
                Thread.Sleep(FRAME_MS);
            }
            // Drains messages produced during the last frame, which the loop did not reach before
            // exiting.
            PrintMessages(engine);

            bool bOK = engine.IsUpdateOK();
            if (bOK)
            {
                Output.WriteLine("update OK, local version " + engine.GetLocalVersion());
            }
            else
            {
                // The loop ended without success, so if no error is set, the deadline is the only
                // exit left, and the failure is reported as a timeout.
                Output.WriteLine("update failed: " + (engine.GetLastError() != C_ERROR_CODE._NO_ERROR ? engine.GetLastErrorMsg() : "timeout"));
            }
            engine.Release();
            return bOK ? 0 : 1;
        }

        private static void PrintMessages(CUpdateEngine engine)
        {
            string szMsg;
            // Each call returns one queued message, and an empty string ends the drain.
            while ((szMsg = engine.GetUpdateMsg()) != "")
            {
                Output.WriteLine(szMsg);
            }
        }

        // 引擎发给界面的消息
        public void OnExecute(ushort wEventID, byte bSrcType, uint dwSrcID, object pContext)
        {
            // pContext is cast directly, so every subscribed event must carry an SUpdateMessage.
            SUpdateMessage msg = (SUpdateMessage)pContext;
            Output.WriteLine(string.Format("[message {0},{1} {2}] {3}", wEventID, bSrcType, msg.Type, msg.szMessage));
            if (msg.Type == EMMessageType.MBT_OK)
            {
                m_bConfirm = true;
            }
        }
    }
}
