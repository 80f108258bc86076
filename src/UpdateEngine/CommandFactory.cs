/*
 * Keeps one prototype command per name and hands out fresh clones for command lines, looked up by
 * their first word. The shared Instance makes every registration visible to every caller.
 */
using System.Collections.Generic;
using calrivio.Common;

namespace calrivio.UpdateEngine
{
    /// <summary>
    /// 命令工厂：按命令名保存原型，CreateCommand取一行的第一个词克隆出一个新命令
    /// </summary>
    public class CommandFactory : Singleton<CommandFactory>
    {
        private Dictionary<string, ICommand> m_CommandList = new Dictionary<string, ICommand>();

        public static CommandFactory GetCommandFactory()
        {
            return Instance;
        }

        /// <summary>
        /// 同名的原型被替换，所以重复注册没有副作用
        /// </summary>
        public void RegisterCommand(ICommand pCommand)
        {
            m_CommandList[pCommand.GetCommandName()] = pCommand;
        }

        /// <summary>
        /// 每次返回一个新的克隆：Parse把参数存在命令里，Release会清掉它们。未知的命令返回null
        /// </summary>
        public ICommand CreateCommand(string szCommand)
        {
            if (string.IsNullOrEmpty(szCommand))
            {
                return null;
            }

            // Leading spaces and tabs are dropped and the name ends at the first whitespace or
            // null, so "  AddFile pack.mpk a.txt" looks up "AddFile". The lookup is
            // case-sensitive.
            string szName = szCommand.TrimStart(' ', '\t').Split(' ', '\t', '\r', '\n', '\0')[0];
            ICommand pProto = null;
            if (!m_CommandList.TryGetValue(szName, out pProto))
            {
                return null;
            }

            return pProto.Clone();
        }

        public Dictionary<string, ICommand> GetCommandList()
        {
            // Returns the live dictionary, so changes the caller makes alter what CreateCommand
            // finds.
            return m_CommandList;
        }
    }
}
