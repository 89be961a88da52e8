namespace LansaNex.Services;

/// <summary>Opérations en cours (imbriquables, depuis n'importe quel thread) :
/// <c>using var _ = BusyState.Enter("…")</c>. Une mise à jour obligatoire attend qu'il n'y en ait plus.</summary>
public static class BusyState
{
    private static readonly object _lock = new();
    private static readonly List<string> _labels = new();

    public static IDisposable Enter(string label)
    {
        lock (_lock) _labels.Add(label);
        return new Scope(label);
    }

    public static bool IsBusy { get { lock (_lock) return _labels.Count > 0; } }

    /// <summary>Libellé de l'opération la plus récente, vide si aucune.</summary>
    public static string CurrentLabel { get { lock (_lock) return _labels.Count > 0 ? _labels[^1] : ""; } }

    private sealed class Scope(string label) : IDisposable
    {
        private int _done;
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _done, 1) == 1) return;
            lock (_lock) _labels.RemoveAt(_labels.LastIndexOf(label));
        }
    }
}
