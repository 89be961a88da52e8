/*
 * Lists fixed disk volumes as cards, each with a button that asks for confirmation and then runs
 * an optimization through DiskOptimizeService: TRIM for SSDs, defragmentation otherwise. Build
 * recreates the rows on load and on Refresh. Optimize_Click disables every row button, shows the
 * cancel button, streams progress lines into the status text and re-enables the buttons when the
 * job returns. The shared CancellationTokenSource links Cancel_Click to the running job. Its state
 * after the await decides whether the run is reported as cancelled or logged to history.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using LansaNex.Services;

namespace LansaNex.Views;

public partial class DiskOptimizeView : UserControl, IRefreshable
{
    public DiskOptimizeView()
    {
        InitializeComponent();
        // Build runs on every Loaded event, so the rows are rebuilt each time the view is attached
        // to the visual tree again.
        Loaded += (_, _) => Build();
    }

    public void Refresh() => Build();

    /// <summary>
    /// Holds only the buttons of the current rows; Build clears it together with the panel, so
    /// SetButtons never touches discarded buttons.
    /// </summary>
    private readonly List<Button> _buttons = new();
    /// <summary>
    /// Replaced at the start of each run and kept afterwards; Cancel_Click cancels whichever source
    /// was created last.
    /// </summary>
    private CancellationTokenSource? _cts;

    private void Build()
    {
        VolPanel.Children.Clear();
        _buttons.Clear();
        var vols = DiskOptimizeService.GetVolumes();
        // With no volumes, only a caption is shown and _buttons stays empty.
        if (vols.Count == 0) { VolPanel.Children.Add(new TextBlock { Style = (Style)FindResource("Caption"), Text = "Aucun disque fixe détecté." }); return; }
        foreach (var v in vols) VolPanel.Children.Add(MakeRow(v));
        // While a job runs (its cancel button shows), the new buttons stay disabled until it ends.
        SetButtons(CancelBtn.Visibility != Visibility.Visible);
    }

    private Border MakeRow(DiskVolume v)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal };
        // The label is appended after two spaces only when it has visible text, e.g. "C:  System";
        // otherwise the title is just "C:".
        titleRow.Children.Add(new TextBlock { Style = (Style)FindResource("H2"), Text = v.Letter + ":" + (string.IsNullOrWhiteSpace(v.Label) ? "" : "  " + v.Label), VerticalAlignment = VerticalAlignment.Center });
        titleRow.Children.Add(Pill(v.MediaType));
        left.Children.Add(titleRow);
        // The hint has three cases: SSD, known non-SSD, and unknown type. Sizes are rounded to
        // whole gigabytes, e.g. 123.6 shows as "124".
        left.Children.Add(new TextBlock
        {
            Style = (Style)FindResource("Caption"),
            Margin = new Thickness(0, 4, 0, 0),
            Text = $"{v.FreeGb:0} Go libres / {v.TotalGb:0} Go" + (v.IsSsd ? "   ·   SSD → TRIM (pas de défragmentation)" : (v.Known ? "   ·   HDD → défragmentation" : "   ·   type inconnu → optimisation automatique"))
        });
        Grid.SetColumn(left, 0);

        // Tag carries the volume so that Optimize_Click can recover it from the sender.
        var btn = new Button { Style = (Style)FindResource("NeonButton"), Content = v.IsSsd ? "Optimiser (TRIM)" : "Défragmenter", Tag = v, Height = 42, MinWidth = 150, VerticalAlignment = VerticalAlignment.Center };
        btn.Click += Optimize_Click;
        _buttons.Add(btn);
        Grid.SetColumn(btn, 1);

        g.Children.Add(left); g.Children.Add(btn);
        return new Border { Style = (Style)FindResource("Card"), Padding = new Thickness(16, 12, 16, 12), Margin = new Thickness(0, 0, 0, 10), Child = g };
    }

    private Border Pill(string text) => new()
    {
        CornerRadius = new CornerRadius(7), Background = (System.Windows.Media.Brush)FindResource("SurfaceAltBrush"),
        Padding = new Thickness(9, 3, 9, 3), Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = text, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = (System.Windows.Media.Brush)FindResource("CyanBrush") }
    };

    private async void Optimize_Click(object sender, RoutedEventArgs e)
    {
        var v = (DiskVolume)((Button)sender).Tag;
        string action = v.IsSsd ? "Optimiser (TRIM) le SSD" : "Défragmenter";
        var r = MessageBox.Show(
            v.IsSsd ? $"Un TRIM va être envoyé au SSD (rapide, sans usure). Aucune défragmentation : c'est volontaire et sain pour un SSD." : $"La défragmentation peut prendre plusieurs minutes selon la taille et la fragmentation du disque. Vous pouvez continuer à utiliser votre PC pendant l'opération.",
            $"{action} {v.Letter}: ?", MessageBoxButton.YesNo, MessageBoxImage.Question);
        // Any answer but Yes, including closing the dialog, returns before any state changes.
        if (r != MessageBoxResult.Yes) return;

        SetButtons(false);
        CancelBtn.Visibility = Visibility.Visible;
        StatusText.Text = (v.IsSsd ? "TRIM en cours sur " : "Défragmentation en cours sur ") + v.Letter + ":…";
        _cts = new CancellationTokenSource();
        // A Progress created on the UI thread posts its lines back to that thread; blank lines are
        // skipped so the last meaningful status stays visible.
        var prog = new Progress<string>(line => { if (!string.IsNullOrWhiteSpace(line)) StatusText.Text = line; });

        // The busy scope is disposed as soon as the await completes, before the UI is reset.
        using (BusyState.Enter("Optimisation disque " + v.Letter))
            await DiskOptimizeService.OptimizeAsync(v, prog, _cts.Token);

        CancelBtn.Visibility = Visibility.Collapsed;
        // Whether the run was cancelled is read from the token source, not from the result of the
        // awaited call.
        StatusText.Text = _cts.IsCancellationRequested ? "Optimisation annulée." : $"✓ Terminé — {v.Letter}: " + (v.IsSsd ? "(TRIM effectué)" : "(défragmentation effectuée)") + ".";
        // History is logged fire-and-forget, and only for runs that were not cancelled. The try
        // only catches exceptions thrown synchronously when the call starts.
        if (!_cts.IsCancellationRequested) { try { _ = CloudService.LogHistoryAsync("disk", (v.IsSsd ? "TRIM SSD " : "Défragmentation ") + v.Letter + ":", "Optimisation disque effectuée"); } catch { } }
        SetButtons(true);
    }

    /// <summary>
    /// The status switches to the cancelling message at once; Optimize_Click sets the final text
    /// when the job returns.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) { try { _cts?.Cancel(); } catch { } StatusText.Text = "Annulation en cours…"; }

    /// <summary>
    /// Applies to every row button at once, so this view can start only one optimization at a time.
    /// </summary>
    private void SetButtons(bool on) { foreach (var b in _buttons) b.IsEnabled = on; }
}
