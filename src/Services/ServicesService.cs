using LansaNex.Helpers;
using Microsoft.Win32;

namespace LansaNex.Services;

/// <summary>Un service Windows facultatif du catalogue d'optimisation.</summary>
public class WinService
{
    public string Name { get; init; } = "";
    public string Title { get; init; } = "";
    public string? Description { get; init; }
    public bool Aggressive { get; init; }
    /// <summary>Démarrage Windows d'origine, remis par Enable : "auto", "delayed-auto" ou "demand".</summary>
    internal string DefaultStart { get; init; } = "demand";
    /// <summary>Lu en direct dans le registre, donc à jour après Disable/Enable.</summary>
    public bool IsDisabled => ServicesService.IsDisabled(Name);
}

/// <summary>
/// Catalogue des services Windows facultatifs : désactivation (démarrage « Désactivé » + arrêt) et
/// réactivation (démarrage d'origine). Ne lève jamais : l'état se relit avec IsDisabled.
/// </summary>
public static class ServicesService
{
    const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";

    static readonly WinService[] Catalogue =
    {
        new() { Name = "DiagTrack", Title = "Télémétrie (Expériences utilisateur connectées)", DefaultStart = "auto",
                Description = "Envoie en continu des données d'utilisation à Microsoft." },
        new() { Name = "dmwappushservice", Title = "Routage des messages push WAP",
                Description = "Relais de la télémétrie ; inutile sur un PC personnel." },
        new() { Name = "SysMain", Title = "SysMain (Superfetch)", DefaultStart = "auto",
                Description = "Précharge les applications en mémoire ; accès disque constants, inutile sur SSD." },
        new() { Name = "WSearch", Title = "Windows Search (indexation)", DefaultStart = "delayed-auto", Aggressive = true,
                Description = "Indexe les fichiers en arrière-plan. Désactivé, la recherche du menu Démarrer est plus lente." },
        new() { Name = "MapsBroker", Title = "Gestionnaire des cartes téléchargées", DefaultStart = "delayed-auto",
                Description = "Met à jour les cartes hors ligne de l'application Cartes." },
        new() { Name = "lfsvc", Title = "Service de géolocalisation",
                Description = "Fournit la position du PC aux applications." },
        new() { Name = "RetailDemo", Title = "Mode démonstration en magasin",
                Description = "Sert uniquement aux PC d'exposition en magasin." },
        new() { Name = "Fax", Title = "Fax",
                Description = "Envoi et réception de fax." },
        new() { Name = "WerSvc", Title = "Rapport d'erreurs Windows",
                Description = "Collecte et envoie les rapports de plantage à Microsoft." },
        new() { Name = "WMPNetworkSvc", Title = "Partage réseau du Lecteur Windows Media",
                Description = "Partage la bibliothèque multimédia sur le réseau local." },
        new() { Name = "wisvc", Title = "Programme Windows Insider",
                Description = "Inutile si vous ne testez pas les préversions de Windows." },
        new() { Name = "TrkWks", Title = "Suivi de liens distribués", DefaultStart = "auto",
                Description = "Suit les raccourcis vers des fichiers déplacés sur le réseau." },
        new() { Name = "PcaSvc", Title = "Assistant Compatibilité des programmes", DefaultStart = "auto",
                Description = "Surveille les anciens programmes pour proposer des réglages de compatibilité." },
        new() { Name = "PhoneSvc", Title = "Service téléphonique",
                Description = "Gère l'état téléphonique (liaison avec un mobile)." },
        new() { Name = "SEMgrSvc", Title = "Paiements et NFC",
                Description = "Paiements sans contact et éléments sécurisés NFC." },
        new() { Name = "Spooler", Title = "Spouleur d'impression", DefaultStart = "auto", Aggressive = true,
                Description = "Gère les impressions. Désactivé, plus aucune imprimante ne fonctionne." },
        new() { Name = "bthserv", Title = "Prise en charge Bluetooth", Aggressive = true,
                Description = "Désactivé, casques, manettes et souris Bluetooth ne se connectent plus." },
        new() { Name = "XblGameSave", Title = "Sauvegarde de jeux Xbox Live", Aggressive = true,
                Description = "Synchronise les sauvegardes des jeux Xbox / Game Pass." },
        new() { Name = "XblAuthManager", Title = "Authentification Xbox Live", Aggressive = true,
                Description = "Connexion Xbox Live ; nécessaire aux jeux Game Pass." },
    };

    /// <summary>Les services du catalogue présents sur ce PC.</summary>
    public static List<WinService> GetServices() => Catalogue.Where(s => Exists(s.Name)).ToList();

    public static bool Exists(string serviceName)
    {
        try { using var k = Registry.LocalMachine.OpenSubKey(ServicesKey + serviceName); return k != null; }
        catch { return false; }
    }

    /// <summary>Démarrage « Désactivé » (Start = 4).</summary>
    public static bool IsDisabled(string serviceName)
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(ServicesKey + serviceName);
            return k?.GetValue("Start") is int start && start == 4;
        }
        catch { return false; }
    }

    public static void Disable(WinService service)
    {
        // sc.exe refuses some protected services: the Start value is then written directly.
        if (ProcessRunner.Run("sc.exe", $"config \"{service.Name}\" start= disabled", 15000).ExitCode != 0)
            SetStart(service.Name, 4, false);
        ProcessRunner.Run("sc.exe", $"stop \"{service.Name}\"", 15000);
    }

    public static void Enable(WinService service)
    {
        if (ProcessRunner.Run("sc.exe", $"config \"{service.Name}\" start= {service.DefaultStart}", 15000).ExitCode != 0)
            SetStart(service.Name, service.DefaultStart == "demand" ? 3 : 2, service.DefaultStart == "delayed-auto");
        if (service.DefaultStart != "demand")
            ProcessRunner.Run("sc.exe", $"start \"{service.Name}\"", 15000);
    }

    static void SetStart(string serviceName, int start, bool delayed)
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(ServicesKey + serviceName, true);
            if (k == null) return;
            k.SetValue("Start", start, RegistryValueKind.DWord);
            if (start == 2) k.SetValue("DelayedAutostart", delayed ? 1 : 0, RegistryValueKind.DWord);
        }
        catch { }
    }
}
