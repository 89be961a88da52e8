/*
 * Code-behind for a settings panel. Once the control is loaded, it fills its controls from static
 * services, and it writes user changes back to those services. Scheduled maintenance settings go
 * both ways through ScheduledOptimizeService, with a loading flag that stops programmatic updates
 * from saving. Accent swatches and auto-clean buttons are built in code as Borders, and the whole
 * set is rebuilt after each click so the highlight follows the stored value. Long actions run
 * awaited, with their button disabled and a status text set before and after. Successful system
 * actions are also logged through CloudService without waiting for the log call.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LansaNex.Services;

namespace LansaNex.Views;

public partial class SettingsView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// The version label is set at once, but the panels and toggles are filled in the Loaded
    /// handler. WPF can raise Loaded again when the control re-enters the visual tree, so each
    /// Build method clears its panel before adding children.
    /// </summary>
    public SettingsView()
    {
        InitializeComponent();
        VersionLabel.Text = $"Version {AppVersion.Current} • Windows 10/11 (x64) • by Valvovel";
        Loaded += (_, _) =>
        {
            BuildAccents();
            BuildAutoClean();
            StartupToggle.IsChecked = SystemToolsService.IsRunAtStartup();
            LoadSchedule();
        };
    }

    /// <summary>
    /// This flag is true while LoadSchedule writes stored values into the controls. If a control's
    /// change event reaches SaveSchedule mid-load, the save is skipped. Otherwise, setting the
    /// toggle before the slider would save the slider's old value.
    /// </summary>
    private bool _schedLoading;

    /// <summary>
    /// The flag is cleared before ShowNextRun, which only reads service state and never saves.
    /// </summary>
    private void LoadSchedule()
    {
        _schedLoading = true;
        SchedToggle.IsChecked = ScheduledOptimizeService.Enabled;
        SchedIntervalSlider.Value = ScheduledOptimizeService.IntervalDays;
        SchedCleanup.IsChecked = ScheduledOptimizeService.DoCleanup;
        SchedMemory.IsChecked = ScheduledOptimizeService.DoMemory;
        SchedIntervalLabel.Text = IntervalText();
        _schedLoading = false;
        ShowNextRun();
    }

    /// <summary>
    /// The slider value is truncated to an int. The values 30, 7 and 1 get their own wording, and
    /// any other value such as 14 falls through to the generic "every 14 days" form.
    /// </summary>
    private string IntervalText()
    {
        int d = (int)SchedIntervalSlider.Value;
        if (d == 30) return "Fréquence : tous les mois";
        if (d == 7) return "Fréquence : toutes les semaines";
        if (d == 1) return "Fréquence : tous les jours";
        return $"Fréquence : tous les {d} jours";
    }

    /// <summary>
    /// When scheduling is off, the status shows the disabled message and no dates. A LastRun equal
    /// to DateTime.MinValue is shown as never having run, and NextRun is formatted as a day only.
    /// </summary>
    private void ShowNextRun()
    {
        if (!ScheduledOptimizeService.Enabled)
        {
            SchedStatus.Text = "Entretien automatique désactivé.";
            return;
        }
        DateTime last = ScheduledOptimizeService.LastRun;
        string l = last == DateTime.MinValue ? "jamais" : last.ToString("dd/MM/yyyy 'à' HH:mm");
        SchedStatus.Text = $"Dernier entretien : {l} · prochain prévu le {ScheduledOptimizeService.NextRun:dd/MM/yyyy}";
    }

    /// <summary>
    /// The null check is needed because the slider can raise ValueChanged while InitializeComponent
    /// is still setting its initial Value, before the label exists. The label is then refreshed and
    /// the schedule saved, unless LoadSchedule is in progress.
    /// </summary>
    private void SchedInterval_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (SchedIntervalLabel == null) return;
        SchedIntervalLabel.Text = IntervalText();
        SaveSchedule();
    }

    private void Sched_Changed(object sender, RoutedEventArgs e) => SaveSchedule();

    /// <summary>
    /// All four settings are copied from the controls before a single Save call, so the service
    /// never persists a mix of old and new values. ShowNextRun then refreshes the status from the
    /// just-saved values.
    /// </summary>
    private void SaveSchedule()
    {
        if (_schedLoading) return;
        ScheduledOptimizeService.Enabled = SchedToggle.IsChecked == true;
        ScheduledOptimizeService.IntervalDays = (int)SchedIntervalSlider.Value;
        ScheduledOptimizeService.DoCleanup = SchedCleanup.IsChecked == true;
        ScheduledOptimizeService.DoMemory = SchedMemory.IsChecked == true;
        ScheduledOptimizeService.Save();
        ShowNextRun();
    }

    /// <summary>
    /// RunAsync returns the text shown as the result. Any exception is replaced by a generic
    /// failure message, and the finally block re-enables the button on both paths.
    /// </summary>
    private async void SchedRun_Click(object sender, RoutedEventArgs e)
    {
        SchedRunBtn.IsEnabled = false;
        SchedStatus.Text = "Entretien en cours…";
        try
        {
            SchedStatus.Text = await ScheduledOptimizeService.RunAsync(false);
        }
        catch { SchedStatus.Text = "L'entretien n'a pas pu être effectué."; }
        finally { SchedRunBtn.IsEnabled = true; }
    }

    /// <summary>
    /// Each preset gets a swatch, and only the one whose name equals the current theme's name is
    /// marked selected. This method is called on load, after a swatch click and after a profile
    /// import.
    /// </summary>
    private void BuildAccents()
    {
        AccentPanel.Children.Clear();
        string current = ThemeService.Current().Name;
        foreach (var p in ThemeService.Presets)
            AccentPanel.Children.Add(MakeSwatch(p, p.Name == current));
    }

    /// <summary>
    /// The swatch fills diagonally from the preset's Primary colour to its Secondary colour. Both
    /// strings go through ColorConverter.ConvertFromString, so they must be in a format it parses,
    /// such as "#RRGGBB". The selected swatch gets a 2.5 white border, and the preset is kept in
    /// Tag.
    /// </summary>
    private Border MakeSwatch(AccentPreset p, bool selected)
    {
        var b = new Border
        {
            Width = 160, Height = 60, CornerRadius = new CornerRadius(12),
            Background = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0), EndPoint = new Point(1, 1),
                GradientStops = new GradientStopCollection
                {
                    new GradientStop((Color)ColorConverter.ConvertFromString(p.Primary), 0),
                    new GradientStop((Color)ColorConverter.ConvertFromString(p.Secondary), 1)
                }
            },
            Margin = new Thickness(0, 0, 12, 12),
            Cursor = System.Windows.Input.Cursors.Hand,
            BorderBrush = selected ? System.Windows.Media.Brushes.White : System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(selected ? 2.5 : 0),
            Tag = p
        };
        b.Child = new TextBlock
        {
            Text = p.Name, Foreground = System.Windows.Media.Brushes.White,
            FontWeight = FontWeights.SemiBold, FontSize = 13,
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(12, 0, 0, 8)
        };
        // A click applies and persists the captured preset, then rebuilds every swatch so the
        // white border moves to the new choice.
        b.MouseLeftButtonUp += (_, _) =>
        {
            ThemeService.Apply(p);
            ThemeService.Save(p);
            BuildAccents();
        };
        return b;
    }

    /// <summary>
    /// CreateRestorePoint runs on the thread pool so the UI stays responsive. Its result and error
    /// text are passed back through the captured locals ok and err, and read only after the await.
    /// </summary>
    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        RestoreBtn.IsEnabled = false;
        StatusText.Text = "Création d'un point de restauration…";
        string? err = null;
        bool ok = false;
        await System.Threading.Tasks.Task.Run(() => { ok = RegistryService.CreateRestorePoint("LansaNex", out err); });
        StatusText.Text = ok ? "✓ Point de restauration créé." : "⚠ " + err;
        RestoreBtn.IsEnabled = true;
    }

    /// <summary>
    /// UseShellExecute lets the shell resolve the executable by name.
    /// </summary>
    private void SysRestore_Click(object sender, RoutedEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo("rstrui.exe") { UseShellExecute = true }); }
        catch { StatusText.Text = "⚠ Impossible d'ouvrir la Restauration système."; }
    }

    /// <summary>
    /// The report is built in memory and written to the desktop, replacing any earlier file of the
    /// same name. It is then opened with the default handler for .txt files. Only drive C: is
    /// measured, and the third value from GetDisk is ignored. Only applied tweaks and disabled
    /// services are listed. Any exception along the way shows its message.
    /// </summary>
    private void Report_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var sb = new System.Text.StringBuilder();
            var s = SystemInfoService.Get();
            var (free, total, _) = SystemMonitor.GetDisk("C:\\");
            sb.AppendLine("=== Rapport système — LansaNex ===");
            sb.AppendLine("Date : " + DateTime.Now);
            sb.AppendLine();
            sb.AppendLine("Processeur : " + s.CpuName + $" ({s.Cores} cœurs / {s.Threads} threads)");
            sb.AppendLine("Carte graphique : " + s.GpuName);
            sb.AppendLine($"Mémoire : {s.RamGb:0.#} Go");
            sb.AppendLine("Système : " + s.OsName);
            sb.AppendLine($"Disque C: : {free:0} Go libres / {total:0} Go");
            sb.AppendLine("Plan d'alimentation : " + PowerService.GetActivePlanName());
            sb.AppendLine();
            sb.AppendLine("--- Optimisations registre appliquées ---");
            foreach (var t in RegistryService.GetTweaks()) if (t.IsApplied) sb.AppendLine("  [x] " + t.Title);
            sb.AppendLine();
            sb.AppendLine("--- Services désactivés ---");
            foreach (var sv in ServicesService.GetServices()) if (sv.IsDisabled) sb.AppendLine("  [x] " + sv.Title);

            string path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                "Valvovel_rapport_systeme.txt");
            File.WriteAllText(path, sb.ToString());
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            StatusText.Text = "✓ Rapport enregistré sur le Bureau : Valvovel_rapport_systeme.txt";
        }
        catch (Exception ex) { StatusText.Text = "⚠ " + ex.Message; }
    }

    /// <summary>
    /// Nothing changes unless the user answers Yes.
    /// </summary>
    private async void Reset_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("Réinitialiser TOUS les réglages registre aux valeurs par défaut de Windows ?",
                "Confirmer", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        ResetBtn.IsEnabled = false;
        StatusText.Text = "Réinitialisation de tous les réglages registre…";
        int n = 0;
        // Every tweak is reverted on a worker thread. A tweak whose Revert throws is skipped
        // silently, so n counts only the reverts that returned normally. n is read only after the
        // await completes.
        await System.Threading.Tasks.Task.Run(() =>
        {
            foreach (var t in RegistryService.GetTweaks())
            {
                try { RegistryService.Revert(t); n++; } catch { }
            }
        });
        StatusText.Text = $"✓ {n} réglages remis par défaut. (Services & démarrage se réactivent dans leurs onglets.)";
        ResetBtn.IsEnabled = true;
    }

    /// <summary>
    /// The logging task is discarded. The surrounding try only catches an exception thrown
    /// synchronously before the task is returned, not a failure inside the task.
    /// </summary>
    private async void HibOff_Click(object sender, RoutedEventArgs e)
    {
        ToolStatus.Text = "Désactivation de l'hibernation…";
        bool ok = await SystemToolsService.DisableHibernationAsync();
        ToolStatus.Text = ok ? "✓ Hibernation désactivée (espace disque libéré)." : "⚠ Échec.";
        if (ok) { try { _ = CloudService.LogHistoryAsync("system", "Hibernation désactivée"); } catch { } }
    }

    private async void HibOn_Click(object sender, RoutedEventArgs e)
    {
        ToolStatus.Text = "Réactivation de l'hibernation…";
        bool ok = await SystemToolsService.EnableHibernationAsync();
        ToolStatus.Text = ok ? "✓ Hibernation réactivée." : "⚠ Échec.";
        if (ok) { try { _ = CloudService.LogHistoryAsync("system", "Hibernation réactivée"); } catch { } }
    }

    /// <summary>
    /// Only this tool disables its button, since drive optimisation can run for a long time. A
    /// false result is reported as either failure or interruption.
    /// </summary>
    private async void Trim_Click(object sender, RoutedEventArgs e)
    {
        TrimBtn.IsEnabled = false;
        ToolStatus.Text = "Optimisation des lecteurs en cours… (peut prendre un moment)";
        bool ok = await SystemToolsService.OptimizeDrivesAsync();
        ToolStatus.Text = ok ? "✓ Lecteurs optimisés (TRIM / défragmentation)." : "⚠ Échec ou interrompu.";
        if (ok) { try { _ = CloudService.LogHistoryAsync("system", "Lecteurs optimisés (TRIM)"); } catch { } }
        TrimBtn.IsEnabled = true;
    }

    private async void Winsock_Click(object sender, RoutedEventArgs e)
    {
        ToolStatus.Text = "Réinitialisation de Winsock…";
        bool ok = await SystemToolsService.ResetWinsockAsync();
        ToolStatus.Text = ok ? "✓ Winsock réinitialisé. Redémarre pour finaliser." : "⚠ Échec.";
        if (ok) { try { _ = CloudService.LogHistoryAsync("system", "Winsock réinitialisé"); } catch { } }
    }

    private async void Arp_Click(object sender, RoutedEventArgs e)
    {
        ToolStatus.Text = "Vidage de la table ARP…";
        bool ok = await SystemToolsService.FlushArpAsync();
        ToolStatus.Text = ok ? "✓ Table ARP vidée." : "⚠ Échec.";
        if (ok) { try { _ = CloudService.LogHistoryAsync("system", "Table ARP vidée"); } catch { } }
    }

    /// <summary>
    /// The handler reads IsChecked after the click has already toggled it, so "on" is the new state
    /// to apply.
    /// </summary>
    private void Startup_Click(object sender, RoutedEventArgs e)
    {
        bool on = StartupToggle.IsChecked == true;
        SystemToolsService.SetRunAtStartup(on);
        ToolStatus.Text = on ? "✓ Valvovel se lancera au démarrage de Windows." : "✓ Lancement au démarrage désactivé.";
        try { _ = CloudService.LogHistoryAsync("system", on ? "Lancement au démarrage activé" : "Lancement au démarrage désactivé"); } catch { }
    }

    /// <summary>
    /// The choices are fixed at 0, 5, 15, 30 and 60 minutes, where 0 means off. If the stored value
    /// matches none of them, no button is highlighted.
    /// </summary>
    private void BuildAutoClean()
    {
        AutoCleanPanel.Children.Clear();
        int current = SettingsStore.GetAutoCleanMinutes();
        var options = new[] { (0, "Off"), (5, "5 min"), (15, "15 min"), (30, "30 min"), (60, "60 min") };
        foreach (var (minutes, label) in options)
            AutoCleanPanel.Children.Add(MakeIntervalButton(minutes, label, minutes == current));
    }

    /// <summary>
    /// All colours come from resources through FindResource, which throws if a key is missing. A
    /// selected button gets the alternate surface, the cyan border and the full text brush.
    /// </summary>
    private Border MakeIntervalButton(int minutes, string label, bool selected)
    {
        var b = new Border
        {
            CornerRadius = new CornerRadius(10),
            Background = selected ? (Brush)FindResource("SurfaceAltBrush") : Brushes.Transparent,
            BorderBrush = selected ? (Brush)FindResource("CyanBrush") : (Brush)FindResource("BorderBrush"),
            BorderThickness = new Thickness(selected ? 1.6 : 1),
            Padding = new Thickness(18, 9, 18, 9),
            Margin = new Thickness(0, 0, 10, 10),
            Cursor = System.Windows.Input.Cursors.Hand
        };
        b.Child = new TextBlock
        {
            Text = label,
            Foreground = (Brush)FindResource(selected ? "TextBrush" : "TextMutedBrush"),
            FontWeight = FontWeights.SemiBold, FontSize = 13
        };
        // A click stores the captured minutes and then rebuilds the buttons, so the highlight
        // moves before the status text is updated.
        b.MouseLeftButtonUp += (_, _) =>
        {
            SettingsStore.SetAutoCleanMinutes(minutes);
            BuildAutoClean();
            AutoStatus.Text = minutes == 0 ? "Nettoyage automatique désactivé."
                : $"✓ Nettoyage RAM automatique toutes les {minutes} min.";
        };
        return b;
    }

    /// <summary>
    /// SetUltimate runs on the thread pool. A false result is reported to the user as the plan
    /// being unavailable on this machine.
    /// </summary>
    private async void Ultimate_Click(object sender, RoutedEventArgs e)
    {
        UltimateBtn.IsEnabled = false;
        AutoStatus.Text = "Activation du plan Performances ultimes…";
        bool ok = await System.Threading.Tasks.Task.Run(() => PowerService.SetUltimate());
        AutoStatus.Text = ok ? "✓ Plan « Performances ultimes » activé." : "⚠ Échec (plan indisponible sur ce PC).";
        if (ok) { try { _ = CloudService.LogHistoryAsync("system", "Plan « Performances ultimes » activé"); } catch { } }
        UltimateBtn.IsEnabled = true;
    }

    /// <summary>
    /// The profile is captured before the dialog opens. If the user cancels, nothing is written,
    /// and the counts shown come from the captured profile.
    /// </summary>
    private void Export_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var profile = ProfileService.Capture();
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                FileName = "valvovel_profil.json",
                Filter = "Profil Valvovel (*.json)|*.json",
                DefaultExt = ".json"
            };
            if (dlg.ShowDialog() == true)
            {
                File.WriteAllText(dlg.FileName, ProfileService.Serialize(profile));
                ProfileStatus.Text = $"✓ Config exportée ({profile.Tweaks.Count} tweaks, {profile.Services.Count} services).";
            }
        }
        catch (Exception ex) { ProfileStatus.Text = "⚠ " + ex.Message; }
    }

    /// <summary>
    /// A null result from Deserialize is reported as an invalid file, before the button is disabled
    /// or anything is applied. ProfileService.Apply runs on a worker thread and returns the summary
    /// text.
    /// </summary>
    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Profil Valvovel (*.json)|*.json", DefaultExt = ".json" };
            if (dlg.ShowDialog() != true) return;
            var profile = ProfileService.Deserialize(File.ReadAllText(dlg.FileName));
            if (profile == null) { ProfileStatus.Text = "⚠ Fichier de profil invalide."; return; }

            ImportBtn.IsEnabled = false;
            ProfileStatus.Text = "Application du profil…";
            string summary = await System.Threading.Tasks.Task.Run(() => ProfileService.Apply(profile));

            // Apply accent if present
            if (!string.IsNullOrEmpty(profile.Accent))
            {
                // The accent is set after the await, back on the UI thread. A name that matches no
                // preset is ignored, so the current theme stays.
                var preset = ThemeService.Presets.FirstOrDefault(x => x.Name == profile.Accent);
                if (preset != null) { ThemeService.Apply(preset); ThemeService.Save(preset); BuildAccents(); }
            }

            ProfileStatus.Text = "✓ Profil importé : " + summary + ". Un redémarrage finalise certains réglages.";
            ImportBtn.IsEnabled = true;
        }
        catch (Exception ex) { ProfileStatus.Text = "⚠ " + ex.Message; ImportBtn.IsEnabled = true; }
    }
}
