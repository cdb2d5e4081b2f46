// Stand-in for the host library's speed test: the real ping through the proxy core is not rebuilt;
// each server's delay is the time of a plain TCP connect to it.
using System.Diagnostics;
using System.Net.Sockets;
using ServiceLib.Enums;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Dto;
using ServiceLib.Models.Entities;

namespace ServiceLib.Services;

public sealed class SpeedtestService
{
    private readonly Func<SpeedTestResult, Task> _updateFunc;

    public SpeedtestService(Config config, Func<SpeedTestResult, Task> updateFunc) => _updateFunc = updateFunc;

    public Task RunLoop(ESpeedActionType actionType, List<ProfileItem> profiles, CancellationToken token) =>
        Task.WhenAll(profiles.Select(async item =>
        {
            string delay = "-1";
            using TcpClient client = new();
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                await client.ConnectAsync(item.Address, item.Port, timeout.Token);
                delay = watch.ElapsedMilliseconds.ToString();
            }
            catch (Exception e) when (e is SocketException or OperationCanceledException or ArgumentException)
            {
            }
            await _updateFunc(new SpeedTestResult { IndexId = item.IndexId, Delay = delay });
        }));
}
