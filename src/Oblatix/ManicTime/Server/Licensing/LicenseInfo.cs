#nullable enable
namespace Oblatix.ManicTime.Server.Licensing;

/// <summary>
/// Class representing parsed result of a license key.
/// </summary>
internal record LicenseInfo(bool IsActive, DateOnly? ExpiresOn, int? Seats, string CustomerName);
