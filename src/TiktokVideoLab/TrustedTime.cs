/*
 * Gives the program a current time based on network time, so that changing the system clock has
 * little effect. RefreshAsync takes the HTTP Date header from two web servers, checks them, and
 * saves the time together with the current tick count in a protected file. Now reads that file and
 * moves the saved time forward by the elapsed ticks. Both methods share the file under one lock,
 * so Now fails until RefreshAsync has succeeded once.
 */
namespace TiktokVideoLab;

/// <summary>
/// NetworkUtc and LastSeenUtc are Unix seconds. Tick is the Environment.TickCount64 value, in
/// milliseconds, taken when NetworkUtc was recorded.
/// </summary>
internal sealed record ClockAnchor(long NetworkUtc, long Tick, long LastSeenUtc, string Source);

internal static class TrustedTime
{
    internal static string StorePath = Path.Combine(
        Path.GetDirectoryName(LicenseClient.StoragePath)!,
        "trusted-time.dat");
    private static readonly object Sync = new();
    internal static string Status { get; private set; } = "等待网络时间验证";

    internal static async Task RefreshAsync()
    {
        // With redirects off, the Date header comes from the first response each host sends.
        using var handler = new HttpClientHandler { AllowAutoRedirect = false };
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(8) };
        var sources = new[]
        {
            "https://www.microsoft.com/",
            "https://www.cloudflare.com/"
        };
        var answers = (await Task.WhenAll(
            QueryAsync(client, sources[0]),
            QueryAsync(client, sources[1])))
            .Where(item => item.HasValue).Select(item => item!.Value).ToArray();

        if (answers.Length == 0)
        {
            // When neither host answers, Now is called only to check that the stored record is
            // still usable. Any failure from it becomes the request to go online.
            try
            {
                Now();
                Status = "网络暂不可用 · 使用24小时内的加密时间记录";
            }
            catch
            {
                throw new InvalidOperationException("网络时间验证失败，请联网并校准系统时间后重试。");
            }
            return;
        }
        if (answers.Length == 2)
        {
            // For example, answers of 10:00 and 10:04 differ by 4 minutes and are rejected.
            if (Math.Abs((answers[0].Moment - answers[1].Moment).TotalMinutes) > 3)
                throw new InvalidOperationException("网络时间来源不一致，请稍后重试。");
        }

        var best = answers.MaxBy(answer => answer.Moment);
        var networkSeconds = best.Moment.ToUnixTimeSeconds();
        lock (Sync)
        {
            if (File.Exists(StorePath))
            {
                var previous = LocalProtection.Read<ClockAnchor>(StorePath);
                // The new network time may fall up to 300 seconds before the last saved time.
                // Anything earlier is refused.
                if (networkSeconds < previous.LastSeenUtc - 300)
                    throw new InvalidOperationException("时间记录异常，请联系销售方处理。");
            }
            if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - networkSeconds) > 300)
                throw new InvalidOperationException("系统时间与网络时间相差超过5分钟，请开启系统自动校时。");
            LocalProtection.Save(StorePath, new ClockAnchor(
                networkSeconds, Environment.TickCount64, networkSeconds, best.Source));
            Status = "网络时间已验证 · " + best.Source;
        }
    }

    internal static DateTimeOffset Now()
    {
        lock (Sync)
        {
            if (!File.Exists(StorePath))
                throw new InvalidOperationException("请联网验证授权时间。");
            var anchor = LocalProtection.Read<ClockAnchor>(StorePath);
            // TickCount64 restarts at boot, so after a reboot the elapsed value can be negative
            // and is rejected.
            var tickElapsed = Environment.TickCount64 - anchor.Tick;
            if (tickElapsed < 0 || tickElapsed > TimeSpan.FromHours(24).TotalMilliseconds)
                throw new InvalidOperationException("请联网刷新授权时间。");

            // Integer division drops partial seconds. An anchor of 1000 with 65,900 ms elapsed
            // gives 1065.
            var current = anchor.NetworkUtc + (tickElapsed / 1000);
            var actual = DateTimeOffset.UtcNow;
            if (Math.Abs(actual.ToUnixTimeSeconds() - current) > 300 || current < anchor.LastSeenUtc - 5)
                throw new InvalidOperationException("检测到系统时间异常，请联网校时后重试。");
            // The file is rewritten only after more than 60 seconds of progress. The 5-second
            // margin above covers this lag.
            if (current > anchor.LastSeenUtc + 60)
                LocalProtection.Save(StorePath, anchor with { LastSeenUtc = current });
            return DateTimeOffset.FromUnixTimeSeconds(current);
        }
    }

    private static async Task<(DateTimeOffset Moment, string Source)?> QueryAsync(
        HttpClient client, string url)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Head,
                url + "?license_time=" + Guid.NewGuid().ToString("N"));
            request.Headers.CacheControl = new() { NoCache = true, NoStore = true };
            using var response = await client.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead);
            var date = response.Headers.Date;
            // A response older than two minutes in a cache carries a stale Date and is ignored.
            if (date is null || response.Headers.Age is { TotalMinutes: > 2 })
                return null;
            return (date.Value, new Uri(url).Host);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            return null;
        }
    }
}
