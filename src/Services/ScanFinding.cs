using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;

namespace LansaNex.Services;

/// <summary>
/// Public fields with defaults, so a finding is never null in any of them; Severity starts as
/// "info".
/// </summary>
public class ScanFinding
{
    public string Severity = "info";
    public string Title = "";
    public string Detail = "";
    public string Path = "";
}
