/*
 * Writes console entries as one JSON object per line, collecting fragments in a buffer until a
 * line ending arrives. The lock keeps the shared buffer and console output consistent across
 * threads.
 */
using System;
using System.Text;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared.ConsoleWriting;

public class JsonSerializedConsoleWriterOutput : IConsoleWriterOutput
{
    private readonly object _syncRoot = new object();
    private readonly StringBuilder _continueOutputBuffer = new StringBuilder();

    public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding)
    {
        lock (_syncRoot)
        {
            // Other entry types are dropped before they reach the buffer.
            if (entryType != ConsoleWriterEntryType.Info && entryType != ConsoleWriterEntryType.Error)
            {
                return;
            }

            _continueOutputBuffer.Append(entry);
            switch (lineEnding)
            {
                case ConsoleLineEnding.NewLine:
                    // Example: Write(Info, "a", None) then Write(Error, "b", NewLine) prints one
                    // object with Entry "ab" and EntryType "Error".
                    Console.WriteLine(JsonConvert.SerializeObject(new { EntryType = entryType.ToString(), Entry = _continueOutputBuffer.ToString() }));
                    _continueOutputBuffer.Clear();
                    break;
                case ConsoleLineEnding.None:
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(lineEnding), lineEnding, null);
            }
        }
    }
}
