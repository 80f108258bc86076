/*
 * Answers the help command: with no name given it lists every registered command and its
 * description, one per line; with a name it outputs that command's detailed description, or a
 * not-found message and false.
 */
using System;
using System.Collections.Generic;
using calrivio.Common;

namespace calrivio.UpdateEngine
{
    public class Command_Help : Command
    {
        public Command_Help() : base("help", "Help command")
        {
            DeclareStrParam("", "", true, "cmd", "Command Name");
        }

        public override bool Execute()
        {
            String cmd_name = String.Empty;

            GetStrParam("unnamed0", ref cmd_name);

            if (String.IsNullOrEmpty(cmd_name))
            {
                Dictionary<String, ICommand> cmdlist = CommandFactory.Instance.GetCommandList();

                // Each line is name, two tabs, description, CRLF, appended after whatever m_Output
                // already holds; the cast requires every registered command to derive from
                // Command.
                foreach (KeyValuePair<String, ICommand> pair in cmdlist)
                {
                    ICommand cmd = pair.Value;

                    m_Output += cmd.GetCommandName();
                    m_Output += "\t\t";
                    m_Output += ((Command)cmd).GetCommandDesc();
                    m_Output += "\r\n";
                }

                return true;
            }

            Dictionary<String, ICommand> findlist = CommandFactory.Instance.GetCommandList();

            ICommand item;
            if (!findlist.TryGetValue(cmd_name, out item))
            {
                m_Output = "The command not exist!";

                return false;
            }

            m_Output = ((Command)item).GetCommandDescDetail();

            return true;
        }

        /// <summary>
        /// Returns a fresh instance, so output built by this one is not carried over.
        /// </summary>
        public override ICommand Clone()
        {
            return new Command_Help();
        }
    }
}
