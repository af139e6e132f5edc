// Stand-in for the maker's ConsoleMan command-line framework: command and option declarations.
namespace ConsoleMan;

/// <summary>A named group of subcommands (or the program itself).</summary>
public interface IConsoleCommandContainer
{
    static abstract string Name { get; }
    static abstract string Description { get; }
    /// <summary>Hidden commands still run but are left out of the usage text.</summary>
    static virtual bool Undisclosed => false;
    static abstract void Configure(ICommandBuilder builder);
}

/// <summary>A command that runs; its Configure adds options.</summary>
public interface IConsoleCommand : IConsoleCommandContainer
{
    static abstract Task<int> ExecuteAsync(CommandContext context, CancellationToken cancellationToken);
}

public interface ICommandBuilder
{
    ICommandBuilder WithCommand<TCommand>() where TCommand : IConsoleCommandContainer;
    ICommandBuilder WithOption<TOption>() where TOption : IConsoleOptionBase;
}

/// <summary>Members shared by value options and flags.</summary>
public interface IConsoleOptionBase
{
    /// <summary>The option as typed, e.g. "--file" or "-s".</summary>
    static abstract string Name { get; }
    static abstract string Description { get; }
    static virtual bool Undisclosed => false;
}

/// <summary>An option that takes a value: "--name=value" or "--name value".</summary>
public interface IConsoleOption : IConsoleOptionBase
{
    /// <summary>A required option with no <see cref="DefaultValue"/> must be given.</summary>
    static abstract bool Required { get; }
    static virtual string? DefaultValue => null;
}

/// <summary>An option whose value must name a member of <typeparamref name="TEnum"/> (case-insensitive).</summary>
public interface IConsoleEnumOption<TEnum> : IConsoleOption where TEnum : struct, Enum;

/// <summary>An option without a value; it is either present or not.</summary>
public interface IConsoleFlagOption : IConsoleOptionBase;
