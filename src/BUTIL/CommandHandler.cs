/*
 * A small console command framework. Commands derive from CommandDescriptor and list
 * ArgumentDescriptor and SwitchDescriptor entries that build their usage text. CommandHandler
 * registers the commands and gives each one a back-reference to itself. Execute picks a command by
 * the first word, checks the count of required arguments, and then either prints the usage line or
 * calls Action with the whole word array, where index 0 is the command name. RunCommandLoop reads
 * console lines, splits them into words with double-quoted text kept as one word, and runs them
 * until quit, exit or end of input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BUTIL
{
    public class ArgumentDescriptor
    {
        public String Name;
        public bool Optional;

        public ArgumentDescriptor(String name, String description, bool optional)
        {
            Name = name;
            Optional = optional;
        }

        public virtual String Usage()
        {
            // For example, an optional argument named provider gives "[<provider>]" and a required
            // one gives "<provider>".
            return Optional ? "[<" + Name + ">]" : "<" + Name + ">";
        }
    }

    public class SwitchDescriptor : ArgumentDescriptor
    {
        public String ValueName;
        public String DefaultValue;

        public SwitchDescriptor(String name, String description)
            : base(name, description, true)
        {
        }

        public SwitchDescriptor(String name, String valueName, String description, String defaultValue)
            : base(name, description, true)
        {
            ValueName = valueName;
            DefaultValue = defaultValue;
        }

        public override String Usage()
        {
            // For example, Name x with ValueName count gives "[-x <count>]", and Name inc with no
            // ValueName gives "[-inc]".
            return "[-" + Name + (ValueName == null ? "" : " <" + ValueName + ">") + "]";
        }

        public bool hasSwitch(string[] commandline)
        {
            // Only an exact, case-sensitive word such as "-x" matches, so "-X" and "--x" count as
            // absent.
            return Array.IndexOf(commandline, "-" + Name) >= 0;
        }

        public String getSwitch(string[] commandline)
        {
            return getSwitch(commandline, DefaultValue);
        }

        public String getSwitch(string[] commandline, String defaultValue)
        {
            int i = Array.IndexOf(commandline, "-" + Name);
            // The value is the next word, and only when that word exists and does not start with
            // "-". So {"x1","-x","5"} gives "5", while "-x -y", a trailing "-x" or "-x -3" gives
            // the default.
            if ((i >= 0) && (i + 1 < commandline.Length) && !commandline[i + 1].StartsWith("-"))
                return commandline[i + 1];
            return defaultValue;
        }

        public int getSwitchInt(string[] commandline, int defaultValue)
        {
            int value;
            // A null default is passed so that both a missing value and an unparsable one fall
            // back to the defaultValue argument, not to DefaultValue. For example, "-x 7 8" quoted
            // as one word fails TryParse and returns defaultValue.
            return int.TryParse(getSwitch(commandline, null), out value) ? value : defaultValue;
        }
    }

    public abstract class CommandDescriptor
    {
        public String Name;
        public String Description;
        public List<ArgumentDescriptor> Arguments = new List<ArgumentDescriptor>();
        public bool Visible = true;
        public CommandHandler Handler;

        public CommandDescriptor(String name, String description)
        {
            Name = name;
            Description = description;
        }

        public abstract void Action(string[] commandline);

        public String Usage()
        {
            // Each argument's usage is appended after a space, for example "backup <provider>
            // [-inc]".
            return Name + String.Concat(Arguments.Select(a => " " + a.Usage()));
        }

        public String getSafe(int index, string[] commandline, String defaultValue)
        {
            // The index counts from the command name at 0, because Action receives the whole word
            // array.
            return (index < commandline.Length) ? commandline[index] : defaultValue;
        }
    }

    public class HelpCommand : CommandDescriptor
    {
        public HelpCommand(String name, String description)
            : base(name, description)
        {
        }

        public override void Action(string[] commandline)
        {
            // Handler is set only by CommandHandler.AddCommand, so it is null for a command that
            // was never added.
            Handler.ShowHelp();
        }
    }

    public class CommandHandler
    {
        /// <summary>
        /// Registration order is the order of the help output. With duplicate names, only the first
        /// registered command can run.
        /// </summary>
        List<CommandDescriptor> Commands = new List<CommandDescriptor>();

        public void AddCommand(CommandDescriptor command)
        {
            command.Handler = this;
            Commands.Add(command);
        }

        public bool Execute(string[] commandline, Object context)
        {
            // The first word must equal a command name exactly. An empty array gives null, so
            // false is returned.
            CommandDescriptor command = (commandline.Length == 0) ? null : Commands.Find(c => c.Name == commandline[0]);
            if (command == null)
                return false;
            // Every later word not starting with "-" counts, switch values included, and this is
            // compared with the number of non-optional arguments. For "backup -inc" that is 0
            // words against 1 required, so usage is printed. Either branch returns true, so the
            // caller does not report an unknown command.
            if (commandline.Skip(1).Count(w => !w.StartsWith("-")) < command.Arguments.Count(a => !a.Optional))
                Console.WriteLine("Usage: " + command.Usage());
            else
                command.Action(commandline);
            return true;
        }

        public void ShowHelp()
        {
            foreach (CommandDescriptor command in Commands.Where(c => c.Visible))
                Console.WriteLine(String.Format("{0,-36} {1}", command.Usage(), command.Description));
        }

        public void RunCommandLoop(String prompt, Object context)
        {
            while (true)
            {
                Console.Write(prompt);
                String line = Console.ReadLine();
                // A null line means end of input and is treated as quit. The regex returns quoted
                // text without its quotes as one word, and otherwise runs of non-space characters.
                // For example, x1 -x "7 8" gives {"x1","-x","7 8"}. A blank line gives an empty
                // array, and nothing is printed.
                string[] words = (line == null) ? new string[] { "quit" } : Regex.Matches(line, "\"([^\"]*)\"|\\S+")
                    .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToArray();
                // Checked before Execute, so quit and exit work without being registered as
                // commands.
                if ((words.Length > 0) && ((words[0] == "quit") || (words[0] == "exit")))
                    return;
                try
                {
                    // Execute returns false for an empty array too, so the length check keeps
                    // blank lines silent.
                    if (!Execute(words, context) && (words.Length > 0))
                        Console.WriteLine("Unknown command: " + words[0]);
                }
                catch (Exception e)
                {
                    // Any exception from a command prints only its message, and the loop continues
                    // with the next line.
                    Console.WriteLine("ERROR: " + e.Message);
                }
            }
        }
    }
}
