// Stand-in for the game's console (Terminal): a plain command table and a line log, no UI.
using System;
using System.Collections.Generic;

public class Terminal
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    /// <summary>Every registered command under its lower-case name.</summary>
    public static readonly Dictionary<string, ConsoleCommand> commands =
        new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

    /// <summary>The console TryRunCommand runs in; its printed lines stay readable.</summary>
    public static readonly Terminal Output = new Terminal();

    public readonly List<string> Lines = new List<string>();

    public void AddString(string text) => Lines.Add(text);

    /// <summary>Runs the command the first word names; false when none is registered.</summary>
    public static bool TryRunCommand(string line)
    {
        var args = new ConsoleEventArgs(line ?? "", Output);
        if (args.Args.Length == 0 || !commands.TryGetValue(args.Args[0], out var command)) return false;
        command.Action(args);
        return true;
    }

    public class ConsoleCommand
    {
        public readonly string Command;
        public readonly ConsoleEvent Action;

        /// <summary>Registers itself, replacing a command of the same name.</summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command.ToLowerInvariant();
            Action = action;
            commands[Command] = this;
        }
    }

    public class ConsoleEventArgs
    {
        public readonly string[] Args;
        public readonly string FullLine;
        public readonly Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }
    }
}
