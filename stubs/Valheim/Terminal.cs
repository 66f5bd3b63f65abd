// Stand-in for the game's Terminal (the console: its command table, printing and running typed
// lines). Own code written from what the plug-in and the host call.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        private readonly ConsoleEvent m_action;

        /// <summary>Registers the command in the table; a later command of the same name replaces it.</summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            IsCheat = isCheat;
            m_action = action;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action?.Invoke(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    private static bool s_terminalInitialized;

    /// <summary>Every line printed, oldest first.</summary>
    public List<string> m_chatBuffer = new List<string>();

    public void Awake() => InitTerminal();

    /// <summary>Registers the built-in commands (once per process).</summary>
    public void InitTerminal()
    {
        if (s_terminalInitialized)
        {
            return;
        }
        s_terminalInitialized = true;
        new ConsoleCommand("help", "- lists the commands", args =>
        {
            List<string> names = new List<string>(commands.Keys);
            names.Sort(StringComparer.Ordinal);
            foreach (string name in names)
            {
                args.Context.AddString(name + " " + commands[name].Description);
            }
        });
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        Console.WriteLine(text);
    }

    /// <summary>Runs a typed line: its first word names the command; unknown commands are reported.</summary>
    public bool TryRunCommand(string text)
    {
        ConsoleEventArgs args = new ConsoleEventArgs((text ?? "").Trim(), this);
        if (args.Length == 0)
        {
            return false;
        }
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            AddString("Unknown command: " + args[0]);
            return false;
        }
        command.RunAction(args);
        return true;
    }
}
