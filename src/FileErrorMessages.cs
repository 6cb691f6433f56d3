/// <summary>
/// Messages of CryptoHelpers' file handling.
/// </summary>
internal static class FileErrorMessages
{
    internal const string wzn = "Could not delete file {1}: {0}";
    internal const string wzo = "Licensing";
}
