/*
 * Implements a small command language for the update process. Subclasses declare their parameters
 * in their constructors. Parse splits one line of text into segments and matches them against
 * those declarations. Execute then reads the stored values through the Get*Param helpers and acts
 * on the update scheme, the config files, resource packages, files on disk, or the event and flow
 * engines. Parse must come first, because the getters return whatever Parse stored. Positional
 * parameters are declared with an empty key and become unnamed0, unnamed1, … in declaration order,
 * which is also the order Parse fills them.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Collections.Generic;
using System.Diagnostics;
using calrivio.Common;
using calrivio.FileSystem;

/// file	UpdateEngine.cs
/// brief	自动更新前置的功能模块

namespace calrivio.UpdateEngine
{
    /// <summary>
    /// Base of every command class below. It owns the parameter table that Parse fills and the
    /// protected getters read, and it builds the help text lazily.
    /// </summary>
    public class Command : ICommand
    {
        /// <summary>
        /// Declared parameters, keyed by their -key name or, for positional ones, by unnamedN.
        /// Parse marks entries as selected and stores their values; Release empties the table.
        /// </summary>
        Dictionary<string, Parameter> m_Params;
        string m_Name;                              ///< 命令名
        /// <summary>
        /// Besides errors, the message commands store the shown text here. GetError returns
        /// whatever was written last.
        /// </summary>
        protected string m_Output;                  ///< Error信息
        /// <summary>
        /// Built on the first GetCommandFormat call and then reused, so parameters declared after
        /// that call never appear in it.
        /// </summary>
        string m_Format;                            ///< 命令格式
        string m_Desc;                              ///< 命令简述
        /// <summary>
        /// Cached in the same way as m_Format, and it embeds that format string.
        /// </summary>
        string m_Detail;                            ///< 命令详述
        /// <summary>
        /// Counter for empty-key declarations: the next one is stored as
        /// unnamed{m_nUnnamedParamNum}, shared by string and int declarations alike.
        /// </summary>
        int m_nUnnamedParamNum;                     ///< 无名参数数量

        public string GetCommandName()
        {
            return m_Name;
        }

        /// <summary>
        /// Builds a usage line: the name, then each parameter in [ ] when optional or ( ) when
        /// required. Named ones get -key, and every non-switch gets its description as the value
        /// placeholder. For example, a required positional non-switch parameter described as file
        /// adds "(file) ", while an optional named switch v adds "[-v ] ".
        /// </summary>
        public string GetCommandFormat()
        {
            if (!String.IsNullOrEmpty(m_Format))
            {
                return m_Format;
            }
            m_Format = m_Name;
            m_Format += ' ';

            foreach (KeyValuePair<string, Parameter> Pair in m_Params)
            {
                Parameter Para = Pair.Value;
                string Key = Pair.Key;
                m_Format += Para.m_IsOption ? '[' : '(';
                // IndexOf returning 0 means the key starts with unnamed, i.e. a positional slot,
                // which is shown without a -key prefix.
                if (0 != Key.IndexOf("unnamed"))
                {
                    m_Format += '-';
                    m_Format += Key;
                    m_Format += ' ';
                }

                //是开关选项则值部分为空
                if (Parameter.TYPE.OPTION != Para.m_Type)
                {
                    m_Format += Para.m_Desc;
                }

                m_Format += Para.m_IsOption ? ']' : ')';
                m_Format += ' ';
            }

            return m_Format;
        }

        public string GetCommandDesc()
        {
            return m_Desc;
        }

        /// <summary>
        /// Concatenates the description, the usage line, and one row per parameter:
        /// "-name(Optional|Must)", two tabs, then the detail text. Positional rows show the
        /// description instead of the unnamedN key.
        /// </summary>
        public string GetCommandDescDetail()
        {
            if (!String.IsNullOrEmpty(m_Detail))
            {
                return m_Detail;
            }

            m_Detail = m_Desc;
            m_Detail += "\r\n";
            m_Detail += "\r\n";
            m_Detail += GetCommandFormat();
            m_Detail += "\r\n";
            m_Detail += "\r\n";

            foreach (KeyValuePair<string, Parameter> Pair in m_Params)
            {
                Parameter Para = Pair.Value;
                string Key = Pair.Key;
                m_Detail += '-';
                m_Detail += (0 == Key.IndexOf("unnamed")) ? Para.m_Desc : Key;
                m_Detail += Para.m_IsOption ? "(Optional)" : "(Must)";
                m_Detail += "\t\t";
                m_Detail += Para.m_Detail;
                m_Detail += "\r\n";
            }

            return m_Detail;
        }

        /// <summary>
        /// Matches one command line against the declarations. The first segment is compared with
        /// m_Name over m_Name.Length characters and then dropped. A -key segment on a switch only
        /// marks it selected; on any other kind, the next segment becomes its value. A segment
        /// without '-' goes to the next unnamedN slot. For example, setvar root "c:/a b" stores
        /// root in unnamed0 and c:/a b in unnamed1. Returns false, with m_Output set, on an unknown
        /// key, a surplus positional value, a value starting with '-', a bad integer or a missing
        /// required parameter.
        /// </summary>
        public bool Parse(string cmd_str)
        {
            int begin_segment = 0;
            int segment_len = 0;
            // The appended '\0' is the terminator GetNextSegment scans for; without it the scan
            // would index past the end and throw. Anything after a '\r' or '\n' is never reached.
            cmd_str += '\0';

            // cmd holds the unconsumed rest. GetNextSegment always scans from index 0, so every
            // handled segment is cut off the front. While cmd still equals the full input, the
            // segment found is the command name.
            string cmd = cmd_str;
            // Non-null while a named or positional parameter is still waiting for its value
            // segment.
            Parameter Param = null;
            // Counts the positional values seen so far, so the Nth one is looked up as unnamedN.
            int nUnnamedNum = 0;
            while (GetNextSegment(cmd, ref begin_segment, ref segment_len))
            {
                if (cmd == cmd_str)
                {
                    //命令名不对或带过多的-
                    if (0 != String.Compare(cmd.Substring(begin_segment), 0, m_Name, 0, m_Name.Length))
                    {
                        return false;
                    }
                    //丢弃命令名和紧接着的空白符
                    cmd = cmd.Substring(begin_segment + segment_len);
                    continue;
                }

                // For a switch, the -key segment only sets m_Selected. Param stays null, so the
                // value block below is skipped and just the key segment is dropped.
                if (null == Param)
                {
                    //有分割符的才具名的
                    if (cmd[begin_segment] == '-')
                    {
                        // A lone '-' carries no key.
                        if (segment_len <= 1)
                        {
                            m_Output = "Invalid parameter in ^";
                            m_Output = cmd.Substring(begin_segment);
                            return false;
                        }

                        //丢弃分隔符，得前一参数的Key
                        string key = cmd.Substring(begin_segment + 1);
                        // Keeps the segment_len-1 characters after '-', so "-ver 3" gives the key
                        // ver.
                        key = new string(key.ToCharArray(), 0, segment_len - 1);
                        if (!m_Params.ContainsKey(key))
                        {
                            m_Output = "Invalid parameter in ^";
                            m_Output = cmd.Substring(begin_segment);
                            return false;
                        }

                        //无名参数//参数吸收后面的子串拼凑成字符串
                        m_Params[key].m_Selected = true;
                        //非开关选项
                        if (Parameter.TYPE.OPTION != m_Params[key].m_Type)
                        {
                            // The key segment is dropped here and the loop continues, so the
                            // following segment reaches the value block with this Param.
                            Param = m_Params[key];
                            //丢弃命令名和紧接着的空白符
                            cmd = cmd.Substring(begin_segment + segment_len);
                            continue;
                        }
                    }
                    else
                    {
                        //无名参数.这些参数必须连在命令后面，并且只能有一个
                        string unnamed = string.Format("unnamed{0:D}", nUnnamedNum++);

                        // More positional values than declared slots fail here. For example, a
                        // third value for setvar looks up unnamed2, which setvar never declares.
                        if (!m_Params.ContainsKey(unnamed))
                        {
                            m_Output = "Invalid parameter in ^";
                            m_Output = cmd.Substring(begin_segment);
                            return false;
                        }

                        Parameter UnnamedParam = m_Params[unnamed];
                        UnnamedParam.m_Selected = true;
                        // A positional slot can't be a switch, since a switch has no value segment
                        // to receive.
                        if (Parameter.TYPE.OPTION == UnnamedParam.m_Type)
                        {
                            //开关选项
                            m_Output = "Invalid parameter in ^";
                            m_Output = cmd.Substring(begin_segment);
                            return false;
                        }

                        Param = UnnamedParam;
                    }
                }

                //开始将当前子串或从前到后的连续字串赋给Param
                if (null != Param)
                {
                    // Reached with the same segment for a positional value, or with the segment
                    // after -key for a named one. A value beginning with '-' is refused, so "-a
                    // -b" fails and a value such as -5 can't be supplied.
                    if (cmd[begin_segment] == '-')
                    {
                        m_Output = "Invalid parameter in ^";
                        m_Output = cmd.Substring(begin_segment);
                        return false;
                    }
                    else if (Param.m_Type == Parameter.TYPE.INT)
                    {
                        // Only the text up to the first space is converted. Non-numeric text is
                        // rejected like any other malformed parameter.
                        string value = cmd.Substring(begin_segment);
                        string[] arr = value.Split(new char[] { ' ' });
                        if (!int.TryParse(arr[0], out Param.m_nValue))
                        {
                            m_Output = "Invalid parameter in ^" + value;
                            return false;
                        }
                        // Clearing Param makes the next segment count as a new key or positional
                        // value.
                        Param = null;
                    }
                    else if (Param.m_Type == Parameter.TYPE.STRING)
                    {
                        Param.m_strValue = string.Empty;
                        string value = cmd.Substring(begin_segment);
                        // Takes exactly the segment, so a quoted value keeps its inner spaces but
                        // not the quotes around it.
                        Param.m_strValue = new string(value.ToCharArray(), 0, segment_len);
                        Param = null;
                    }
                    else
                    {
                        // No other parameter type can take a text value here.
                        m_Output = "Invalid parameter in ^";
                        m_Output = m_Output + cmd + begin_segment;
                        return false;
                    }
                }

                //丢弃已处理的参数值字串和紧接着的空白符
                cmd = cmd.Substring(begin_segment + segment_len);
                // A quoted value's closing quote goes with its segment.
                if (cmd[0] == '"')
                    cmd = cmd.Substring(1);
            }

            //不定参必须全部到齐
            foreach (KeyValuePair<string, Parameter> Pair in m_Params)
            {
                // Every required parameter must have been seen. A named parameter given as -key at
                // the very end, with no value after it, is still selected and keeps its earlier
                // value. Parse doesn't reset m_Selected, so on a reused instance an earlier
                // Parse's selections still count.
                if (false == Pair.Value.m_IsOption && false == Pair.Value.m_Selected)
                {
                    m_Output = "Parameter not enough!";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Subclasses override this and read their values after a successful Parse; the base only
        /// reports that nothing is implemented.
        /// </summary>
        public virtual bool Execute()
        {
            m_Output = "Executed an unimplemented command!";

            return false;
        }

        public string GetError()
        {
            return m_Output;
        }

        /// <summary>
        /// After this every key lookup fails, so the getters return false and any parameter in a
        /// later Parse is rejected as unknown.
        /// </summary>
        public void Release()
        {
            m_Params.Clear();
        }

        /// <summary>
        /// Subclasses return a new instance of themselves, so each run gets its own parameter
        /// state; the base has nothing to return.
        /// </summary>
        public virtual ICommand Clone()
        {
            return null;
        }

        /// <summary>
        /// The table starts empty. Subclass constructors declare parameters next, and their call
        /// order fixes the unnamedN numbering.
        /// </summary>
        public Command(string name, string desc)
        {
            m_Name = name;
            m_Desc = desc;
            m_nUnnamedParamNum = 0;
            m_Params = new Dictionary<string, Parameter>();
        }

        #region protected function

        //申明无名参数参数.无名参数的key申明成""或返回eUpdate_SUCCESS.
        protected bool DeclareStrParam(string key, string defval, bool bOption, string desc, string detail)
        {
            Parameter Param = new Parameter(defval);
            Param.m_IsOption = bOption;
            Param.m_Desc = desc;
            Param.m_Detail = detail;
            string szKey = key;

            // A null or empty key makes a positional slot named unnamed0, unnamed1, … in
            // declaration order.
            if (String.IsNullOrEmpty(key))
            {
                szKey = string.Format("unnamed{0:D}", m_nUnnamedParamNum++);
            }

            // A repeated key replaces the earlier entry through the indexer; the method returns
            // true in every case.
            m_Params[szKey] = Param;

            return true;
        }

        /// <summary>
        /// Same as DeclareStrParam but with an int default. The unnamed counter is shared, so in
        /// Command_Message the string message is unnamed0 and the int continue flag is unnamed1.
        /// </summary>
        protected bool DeclareIntParam(string key, int defval, bool bOption, string desc, string detail)
        {
            Parameter Param = new Parameter(defval);
            Param.m_IsOption = bOption;
            Param.m_Desc = desc;
            Param.m_Detail = detail;
            string szKey = key;

            if (String.IsNullOrEmpty(key))
            {
                szKey = string.Format("unnamed{0:D}", m_nUnnamedParamNum++);
            }

            m_Params[szKey] = Param;

            return true;
        }

        /// <summary>
        /// Returns false, leaving value untouched, when the key is unknown or the parameter isn't
        /// an integer. Otherwise it copies whatever the parameter holds: the parsed value, or its
        /// earlier value if Parse never set one.
        /// </summary>
        protected bool GetIntParam(string key, ref int value)
        {
            Parameter Param = null;
            if (!m_Params.TryGetValue(key, out Param))
            {
                return false;
            }

            if (Param.m_Type != Parameter.TYPE.INT)
            {
                return false;
            }

            value = Param.m_nValue;

            return true;
        }

        /// <summary>
        /// Same lookup and type check as GetIntParam, for string parameters.
        /// </summary>
        protected bool GetStrParam(string key, ref string value)
        {
            Parameter Param = null;
            if (!m_Params.TryGetValue(key, out Param))
            {
                return false;
            }

            if (Param.m_Type != Parameter.TYPE.STRING)
            {
                return false;
            }

            value = Param.m_strValue;

            return true;
        }

        /// <summary>
        /// True only for a declared switch that Parse marked selected; unknown keys and value
        /// parameters give false.
        /// </summary>
        protected bool IsOptionOpen(string key)
        {
            Parameter Param = null;
            if (!m_Params.TryGetValue(key, out Param))
            {
                return false;
            }

            if (Parameter.TYPE.OPTION != Param.m_Type)
            {
                return false;
            }

            return Param.m_Selected;
        }

        #endregion


        #region private function

        /// <summary>
        /// Finds the first segment in cmd, scanning from index 0 up to the first '\0', '\r' or
        /// '\n'; cmd must contain one of these. Leading spaces and tabs are skipped, whitespace
        /// inside double quotes is kept, and quote characters toggle quoting without being counted.
        /// For example, "  -f x\0" gives begin_segment 2 and segment_len 2. Returns false, with
        /// begin_segment -1, when only whitespace is left.
        /// </summary>
        protected bool GetNextSegment(string cmd, ref int begin_segment, ref int segment_len)
        {
            begin_segment = -1;
            segment_len = 0;
            bool open_quotes = false;

            for (int i = 0; cmd[i] != '\0' && cmd[i] != '\r' && cmd[i] != '\n'; ++i)
            {
                if (cmd[i] == '"')
                {
                    open_quotes = !open_quotes;
                    continue;
                }
                if (!open_quotes && (cmd[i] == ' ' || cmd[i] == '\t'))
                {
                    //也有可能是下一个参数的前面空白
                    if (segment_len > 0)
                    {
                        break;
                    }
                    continue;
                }

                // The first non-separator character opens the segment, and each later one
                // lengthens it.
                if (0 == segment_len)
                {
                    begin_segment = i;
                    segment_len = 1;
                }
                else
                {
                    segment_len++;
                }
            }

            return segment_len > 0;
        }

        private bool GetTokenByName(object hToken, string lpName)
        {
            return true;
        }

        protected bool RunProcess(string szAppName, string szParams, string szCurDir)
        {
           return true;
        }

        /// <summary>
        /// Expands scheme variables in path in place through the UpdateScheme singleton; the
        /// commands below apply it to their path arguments.
        /// </summary>
        protected void FilloutPath(ref string path)
        {
            Singleton<UpdateScheme>.Instance.ReplaceVariables(ref path);
        }

        #endregion
    }

    /// brief	进程管理命令
    public class Command_Run : Command
    {
        /// brief	进程引擎
        UpdateFlow_Execute m_hProcess;

        /// <summary>
        /// Declares the required executable path as unnamed0 and two optional positional arguments
        /// as unnamed1 and unnamed2. "run game.exe a b" fills all three, while "run game.exe -x"
        /// fails on the unknown key x.
        /// </summary>
        public Command_Run()
            : base("run", Api._GT("运行程序"))
        {
            m_hProcess = null;
            DeclareStrParam("", "", false, "file", Api._GT("可执行文件路径."));
            DeclareStrParam("", "", true, "param", Api._GT("参数."));
            DeclareStrParam("", "", true, "param1", Api._GT("参数1."));
        }

        //for 进程关联。目前不需要，因为游戏目前是同步启动的
        public object GetProcessHandle()
        {
            return m_hProcess;
        }

        /// <summary>
        /// The clone has no process handle; SetProcessHandle has to be called on it again.
        /// </summary>
        public override ICommand Clone()
        {
            return new Command_Run();
        }

        //使用 SetProcessHandle注入启动的进程。
        public void SetProcessHandle(UpdateFlow_Execute Handle)
        {
            m_hProcess = Handle;
        }

        public override bool Execute()
        {
            return DoStart();
        }

        /// <summary>
        /// Only checks that unnamed0 can be read as a string before signalling the injected flow;
        /// without a handle it just returns true.
        /// </summary>
        private bool DoStart()
        {
            string szAppName = string.Empty;
            if (!GetStrParam("unnamed0", ref szAppName))
            {
                Help_Update.ErrorLn("Command_Run unnamed0 Error");
                return false;
            }

            // Starting is handed to the injected flow, so an execute list goes on. A callback list
            // sets no flow.
            if (m_hProcess != null)
                m_hProcess.OnEvent(null);

            return true;
        }
    }

    /// brief	进程管理命令
    public class Command_Exec : Command
    {

        UpdateFlow_Execute m_hProcess;

        /// <summary>
        /// Same parameters and flow signalling as Command_Run under the name exec. m_hProcess stays
        /// null until SetProcessHandle is called, and Clone doesn't carry it over.
        /// </summary>
        public Command_Exec()
            : base("exec", Api._GT("运行程序"))
        {
            DeclareStrParam("", "", false, "file", Api._GT("可执行文件路径."));
            DeclareStrParam("", "", true, "param", Api._GT("参数."));
            DeclareStrParam("", "", true, "param1", Api._GT("参数1."));
        }

        //for 进程关联。目前不需要，因为游戏目前是同步启动的
        public object GetProcessHandle()
        {
            return m_hProcess;
        }

        public override ICommand Clone()
        {
            return new Command_Exec();
        }

        //使用 SetProcessHandle注入启动的进程。
        public void SetProcessHandle(UpdateFlow_Execute Handle)
        {
            m_hProcess = Handle;
        }

        public override bool Execute()
        {
            return DoStart();
        }

        private bool DoStart()
        {
            string szAppName = string.Empty;
            if (!GetStrParam("unnamed0", ref szAppName))
            {
                Help_Update.ErrorLn("Command_Exec unnamed0 Error");
                return false;
            }

            if (m_hProcess != null)
                m_hProcess.OnEvent(null);

            return true;
        }
    }

    /// brief 保存自动更新配置
    public class Command_SaveScheme : Command
    {
        public Command_SaveScheme()
            : base("save_scheme", Api._GT("保存配置"))
        {
        }

        public override ICommand Clone()
        {
            return new Command_SaveScheme();
        }

        /// <summary>
        /// Persists the UpdateScheme singleton. On failure, a localized message is left in m_Output
        /// for GetError.
        /// </summary>
        public override bool Execute()
        {
            if (!Singleton<UpdateScheme>.Instance.Save())
            {
                m_Output = Api._GT("存储配置脚本失败!");
                return false;
            }

            return true;
        }
    }

    /// 设置当前路径
    public class Command_SetCurDir : Command
    {
        public Command_SetCurDir()
            : base("SetCurrentDir", Api._GT("设置当前路径"))
        {
            DeclareStrParam("", "", false, "path", Api._GT("路径."));
        }

        public override ICommand Clone()
        {
            return new Command_SetCurDir();
        }

        public override bool Execute()
        {
            string szPath = string.Empty;
            if (!GetStrParam("unnamed0", ref szPath))
            {
                Help_Update.ErrorLn("Command_SetCurDir unnamed0 Error");
                return false;
            }

            // The expanded path is only computed here; no directory is set with it.
            FilloutPath(ref szPath);

            return true;
        }
    }

    //退出进程
    public class Command_Exit : Command
    {
        public Command_Exit()
            : base("exit", Api._GT("退出进程"))
        {
        }

        public override ICommand Clone()
        {
            return new Command_Exit();
        }

        /// <summary>
        /// Ends nothing itself. It fires an EMMessageType_ReStart update message with a localized
        /// prompt through the event engine and then returns true.
        /// </summary>
        public override bool Execute()
        {
            SUpdateMessage msg = default(SUpdateMessage);
            msg.Type = EMMessageType.EMMessageType_ReStart;
            msg.szMessage = Api._GT("游戏更新完成请重新登录游戏");
            TRACE.TraceLn("Command_Exit: Execute   EMMessageType_ReStart");
            Help_Update.GetEventEngine().FireExecute((ushort)Net_Event_MsgId.Net_MsgID_Client_R, (byte)UltNetUpdateEvent.MessageUpdate, 0, msg);
            return true;
        }
    }

    /// 检查互斥体是不是已经存在
    public class Command_Mutex : Command
    {
        public Command_Mutex()
            : base("mutex", Api._GT("检查互斥体"))
        {
            DeclareStrParam("", "", false, "name", Api._GT("互斥体名称."));
        }

        public override ICommand Clone()
        {
            return new Command_Mutex();
        }

        public override bool Execute()
        {
            return true;
        }
    }

    /// brief	检查是否是唯一实例
    public class Command_CheckSingleton : Command
    {
        public Command_CheckSingleton()
            : base("check_singleton", Api._GT("检查唯一实例"))
        {
            DeclareStrParam("", "", false, "name", Api._GT("进程名"));
        }

        public override ICommand Clone()
        {
            return new Command_CheckSingleton();
        }

        int check_instance_singleton(string exename)
        {
            return 0;
        }

        /// 关闭当前实例的其他进程
	    int close_other_instance(string exename)
        {
            return 0;
        }

        public override bool Execute()
        {
            return true;
        }
    }

    /// brief	弹出消息框
    public class Command_Message : Command
    {
        /// <summary>
        /// Slots: unnamed0 is the text, unnamed1 continue and unnamed2 quit are required ints, then
        /// unnamed3 loc and unnamed4 url are optional. Because slots fill in order, a url can only
        /// be given after a loc value.
        /// </summary>
        public Command_Message()
            : base("message", Api._GT("输出信息"))
        {
            DeclareStrParam("", "", false, "msg", Api._GT("信息内容."));
            DeclareIntParam("", 1, false, "continue", Api._GT("是否继续执行."));
            DeclareIntParam("", 1, false, "quit", Api._GT("是否关闭游戏."));
            DeclareIntParam("", 1, true, "loc", Api._GT("是否本地获取URL"));
            DeclareStrParam("", "", true, "url", "URL.");
        }

        public override ICommand Clone()
        {
            return new Command_Message();
        }

        /// <summary>
        /// Fires the text as a message event, then queues an UpdateFlow_CheckConfirm and advances
        /// the engine to its next flow. bQuit and bLoc are true only for the value 1, so quit 2
        /// counts as false. The text is also left in m_Output.
        /// </summary>
        public override bool Execute()
        {
            String szMessage = string.Empty;
            String szUrl = string.Empty;
            int iIsQuit = 0;
            int iIsContinue = 1;
            int iLoc = 0;

            if (!GetStrParam("unnamed0", ref szMessage))
            {
                Help_Update.ErrorLn("Command_Message unnamed0 Error");
                return false;
            }

            if (!GetIntParam("unnamed1", ref iIsContinue))
            {
                Help_Update.ErrorLn("Command_Message unnamed1 Error");
                return false;
            }

            if (!GetIntParam("unnamed2", ref iIsQuit))
            {
                Help_Update.ErrorLn("Command_Message unnamed2 Error");
                return false;
            }

            // Optional values: a failed read leaves iLoc at 0 and szUrl empty.
            GetIntParam("unnamed3", ref iLoc);
            GetStrParam("unnamed4", ref szUrl);

            SUpdateMessage msg = default(SUpdateMessage);
            msg.Type = EMMessageType.EMMessageType_Message;
            msg.szMessage = szMessage;
            msg.szUrl = szUrl;
            msg.bQuit = (1 == iIsQuit) ? true : false;
            msg.bLoc = (1 == iLoc) ? true : false;
            Help_Update.GetEventEngine().FireExecute((ushort)Net_Event_MsgId.Net_MsgID_Client_R, (byte)UltNetUpdateEvent.MessageUpdate, 0, msg);

            Help_Update.GetUpdateEngine().AddFlow(new UpdateFlow_CheckConfirm(0, true));
            Help_Update.GetUpdateEngine().NextFlow();

            m_Output = szMessage;

            return true;
        }
    }

    /// brief	弹出消息框
    public class Command_MessageEx : Command
    {
        /// <summary>
        /// Like message, but all slots are required and an extra int, unnamed5, sets a version
        /// bound.
        /// </summary>
        public Command_MessageEx()
            : base("messageex", Api._GT("输出信息"))
        {
            DeclareStrParam("", "", false, "msg", Api._GT("信息内容."));
            DeclareIntParam("", 1, false, "continue", Api._GT("是否继续执行."));
            DeclareIntParam("", 1, false, "quit", Api._GT("是否关闭游戏."));
            DeclareIntParam("", 1, false, "loc", Api._GT("是否本地获取URL"));
            DeclareStrParam("", "", false, "url", "URL.");
            DeclareIntParam("", 1, false, "ver", Api._GT("小于这个版本才执行"));
        }

        public override ICommand Clone()
        {
            return new Command_MessageEx();
        }

        public override bool Execute()
        {
            String szMessage = string.Empty;
            String szUrl = string.Empty;
            int iIsQuit = 0;
            int iIsContinue = 1;
            int iLoc = 0;
            int iVer = 0;

            if (!GetStrParam("unnamed0", ref szMessage))
            {
                Help_Update.ErrorLn("Command_Message unnamed0 Error");
                return false;
            }

            if (!GetIntParam("unnamed1", ref iIsContinue))
            {
                Help_Update.ErrorLn("Command_Message unnamed1 Error");
                return false;
            }

            if (!GetIntParam("unnamed2", ref iIsQuit))
            {
                Help_Update.ErrorLn("Command_Message unnamed2 Error");
                return false;
            }

            GetIntParam("unnamed3", ref iLoc);
            GetStrParam("unnamed4", ref szUrl);
            GetIntParam("unnamed5", ref iVer);

            // The prompt appears only while the scheme version is below ver. With scheme version
            // 5, ver 6 shows it, while ver 5 returns true without any message.
            int iUpdateSchemeVer = Singleton<UpdateScheme>.Instance.GetUpdateSchemeVer(true);
            if (iUpdateSchemeVer >= iVer)
            {
                //超过版本就不弹框要求更新了
                return true;
            }

            SUpdateMessage msg = default(SUpdateMessage);
            msg.Type = EMMessageType.EMMessageType_Message;
            msg.szMessage = szMessage;
            msg.szUrl = szUrl;
            msg.bQuit = (1 == iIsQuit) ? true : false;
            msg.bLoc = (1 == iLoc) ? true : false;
            Help_Update.GetEventEngine().FireExecute((ushort)Net_Event_MsgId.Net_MsgID_Client_R, (byte)UltNetUpdateEvent.MessageUpdate, 0, msg);

            Help_Update.GetUpdateEngine().AddFlow(new UpdateFlow_CheckConfirm(0, true));
            Help_Update.GetUpdateEngine().NextFlow();

            m_Output = szMessage;

            return true;
        }
    }

    /// brief	弹出消息框  不支持toLua 提示用户更新游戏
    public class Command_Message_Check_lua : Command
    {
        /// <summary>
        /// Binds one native entry point of the tolua library; calling it serves as a probe of
        /// whether that library can be loaded.
        /// </summary>
        [DllImport("tolua", EntryPoint = "luaL_newstate", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr luaL_newstate();

        public Command_Message_Check_lua()
            : base("messagechecklua", Api._GT("输出信息"))
        {
            DeclareStrParam("", "", false, "msg", Api._GT("信息内容."));
            DeclareIntParam("", 1, false, "continue", Api._GT("是否继续执行."));
            DeclareIntParam("", 1, false, "quit", Api._GT("是否关闭游戏."));
            DeclareIntParam("", 1, false, "loc", Api._GT("是否本地获取URL"));
            DeclareStrParam("", "", false, "url", "URL.");
        }

        public override ICommand Clone()
        {
            return new Command_Message_Check_lua();
        }

        public override bool Execute()
        {
            String szMessage = string.Empty;
            String szUrl = string.Empty;
            int iIsQuit = 0;
            int iIsContinue = 1;
            int iLoc = 0;

            if (!GetStrParam("unnamed0", ref szMessage))
            {
                Help_Update.ErrorLn("Command_Message unnamed0 Error");
                return false;
            }

            if (!GetIntParam("unnamed1", ref iIsContinue))
            {
                Help_Update.ErrorLn("Command_Message unnamed1 Error");
                return false;
            }

            if (!GetIntParam("unnamed2", ref iIsQuit))
            {
                Help_Update.ErrorLn("Command_Message unnamed2 Error");
                return false;
            }

            GetIntParam("unnamed3", ref iLoc);
            GetStrParam("unnamed4", ref szUrl);

            // If the call throws, for example when the library or entry point can't be found, the
            // message flow below runs. If it succeeds, the command returns true without showing
            // anything.
            bool loadSuccess = false;
            try
            {
                luaL_newstate();
                loadSuccess = true;
                TRACE.ErrorLn("support toLa");
            }
            catch (Exception e)
            {
                loadSuccess = false;
                TRACE.ErrorLn("support Lua false: not support toLa" + e.StackTrace);
            }

            if (loadSuccess)
            {
                return true;
            }

            SUpdateMessage msg = default(SUpdateMessage);
            msg.Type = EMMessageType.EMMessageType_Message;
            msg.szMessage = szMessage;
            msg.szUrl = szUrl;
            msg.bQuit = (1 == iIsQuit) ? true : false;
            msg.bLoc = (1 == iLoc) ? true : false;
            Help_Update.GetEventEngine().FireExecute((ushort)Net_Event_MsgId.Net_MsgID_Client_R, (byte)UltNetUpdateEvent.MessageUpdate, 0, msg);

            Help_Update.GetUpdateEngine().AddFlow(new UpdateFlow_CheckConfirm(0, true));
            Help_Update.GetUpdateEngine().NextFlow();

            m_Output = szMessage;

            return true;
        }
    }

    //等待
    public class Command_Wait : Command
    {
        public Command_Wait()
            : base("wait", Api._GT("等待一定时间"))
        {
            DeclareIntParam("", 1000, false, "time", Api._GT("等待时间(毫秒)"));
        }

        public override ICommand Clone()
        {
            return new Command_Wait();
        }

        /// <summary>
        /// Blocks the calling thread in 10 ms sleeps until Api.GetTickCount has advanced by the
        /// requested milliseconds, so 250 waits through about 25 sleeps. Zero or a negative value
        /// returns at once. The command fails only when unnamed0 can't be read.
        /// </summary>
        public override bool Execute()
        {
            int iWaitInMS = 1000;
            if (!GetIntParam("unnamed0", ref iWaitInMS))
            {
                return false;
            }

            int start = Api.GetTickCount();
            while (Api.GetTickCount() - start < iWaitInMS)
            {
                Thread.Sleep(10);
            }

            return true;
        }
    }

    /// brief	完全替换原来执行文件目录下的所有文件
    public class Command_Replace : Command
    {

        UpdateFlow_Execute m_hProcess;

        public Command_Replace()
            : base("replace", Api._GT("替换文件"))
        {
        }

        public override ICommand Clone()
        {
            return new Command_Replace();
        }

        public override bool Execute()
        {
            // m_hProcess, when set through SetProcessHandle, is notified after the copy.
            if (!DoCopy())
            {
                Help_Update.ErrorLn("Command_Replace DoCopy Fail!");
                return false;
            }

            // The engine's restart flag is set only after DoCopy returned true.
            Help_Update.GetUpdateEngine().SetNeedReStart(true);

            if (m_hProcess != null)
                m_hProcess.OnEvent(null);

            return true;
        }

        /// <summary>
        /// For each name in ResourceConfigManager.m_RequiredDllNames, copies
        /// &lt;ApplicationBase&gt;/scripts/&lt;name&gt;.data over
        /// &lt;ApplicationBase&gt;/Managed/&lt;name&gt;.dll, so a name Foo maps scripts/Foo.data to
        /// Managed/Foo.dll. Names without a .data file are skipped. File errors aren't caught here
        /// and leave Execute as exceptions; otherwise the result is true.
        /// </summary>
        private bool DoCopy()
        {
			for (int iInd = 0; iInd < ResourceConfigManager.m_RequiredDllNames.Length; ++iInd)
            {
                string DataFile = string.Empty;
                string DllFile = string.Empty;

                DataFile = string.Format("{0}/scripts/{1}.data", AppDomain.CurrentDomain.SetupInformation.ApplicationBase, ResourceConfigManager.m_RequiredDllNames[iInd]);

                //告诉编辑器不让编辑器所有dll类，而又能更新
				DllFile = string.Format("{0}/Managed/{1}.dll", AppDomain.CurrentDomain.SetupInformation.ApplicationBase, ResourceConfigManager.m_RequiredDllNames[iInd]);

                //file not exist
                if (!File.Exists(DataFile))
                {
                    continue;
                }

                //file ex
                if (File.Exists(DllFile))
                {
                    File.Delete(DllFile);
                }

                File.Copy(DataFile, DllFile, true);
            }

            return true;
        }

        public void SetProcessHandle(UpdateFlow_Execute Handle)
        {
            m_hProcess = Handle;
        }

        public object GetProcessHandle()
        {
            return m_hProcess;
        }
    }

    /// brief	删除文件
    public class Command_Remove : Command
    {
        public Command_Remove()
            : base("remove", Api._GT("删除文件"))
        {
            DeclareStrParam("", "", false, "file", Api._GT("文件路径."));
        }

        public override ICommand Clone()
        {
            return new Command_Remove();
        }

        /// <summary>
        /// Deletes one file on disk after variable expansion and CPath.ToggleFullPath. The delete's
        /// outcome isn't checked; once unnamed0 was read, the command returns true.
        /// </summary>
        public override bool Execute()
        {
            string szPath = string.Empty;
            if (!GetStrParam("unnamed0", ref szPath))
            {
                Help_Update.ErrorLn("Command_Remove unnamed0 Error");
                return false;
            }

            FilloutPath(ref szPath);

            CPath Path = new CPath(szPath, true, 0, 0);
            CPath.ToggleFullPath(ref Path);
            CFile.Delete(Path.str);

            return true;
        }
    }

    /// brief	设置配置文件中的值 0 游戏配置   1 更新配置
    public class Command_SetConfig : Command
    {
        /// <summary>
        /// option, key and value are required strings; flag is an optional int that picks the
        /// target file.
        /// </summary>
        public Command_SetConfig()
            : base("setconfig", Api._GT("修改配置文件选项"))
        {
            DeclareStrParam("", "", false, "option", Api._GT("选项归类"));
            DeclareStrParam("", "", false, "key", Api._GT("键"));
            DeclareStrParam("", "", false, "value", Api._GT("值"));
            DeclareIntParam("", 0, true, "flag", Api._GT("0 设置游戏配置 1设置自动更新配置"));
        }

        public override ICommand Clone()
        {
            return new Command_SetConfig();
        }

        public override bool Execute()
        {
            string szOption = string.Empty;
            string szKey = string.Empty;
            string szValue = string.Empty;
            int IsUpdateConfig = 0;

            if (!GetStrParam("unnamed0", ref szOption))
            {
                Help_Update.ErrorLn("Command_SetConfig unnamed0 Error");
                return false;
            }

            if (!GetStrParam("unnamed1", ref szKey))
            {
                Help_Update.ErrorLn("Command_SetConfig unnamed1 Error");
                return false;
            }

            if (!GetStrParam("unnamed2", ref szValue))
            {
                Help_Update.ErrorLn("Command_SetConfig unnamed2 Error");
                return false;
            }

            if (!GetIntParam("unnamed3", ref IsUpdateConfig))
            {
                Help_Update.ErrorLn("Command_SetConfig unnamed3 Error");
                return false;
            }

            // 0 writes into GameIni and any other value into UpdateIni, so flag 2 also changes the
            // update config.
            if (IsUpdateConfig == 0)
            {
                Singleton<GameIni>.Instance.SetString(szOption, szKey, szValue);
            }
            else
            {
                Singleton<UpdateIni>.Instance.SetString(szOption, szKey, szValue);
            }

            return true;
        }
    }

    /// brief	设置方案变量
    public class Command_SetVar : Command
    {
        public Command_SetVar()
            : base("setvar", Api._GT("修改更新计划中的环境变量"))
        {
            DeclareStrParam("", "", false, "key", Api._GT("键"));
            DeclareStrParam("", "", false, "value", Api._GT("值"));
        }

        public override ICommand Clone()
        {
            return new Command_SetVar();
        }

        public override bool Execute()
        {
            string szKey = "";
            string szValue = "";

            if (!GetStrParam("unnamed0", ref szKey))
            {
                Help_Update.ErrorLn("Command_SetVar unnamed0 Error");
                return false;
            }

            if (!GetStrParam("unnamed1", ref szValue))
            {
                Help_Update.ErrorLn("Command_SetVar unnamed1 Error");
                return false;
            }

            // Only the value is expanded, so it is stored with other scheme variables already
            // substituted, while the key is stored as given.
            Singleton<UpdateScheme>.Instance.ReplaceVariables(ref szValue);

            Singleton<UpdateScheme>.Instance.SetSchemeVar(szKey, szValue);

            return true;
        }
    }

    /// brief	检查文件，存在执行命令
    public class Command_CheckFile : Command
    {
        /// <summary>
        /// Slots: the file path, the exist flag, and a complete command line. The command line must
        /// be quoted in the outer line to keep its spaces, as in checkfile a.txt 1 "remove a.txt".
        /// </summary>
        public Command_CheckFile()
            : base("checkfile", Api._GT("检查文件是否存在"))
        {
            DeclareStrParam("", "", false, "file_path", Api._GT("文件路径"));
            DeclareIntParam("", 1, false, "exist", Api._GT("是否存在"));
            DeclareStrParam("", "", false, "command", Api._GT("执行命令"));
        }

        public override ICommand Clone()
        {
            return new Command_CheckFile();
        }

        public override bool Execute()
        {
            string szPath = string.Empty;
            int iExisted = 0;
            string szCommand = string.Empty;

            if (!GetStrParam("unnamed0", ref szPath))
            {
                Help_Update.ErrorLn("Command_CheckFile unnamed0 Error");
                return false;
            }
            if (!GetIntParam("unnamed1", ref iExisted))
            {
                Help_Update.ErrorLn("Command_CheckFile unnamed1 Error");
                return false;
            }
            if (!GetStrParam("unnamed2", ref szCommand))
            {
                Help_Update.ErrorLn("Command_CheckFile unnamed1 Error");
                return false;
            }

            FilloutPath(ref szPath);

            bool bIsExist = CPath.IsFile(szPath);

            // The nested command runs only when existence matches the flag: 0 with the file
            // missing, or 1 with it present. Any other flag value never runs it.
            if (!((bIsExist == false && iExisted == 0) || (bIsExist == true && iExisted == 1)))
            {
                return true;
            }

            // CreateCommand receives the whole line, and Parse then checks its first word against
            // the created command's name. An unknown name, a parse error or Execute's result is
            // ignored, and checkfile still returns true.
            ICommand cmd = CommandFactory.Instance.CreateCommand(szCommand);

            if (cmd == null)
                return true;

            if (!cmd.Parse(szCommand))
            {
                cmd.Release();
                return true;
            }

            cmd.Execute();
            cmd.Release();

            return true;
        }
    }

    /// brief	设置游戏启动方式
    public class Command_SetSetupType : Command
    {
        public Command_SetSetupType()
            : base("setuptype", Api._GT("设置本地安装类型"))
        {
            DeclareIntParam("", 0, false, "setuptype", Api._GT("安装类型"));
        }

        public override ICommand Clone()
        {
            return new Command_SetSetupType();
        }

        /// <summary>
        /// Stores unnamed0 as the Update/SetupType integer in the update config; a successful read
        /// replaces the UT_BOTH starting value.
        /// </summary>
        public override bool Execute()
        {
            int iSetupType = (int)EMUpdateType.UT_BOTH;
            if (!GetIntParam("unnamed0", ref iSetupType))
            {
                Help_Update.ErrorLn("Command_SetSetupType unnamed0 Error");
                return false;
            }

            Singleton<UpdateIni>.Instance.SetInt("Update", "SetupType", iSetupType);
            return true;
        }
    }

    //删除目录
    public class Command_RemoveDir : Command
    {
        /// <summary>
        /// Both slots are required at parse time: unnamed0 is the resource package and unnamed1 the
        /// directory inside it, and both are variable-expanded before use.
        /// </summary>
        public Command_RemoveDir()
            : base("RemoveDir", Api._GT("删除目录"))
        {
            DeclareStrParam("", "", false, "packfile", Api._GT("包文件路径."));
            DeclareStrParam("", "", false, "dir", Api._GT("要删除的目录."));
        }

        public override bool Execute()
        {
            string szPackFile = string.Empty;
            string szDir = string.Empty;

            if (!GetStrParam("unnamed0", ref szPackFile))
            {
                Help_Update.ErrorLn("Command_RemoveDir unnamed0 Error");
                return false;
            }

            FilloutPath(ref szPackFile);

            GetStrParam("unnamed1", ref szDir);

            FilloutPath(ref szDir);

            // Steps are create, open, remove, then ClosePackage and Release. The first failing
            // step stops the command with a localized m_Output.
            IPkgOperation pkgOper = PkgOperation.CreatePkgOperation();

            if (pkgOper == null)
            {
                m_Output = Api._GT("创建游戏资源包接口失败!");
                return false;
            }

            if (!pkgOper.OpenPackage(szPackFile))
            {
                m_Output = Api._GT("打开游戏资源目录失败!");
                return false;
            }

            if (!pkgOper.RemoveDir(szDir))
            {
                m_Output = Api._GT("删除游戏资源目录失败!");
                pkgOper.ClosePackage();
                return false;
            }

            pkgOper.ClosePackage();
            pkgOper.Release();

            return true;
        }

        public override ICommand Clone()
        {
            return new Command_RemoveDir();
        }
    }

    //删除文件
    public class Command_RemoveFile : Command
    {
        public Command_RemoveFile()
            : base("RemoveFile", Api._GT("删除文件"))
        {
            DeclareStrParam("", "", false, "packfile", Api._GT("包文件路径."));
            DeclareStrParam("", "", false, "file", Api._GT("要删除的文件."));
        }

        public override bool Execute()
        {
            string szPackFile = string.Empty;
            string szFile = string.Empty;

            if (!GetStrParam("unnamed0", ref szPackFile))
            {
                Help_Update.ErrorLn("Command_RemoveFile unnamed0 Error");
                return false;
            }

            FilloutPath(ref szPackFile);

            GetStrParam("unnamed1", ref szFile);

            FilloutPath(ref szFile);

            // Same sequence as RemoveDir but using RemoveStream; here every exit after a
            // successful create closes and releases the package object.
            IPkgOperation pkgOper = PkgOperation.CreatePkgOperation();

            if (pkgOper == null)
            {
                m_Output = Api._GT("创建游戏资源包接口失败!");
                return false;
            }

            if (!pkgOper.OpenPackage(szPackFile))
            {
                m_Output = Api._GT("打开游戏资源文件失败!");
                pkgOper.ClosePackage();
                pkgOper.Release();
                return false;
            }

            if (!pkgOper.RemoveStream(szFile))
            {
                m_Output = Api._GT("删除游戏资源文件失败!");
                pkgOper.ClosePackage();
                pkgOper.Release();
                return false;
            }

            pkgOper.ClosePackage();
            pkgOper.Release();

            return true;
        }

        public override ICommand Clone()
        {
            return new Command_RemoveFile();
        }
    }

    //重命名文件
    public class Command_Rename : Command
    {
        public Command_Rename()
            : base("Rename", Api._GT("文件改名"))
        {
            DeclareStrParam("", "", false, "packfile", Api._GT("包文件路径."));
            DeclareStrParam("", "", false, "srcname", Api._GT("原名称."));
            DeclareStrParam("", "", false, "desname", Api._GT("目标名称."));
        }

        /// <summary>
        /// Renames a stream inside the package: unnamed1 is the current name and unnamed2 the new
        /// one, both expanded like the package path.
        /// </summary>
        public override bool Execute()
        {
            string szPackFile = string.Empty;
            string szSrcName = string.Empty;
            string szDesName = string.Empty;

            if (!GetStrParam("unnamed0", ref szPackFile))
            {
                Help_Update.ErrorLn("Command_Rename unnamed0 Error");
                return false;
            }

            FilloutPath(ref szPackFile);

            GetStrParam("unnamed1", ref szSrcName);

            FilloutPath(ref szSrcName);

            GetStrParam("unnamed2", ref szDesName);

            FilloutPath(ref szDesName);

            IPkgOperation pkgOper = PkgOperation.CreatePkgOperation();

            if (pkgOper == null)
            {
                m_Output = Api._GT("创建游戏资源包接口失败!");
                return false;
            }

            if (!pkgOper.OpenPackage(szPackFile))
            {
                m_Output = Api._GT("打开游戏资源包文件失败!");
                return false;
            }

            if (!pkgOper.RenameStream(szSrcName, szDesName))
            {
                m_Output = Api._GT("更改游戏资源文件失败!");
                pkgOper.ClosePackage();
                return false;
            }

            pkgOper.ClosePackage();
            pkgOper.Release();

            return true;
        }

        public override ICommand Clone()
        {
            return new Command_Rename();
        }
    }
}
