/// <summary>
/// Messages of CryptoHelpers' file handling.
/// </summary>
internal static class FileErrorMessages
{
    internal const string CouldNotDeleteFile = "Could not delete file {1}: {0}";
    internal const string TraceCategory = "Licensing";
}
