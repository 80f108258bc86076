/*
 * Declares update script commands and their parameters: a command is cloned for each use, parses
 * its argument line, executes and reports failure text through GetError.
 */
namespace calrivio.Common
{
    /// <summary>
    /// 更新脚本命令：由CommandFactory按名字克隆，Parse一行参数后Execute
    /// </summary>
    public interface ICommand
    {
        string GetCommandName();
        bool Parse(string cmd_str);
        bool Execute();
        string GetError();
        void Release();
        ICommand Clone();
    }

    /// <summary>
    /// 命令参数：声明时给出类型和默认值，Parse填入m_strValue或m_nValue
    /// </summary>
    public class Parameter
    {
        public enum TYPE
        {
            INT,
            STRING,
            OPTION,
        }

        public TYPE m_Type;
        public bool m_IsOption;                     ///< 可选参数
        public bool m_Selected;                     ///< 命令行中给出了该参数
        public string m_Desc;
        public string m_Detail;
        public string m_strValue;
        public int m_nValue;

        public Parameter(string def)
        {
            // Each constructor fixes the type from its default value; neither sets OPTION, and
            // m_IsOption and m_Selected start false.
            m_Type = TYPE.STRING;
            m_strValue = def;
        }

        public Parameter(int def)
        {
            m_Type = TYPE.INT;
            m_nValue = def;
        }
    }
}
