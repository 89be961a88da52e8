using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LansaNex.Services;

namespace LansaNex.Views;

/// <summary>Historique des actions enregistrées, avec annulation.</summary>
public partial class JournalView : UserControl, IRefreshable
{
    /// <summary>
    /// Rows are rebuilt from scratch on load, on Refresh, and whenever ActivityLog raises Changed,
    /// so the list never keeps stale rows.
    /// </summary>
    public JournalView()
    {
        InitializeComponent();
        Loaded += (_, _) => Build();
        // The handler on the static Changed event is never removed, so each instance keeps
        // receiving rebuilds for as long as the log exists. Record runs on worker threads too
        // (game and one-click optimisations), so the rebuild is posted to the UI thread.
        ActivityLog.Changed += () => Dispatcher.InvokeAsync(Build);
    }

    public void Refresh() => Build();

    private void Build()
    {
        // Clearing first lets Build run any number of times without duplicating rows.
        JournalPanel.Children.Clear();
        // An empty log shows a single caption instead of rows and stops there.
        if (ActivityLog.Entries.Count == 0)
        {
            JournalPanel.Children.Add(new TextBlock
            {
                Style = (Style)FindResource("Caption"),
                Text = "Aucune action enregistrée pour le moment.",
                Margin = new Thickness(2, 4, 0, 0)
            });
            return;
        }
        foreach (var e in ActivityLog.Entries)
            JournalPanel.Children.Add(MakeRow(e));
    }

    /// <summary>
    /// An undone entry stays in the list but is dimmed to 0.6 opacity, struck through and marked
    /// "annulé", so history still shows what was reverted.
    /// </summary>
    private Border MakeRow(ActivityEntry entry)
    {
        var sp = new StackPanel();
        sp.Children.Add(new TextBlock
        {
            Style = (Style)FindResource("Caption"),
            Text = entry.Time.ToString("dd/MM HH:mm:ss") + (entry.Undone ? "  •  annulé" : "")
        });
        sp.Children.Add(new TextBlock
        {
            Style = (Style)FindResource("H2"),
            Text = entry.Description,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 3, 0, 0),
            Foreground = (Brush)FindResource(entry.Undone ? "TextMutedBrush" : "TextBrush"),
            TextDecorations = entry.Undone ? TextDecorations.Strikethrough : null
        });

        var border = new Border
        {
            Style = (Style)FindResource("Card"),
            Padding = new Thickness(16, 12, 16, 12),
            Margin = new Thickness(0, 0, 0, 10),
            Child = sp,
            Opacity = entry.Undone ? 0.6 : 1.0
        };
        return border;
    }

    private void UndoLast_Click(object sender, RoutedEventArgs e)
    {
        // UndoLast returns false when there is nothing left to undo, and that gets its own
        // message; an undo that fails is shown with its error.
        try { StatusText.Text = ActivityLog.UndoLast() ? "✓ Dernière action annulée." : "Rien à annuler."; }
        catch (Exception ex) { StatusText.Text = "⚠ Annulation impossible : " + ex.Message; }
    }

    private void UndoAll_Click(object sender, RoutedEventArgs e)
    {
        // Undoing everything asks for confirmation first; any answer other than Yes leaves the log
        // untouched.
        var r = MessageBox.Show("Annuler TOUTES les actions enregistrées ?", "Confirmer",
            MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (r != MessageBoxResult.Yes) return;
        int n = ActivityLog.UndoAll();
        StatusText.Text = $"✓ {n} action(s) annulée(s).";
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        // Only the history is cleared; the changes already applied stay on the machine, as the
        // status text says.
        ActivityLog.ClearHistory();
        StatusText.Text = "Historique effacé (les modifications restent appliquées).";
    }
}
