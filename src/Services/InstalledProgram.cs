namespace LansaNex.Services;

/// <summary>Un programme installé, lu dans les clés Uninstall du registre (ProgramsService).</summary>
public class InstalledProgram
{
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string? Publisher { get; set; }
    public string UninstallString { get; set; } = "";
}
