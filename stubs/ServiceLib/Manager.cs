// Stand-in for the host library's managers: the config with its subscriptions and servers in one
// JSON file beside the program, and the notice queue that the start shows as toasts.
using System.Diagnostics;
using System.Text.Json;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Dto;
using ServiceLib.Models.Entities;

namespace ServiceLib.Manager;

public sealed class AppManager
{
    internal static string ConfigPath { get; } = Path.Combine(AppContext.BaseDirectory, "config.json");

    public static AppManager Instance { get; } = new();

    public Config Config { get; } = Load();

    private static Config Load()
    {
        try
        {
            return JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath)) ?? new Config();
        }
        catch (Exception e) when (e is IOException or JsonException)
        {
            return new Config();
        }
    }

    public Task<List<SubItem>?> SubItems() => Task.FromResult<List<SubItem>?>(Config.SubItems.ToList());

    public Task<List<ProfileItem>?> ProfileItems(string subid) =>
        Task.FromResult<List<ProfileItem>?>(Config.ProfileItems.Where(t => subid == "" || t.Subid == subid).ToList());

    public async Task<List<ProfileItemModel>?> ProfileModels(string subid, string filter) =>
        (await ProfileItems(subid))!
            .Where(t => filter == "" || t.Remarks.Contains(filter, StringComparison.OrdinalIgnoreCase))
            .Select(t => new ProfileItemModel { IndexId = t.IndexId, Remarks = t.Remarks })
            .ToList();

    /// <summary>Starts the program again elevated and ends this one; stays when elevation is refused.</summary>
    public void RebootAsAdmin()
    {
        try
        {
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true, Verb = "runas" });
        }
        catch (Exception)
        {
            return;
        }
        Environment.Exit(0);
    }
}

public sealed class NoticeManager
{
    public static NoticeManager Instance { get; } = new();

    /// <summary>Raised for every message, on the caller's thread.</summary>
    public event Action<string>? Notice;

    public void Enqueue(string message) => Notice?.Invoke(message);
}
