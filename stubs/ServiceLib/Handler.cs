// Stand-in for the host library's handlers: saving the config, reading pasted or downloaded share
// links into servers, and the Windows autorun entry.
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Entities;
using ServiceLib.ViewModels;

namespace ServiceLib.Handler;

public static class ConfigHandler
{
    private static readonly object SaveLock = new();

    public static Task SaveConfig(Config config)
    {
        lock (SaveLock)
            File.WriteAllText(AppManager.ConfigPath, JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true }));
        return Task.CompletedTask;
    }

    /// <summary>Adds the subscription, or replaces the one with its Id, and saves.</summary>
    public static async Task AddSubItem(Config config, SubItem sub)
    {
        int index = config.SubItems.FindIndex(t => t.Id == sub.Id);
        if (index >= 0)
            config.SubItems[index] = sub;
        else
            config.SubItems.Add(sub);
        await SaveConfig(config);
    }

    /// <summary>
    /// A plain http(s) URL (isSub false) becomes a subscription. Other text, base64 or plain lines,
    /// is read as share links into servers of subid; isSub replaces that subscription's servers.
    /// Returns how many it added.
    /// </summary>
    public static async Task<int> AddBatchServers(Config config, string text, string subid, bool isSub)
    {
        text = text.Trim();
        if (!isSub && Regex.IsMatch(text, @"^https?://\S+$", RegexOptions.IgnoreCase))
        {
            if (config.SubItems.Any(t => t.Url == text))
                return 0;
            await AddSubItem(config, new SubItem { Id = Guid.NewGuid().ToString("N"), Remarks = "import_sub", Url = text });
            return 1;
        }
        List<ProfileItem> added = (FromBase64(text) ?? text)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(ParseShareLink)
            .OfType<ProfileItem>()
            .ToList();
        if (added.Count == 0)
            return 0;
        if (isSub)
            config.ProfileItems.RemoveAll(t => t.Subid == subid);
        foreach (ProfileItem item in added)
        {
            item.IndexId = Guid.NewGuid().ToString("N");
            item.Subid = subid;
        }
        config.ProfileItems.AddRange(added);
        StatusBarViewModel.Instance.RefillServers(config);
        await SaveConfig(config);
        return added.Count;
    }

    /// <summary>vmess's base64 JSON, or scheme://…@host:port…#name.</summary>
    private static ProfileItem? ParseShareLink(string line)
    {
        if (line.StartsWith("vmess://", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                JsonElement vmess = JsonDocument.Parse(FromBase64(line[8..]) ?? "").RootElement;
                return int.TryParse(vmess.GetProperty("port").ToString(), out int port)
                    ? new ProfileItem
                    {
                        Address = vmess.GetProperty("add").GetString() ?? "",
                        Port = port,
                        Remarks = vmess.TryGetProperty("ps", out JsonElement ps) ? ps.GetString() ?? "" : ""
                    }
                    : null;
            }
            catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
            {
                return null;
            }
        }
        if (!Uri.TryCreate(line, UriKind.Absolute, out Uri? uri) || uri.UserInfo == "" || uri.Host == "" || uri.Port <= 0)
            return null;
        return new ProfileItem
        {
            Address = uri.DnsSafeHost,
            Port = uri.Port,
            Remarks = Uri.UnescapeDataString(uri.Fragment.TrimStart('#'))
        };
    }

    /// <summary>Standard or URL-safe base64, padded or not; null when the text is not base64.</summary>
    private static string? FromBase64(string text)
    {
        string b64 = Regex.Replace(text, @"\s", "").Replace('-', '+').Replace('_', '/');
        try
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=')));
        }
        catch (FormatException)
        {
            return null;
        }
    }
}

public static class AutoStartupHandler
{
    /// <summary>Adds the program to, or removes it from, the current user's Run key.</summary>
    public static Task UpdateTask(Config config)
    {
        if (OperatingSystem.IsWindows())
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            string name = Path.GetFileNameWithoutExtension(Environment.ProcessPath!);
            if (config.GuiItem.AutoRun)
                key.SetValue(name, $"\"{Environment.ProcessPath}\"");
            else
                key.DeleteValue(name, false);
        }
        return Task.CompletedTask;
    }
}
