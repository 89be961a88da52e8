using System.Windows;
using Forms = System.Windows.Forms;

namespace LansaNex.Services;

/// <summary>Icône de la zone de notification : menu Ouvrir / Quitter, double-clic pour rouvrir la
/// fenêtre, notifications système (bulles).</summary>
public static class TrayService
{
    private static Forms.NotifyIcon? _icon;
    private static Window? _main;

    /// <summary>Vrai une fois que l'application doit vraiment quitter : fermer la fenêtre ne la cache plus.</summary>
    public static bool ReallyExit { get; private set; }

    public static void Init(Window main)
    {
        _main = main;
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Ouvrir", null, (_, _) => ShowMain());
        menu.Items.Add("Quitter", null, (_, _) => Quit());
        _icon = new Forms.NotifyIcon { Icon = AppIcon(), Text = "LansaNex", ContextMenuStrip = menu, Visible = true };
        _icon.DoubleClick += (_, _) => ShowMain();
    }

    /// <summary>Bulle de notification ; sans effet avant Init.</summary>
    public static void Notify(string title, string text)
    {
        try { _icon?.ShowBalloonTip(4000, title, text, Forms.ToolTipIcon.Info); } catch { }
    }

    /// <summary>Quitte pour de bon (après l'installation d'une mise à jour ou depuis le menu).</summary>
    public static void Quit()
    {
        ReallyExit = true;
        Application.Current?.Shutdown();
    }

    public static void Dispose()
    {
        if (_icon == null) return;
        _icon.Visible = false;
        _icon.Dispose();
        _icon = null;
    }

    private static void ShowMain()
    {
        if (_main == null) return;
        _main.Show();
        if (_main.WindowState == WindowState.Minimized) _main.WindowState = WindowState.Normal;
        _main.Activate();
    }

    /// <summary>L'icône de l'exécutable lui-même, sinon celle des applications Windows.</summary>
    private static System.Drawing.Icon AppIcon()
    {
        try
        {
            if (Environment.ProcessPath is { } exe && System.Drawing.Icon.ExtractAssociatedIcon(exe) is { } icon)
                return icon;
        }
        catch { }
        return System.Drawing.SystemIcons.Application;
    }
}
