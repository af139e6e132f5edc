// Stand-in for the maker's ConsoleMan command-line framework: the command tree, argument parsing and usage text.
using System.Reflection;

namespace ConsoleMan;

/// <summary>
/// Parses "[command [subcommand ...]] [options]" against the tree declared by a program's Configure
/// and runs the chosen command. Options are given as "--name=value", "--name value" or, for flags,
/// just the name, exactly as the option's Name reads (compared case-insensitively).
/// </summary>
public sealed class Command
{
    private readonly Node root;

    private Command(Node root) => this.root = root;

    public static Command Create<TProgram>() where TProgram : IConsoleCommandContainer => new(Node.Create<TProgram>(null));

    /// <summary>Returns the command's result, 0 after help, or -1 when the arguments are wrong.</summary>
    public async Task<int> ExecuteAsync(string[] args)
    {
        var node = this.root;
        int i = 0;
        for (; node.Execute is null; i++)
        {
            if (i >= args.Length)
                return Fail(node, null);
            if (IsHelp(args[i]))
                return WriteUsage(node, Console.Out);

            var name = args[i];
            var command = node.Commands.Find(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
            if (command is null)
                return Fail(node, name.StartsWith('-') ? $"Unknown option: {name}" : $"Unknown command: {name}");
            node = command;
        }

        var values = new Dictionary<Type, string>();
        var flags = new HashSet<Type>();
        for (; i < args.Length; i++)
        {
            var arg = args[i];
            if (IsHelp(arg))
                return WriteUsage(node, Console.Out);

            int equals = arg.StartsWith('-') ? arg.IndexOf('=') : -1;
            var name = equals > 0 ? arg[..equals] : arg;
            var option = node.Options.Find(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase));
            if (option is null)
                return Fail(node, arg.StartsWith('-') ? $"Unknown option: {name}" : $"Unexpected argument: {arg}");

            if (option.IsFlag)
            {
                if (equals > 0)
                    return Fail(node, $"{option.Name} does not take a value.");
                flags.Add(option.Type);
            }
            else if (equals > 0)
            {
                values[option.Type] = arg[(equals + 1)..];
            }
            else if (i + 1 < args.Length)
            {
                values[option.Type] = args[++i];
            }
            else
            {
                return Fail(node, $"{option.Name} requires a value.");
            }
        }

        foreach (var option in node.Options)
        {
            var value = values.GetValueOrDefault(option.Type) ?? option.DefaultValue;
            if (value is null && option.Required)
                return Fail(node, $"Missing required option {option.Name}.");
            if (value is not null && option.EnumType is not null && !Enum.GetNames(option.EnumType).Contains(value, StringComparer.OrdinalIgnoreCase))
                return Fail(node, $"Invalid value for {option.Name}: {value}. Expected one of: {string.Join(", ", Enum.GetNames(option.EnumType))}.");
        }

        // The first Ctrl+C cancels the token and lets the command finish; a second one ends the process.
        using var cts = new CancellationTokenSource();
        ConsoleCancelEventHandler onCancel = (_, e) =>
        {
            e.Cancel = !cts.IsCancellationRequested;
            cts.Cancel();
        };
        Console.CancelKeyPress += onCancel;
        try
        {
            return await node.Execute(new CommandContext(values, flags), cts.Token).ConfigureAwait(false);
        }
        finally
        {
            Console.CancelKeyPress -= onCancel;
        }
    }

    private static bool IsHelp(string arg) => arg is "help" or "--help" or "-h" or "-?";

    private static int Fail(Node node, string? message)
    {
        if (message is not null)
            CM.WriteError(message);
        WriteUsage(node, Console.Error);
        return -1;
    }

