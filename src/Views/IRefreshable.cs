namespace LansaNex.Views;

/// <summary>Page rechargée par MainWindow à chaque fois qu'elle est affichée.</summary>
public interface IRefreshable
{
    void Refresh();
}
