using Microsoft.Win32;

namespace LansaNex.Models;

/// <summary>Ruche de registre d'une valeur de réglage (le nom est affiché tel quel).</summary>
public enum Hive { HKLM, HKCU }

/// <summary>Une valeur de registre d'un réglage : valeur optimisée et valeur par défaut (null = supprimer).</summary>
public class RegChange
{
    public Hive Hive { get; set; }
    public string Path { get; set; } = "";
    public string Name { get; set; } = "";
    public RegistryValueKind Kind { get; set; } = RegistryValueKind.DWord;
    public object OptimizedValue { get; set; } = 0;
    public object? DefaultValue { get; set; }
}

/// <summary>Une optimisation de registre du catalogue (RegistryService).</summary>
public class Tweak
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Description { get; set; }
    public string Category { get; set; } = "";
    public List<RegChange> Changes { get; } = new();
    public bool Recommended { get; set; } = true;
    public bool Aggressive { get; set; }
    public bool RequiresRestart { get; set; }
    public bool IsApplied { get; set; }
}