    /// <summary>Writes the node's usage line and, indented, its visible options or its visible subcommands with their options.</summary>
    private static int WriteUsage(Node node, TextWriter writer)
    {
        var path = new List<string>();
        for (var n = node; n is not null; n = n.Parent)
            path.Insert(0, n.Name);

        if (!string.IsNullOrEmpty(node.Description))
            writer.WriteLine(node.Description);
        writer.WriteLine($"Usage: {string.Join(' ', path)} {(node.Execute is null ? "<command> [options]" : "[options]")}");

        var rows = new List<(string Left, string Right)>();
        AddRows(node, "  ", rows);
        if (rows.Count > 0)
        {
            writer.WriteLine();
            writer.WriteLine(node.Execute is null ? "Commands:" : "Options:");
            int width = rows.Max(r => r.Left.Length) + 2;
            foreach (var (left, right) in rows)
                writer.WriteLine((left.PadRight(width) + right).TrimEnd());
        }

        return 0;

        static void AddRows(Node node, string indent, List<(string, string)> rows)
        {
            foreach (var o in node.Options.Where(o => !o.Undisclosed))
            {
                var left = o.IsFlag ? o.Name : $"{o.Name} <{(o.EnumType is null ? "value" : string.Join('|', Enum.GetNames(o.EnumType)).ToLowerInvariant())}>";
                var right = o.DefaultValue is not null ? $"{o.Description} (default: {o.DefaultValue})" : o.Required ? $"{o.Description} (required)" : o.Description;
                rows.Add((indent + left, right));
            }

            foreach (var c in node.Commands.Where(c => !c.Undisclosed))
            {
                rows.Add((indent + c.Name, c.Description));
                AddRows(c, indent + "  ", rows);
            }
        }
    }

    private sealed class Node : ICommandBuilder
    {
        private static readonly MethodInfo BindMethod = typeof(Node).GetMethod(nameof(Bind), BindingFlags.NonPublic | BindingFlags.Static)!;

        public required string Name { get; init; }
        public required string Description { get; init; }
        public bool Undisclosed { get; init; }
        public Node? Parent { get; init; }
        public List<Node> Commands { get; } = [];
        public List<OptionInfo> Options { get; } = [];
        public Func<CommandContext, CancellationToken, Task<int>>? Execute { get; private set; }

        public static Node Create<T>(Node? parent) where T : IConsoleCommandContainer
        {
            var node = new Node { Name = T.Name, Description = T.Description, Undisclosed = T.Undisclosed, Parent = parent };
            // ExecuteAsync is only reachable with an IConsoleCommand constraint, so it is bound reflectively.
            if (typeof(IConsoleCommand).IsAssignableFrom(typeof(T)))
                node.Execute = (Func<CommandContext, CancellationToken, Task<int>>)BindMethod.MakeGenericMethod(typeof(T)).Invoke(null, null)!;
            T.Configure(node);
            return node;
        }

        public ICommandBuilder WithCommand<TCommand>() where TCommand : IConsoleCommandContainer
        {
            this.Commands.Add(Create<TCommand>(this));
            return this;
        }

        public ICommandBuilder WithOption<TOption>() where TOption : IConsoleOptionBase
        {
            this.Options.Add(OptionInfo.Create<TOption>());
            return this;
        }

        private static Func<CommandContext, CancellationToken, Task<int>> Bind<T>() where T : IConsoleCommand => (context, token) => T.ExecuteAsync(context, token);
    }

    private sealed record OptionInfo(Type Type, string Name, string Description, bool Undisclosed, bool IsFlag, bool Required, string? DefaultValue, Type? EnumType)
    {
        private static readonly MethodInfo CreateValueMethod = typeof(OptionInfo).GetMethod(nameof(CreateValue), BindingFlags.NonPublic | BindingFlags.Static)!;

        public static OptionInfo Create<T>() where T : IConsoleOptionBase
        {
            if (typeof(IConsoleOption).IsAssignableFrom(typeof(T)))
                return (OptionInfo)CreateValueMethod.MakeGenericMethod(typeof(T)).Invoke(null, null)!;
            return new(typeof(T), T.Name, T.Description, T.Undisclosed, true, false, null, null);
        }

        private static OptionInfo CreateValue<T>() where T : IConsoleOption
        {
            var enumType = typeof(T).GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsoleEnumOption<>))?.GetGenericArguments()[0];
            return new(typeof(T), T.Name, T.Description, T.Undisclosed, false, T.Required, T.DefaultValue, enumType);
        }
    }
}
