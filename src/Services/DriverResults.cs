namespace LansaNex.Services;

/// <summary>Carte graphique détectée et son pilote ; les valeurs par défaut signalent « non détecté ».</summary>
public class GpuDriverInfo
{
    public string Name { get; set; } = "GPU inconnu";
    /// <summary>"NVIDIA", "AMD", "Intel" ou "" si inconnu.</summary>
    public string Vendor { get; set; } = "";
    public string DriverVersion { get; set; } = "—";
    public string DriverDate { get; set; } = "—";
}

/// <summary>Pilote installé d'un périphérique clé (inventaire Win32_PnPSignedDriver).</summary>
public class DriverItem
{
    public string Device { get; set; } = "";
    public string Category { get; set; } = "";
    public string Version { get; set; } = "";
    public string Date { get; set; } = "";
    public string Provider { get; set; } = "";
}

/// <summary>Pilote plus récent trouvé dans le catalogue Microsoft Update.</summary>
public class CatalogDriver
{
    public string Title { get; set; } = "";
    public string UpdateId { get; set; } = "";
    public string Version { get; set; } = "";
    public string DateStr { get; set; } = "";
    /// <summary>Périphérique visé et son identifiant matériel réduit (VEN_/DEV_ ou VID_/PID_).</summary>
    public string Device { get; set; } = "";
    public string HardwareId { get; set; } = "";
}

/// <summary>Résultat d'une installation de pilotes (Windows Update ou catalogue).</summary>
public class DriverInstallResult
{
    public bool Ok { get; set; }
    public string Message { get; set; } = "";
    public int Count { get; set; }
    public bool RebootRequired { get; set; }
}

/// <summary>Dernier pilote publié par le constructeur (recherche NVIDIA en ligne).</summary>
public class OnlineDriverResult
{
    public bool Ok { get; set; }
    public string LatestVersion { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public string? Error { get; set; }
}
