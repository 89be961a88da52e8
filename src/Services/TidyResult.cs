/*
 * Holds one operation's outcome: a success flag, moved and skipped counts, an error message and
 * the target folder.
 */
namespace LansaNex.Services;

public class TidyResult
{
    public bool Ok;
    public int Moved, Skipped;
    public string Error = "";
    public string TargetPath = "";     // dossier ciblé
    public string FolderLabel = "";
}
