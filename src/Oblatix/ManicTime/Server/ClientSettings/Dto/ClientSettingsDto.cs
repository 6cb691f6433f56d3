namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>
/// Settings handed to the clients, kept under "clientSettings" in the settings file.
/// </summary>
public class ClientSettingsDto
{
    public LicensingSettingsDto Licensing { get; set; } = new();
}

public class LicensingSettingsDto
{
    public string? License { get; set; }
}
