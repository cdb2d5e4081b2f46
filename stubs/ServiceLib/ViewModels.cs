// Stand-in for the host library's view models. The OS proxy setting and the proxy core are not
// rebuilt: the connection flags only change state, which is what the view shows.
using System.Collections.ObjectModel;
using ReactiveUI;
using ServiceLib.Common;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Dto;

namespace ServiceLib.ViewModels;

public sealed class MainWindowViewModel
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Downloads each subscription with a URL ("" for all) and replaces its servers.</summary>
    public async Task UpdateSubscriptionProcess(string subId, bool blProxy)
    {
        Config config = AppManager.Instance.Config;
        foreach (var sub in config.SubItems.Where(t => t.Url.IsNotEmpty() && (subId == "" || t.Id == subId)).ToList())
        {
            try
            {
                int count = await ConfigHandler.AddBatchServers(config, await Http.GetStringAsync(sub.Url), sub.Id, true);
                NoticeManager.Instance.Enqueue(count > 0 ? $"{sub.Remarks}: серверов получено — {count}" : $"{sub.Remarks}: в подписке нет серверов");
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException)
            {
                NoticeManager.Instance.Enqueue($"{sub.Remarks}: не удалось скачать подписку");
            }
        }
    }
}

public sealed class StatusBarViewModel : ReactiveObject
{
    public static StatusBarViewModel Instance { get; } = new();

    private int _systemProxySelected;
    private bool _blSystemProxySet;
    private bool _enableTun;

    private StatusBarViewModel()
    {
        SetDefaultServerRequested = new(indexId =>
        {
            AppManager.Instance.Config.IndexId = indexId;
            ConfigHandler.SaveConfig(AppManager.Instance.Config);
        });
        RefillServers(AppManager.Instance.Config);
    }

    public ObservableCollection<ProfileItemModel> Servers { get; } = new();

    public Request<string> SetDefaultServerRequested { get; }

    /// <summary>1 turns the system proxy on, 0 off.</summary>
    public int SystemProxySelected
    {
        get => _systemProxySelected;
        set
        {
            this.RaiseAndSetIfChanged(ref _systemProxySelected, value);
            BlSystemProxySet = value == 1;
        }
    }

    public bool BlSystemProxySet
    {
        get => _blSystemProxySet;
        private set => this.RaiseAndSetIfChanged(ref _blSystemProxySet, value);
    }

    /// <summary>Turning the tunnel on without admin rights restarts the program elevated.</summary>
    public bool EnableTun
    {
        get => _enableTun;
        set
        {
            if (value && !Utils.IsAdministrator())
            {
                AppManager.Instance.RebootAsAdmin();
                return;
            }
            this.RaiseAndSetIfChanged(ref _enableTun, value);
        }
    }

    internal void RefillServers(Config config)
    {
        Servers.Clear();
        foreach (var item in config.ProfileItems)
            Servers.Add(new ProfileItemModel { IndexId = item.IndexId, Remarks = item.Remarks });
    }
}

/// <summary>A request that the view publishes and the view model carries out.</summary>
public sealed class Request<T>(Action<T> handler)
{
    public void Publish(T value) => handler(value);
}
