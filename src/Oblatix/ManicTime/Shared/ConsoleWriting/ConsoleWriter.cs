/*
 * Routes console text through a swappable static Output. The default sink writes to standard
 * output, ignores the entry type, and adds a line break only for NewLine. Info always asks for a
 * line break.
 */
namespace Oblatix.ManicTime.Shared.ConsoleWriting;

public enum ConsoleWriterEntryType
{
    Debug,
    Info,
    Error,
}

public enum ConsoleLineEnding
{
    None,
    NewLine,
}

public interface IConsoleWriterOutput
{
    void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding);
}

public class PlainConsoleWriterOutput : IConsoleWriterOutput
{
    public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding) =>
        Console.Write(lineEnding == ConsoleLineEnding.NewLine ? entry + Environment.NewLine : entry);
}

public static class ConsoleWriter
{
    /// <summary>
    /// Replacing this redirects every later ConsoleWriter call in the process.
    /// </summary>
    public static IConsoleWriterOutput Output { get; set; } = new PlainConsoleWriterOutput();

    public static void Info(string entry) => Output.Write(ConsoleWriterEntryType.Info, entry, ConsoleLineEnding.NewLine);
}
