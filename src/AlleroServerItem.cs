using System.Windows.Media;
using ReactiveUI;

namespace v2rayN.Views;

/// <summary>A server row in the server list and the quick strip.</summary>
public sealed class AlleroServerItem : ReactiveObject
{
    private string _ping = "";
    private bool _isSelected;

    public string IndexId { get; init; } = "";
    public string Name { get; init; } = "";
    public string Country { get; init; } = "";
    public string CodeText { get; init; } = "";
    public ImageSource? Flag { get; init; }

    /// <summary>
    /// Ping and IsSelected raise change notifications because they change after the row is built.
    /// The init-only properties stay fixed.
    /// </summary>
    public string Ping
    {
        get => _ping;
        set => this.RaiseAndSetIfChanged(ref _ping, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => this.RaiseAndSetIfChanged(ref _isSelected, value);
    }
}
