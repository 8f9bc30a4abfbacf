/// <summary>
/// Ends the bridge when the host player goes away without sending "quit" or closing stdin.
/// </summary>
internal static class ProcessWatchdog
{
    // Returns at once; a background thread checks about once a second whether this process is
    // still a child of parentPid and that process still exists, and calls onGone once when not.
    public static void WatchParent(int parentPid, Action<string>? log, Action onGone)
    {
        new Thread(() =>
        {
            while (true)
            {
                Thread.Sleep(1000);
                // Same layout as in Program: the parent id is item 1 after the last ')'.
                var stat = File.ReadAllText($"/proc/{Environment.ProcessId}/stat");
                int now = int.Parse(stat[(stat.LastIndexOf(')') + 2)..].Split(' ')[1]);
                string? reason = now != parentPid ? $"re-parented from {parentPid} to {now}"
                    : !Directory.Exists($"/proc/{parentPid}") ? $"parent {parentPid} no longer exists" : null;
                if (reason == null) continue;
                log?.Invoke(reason);
                onGone();
                return;
            }
        })
        { IsBackground = true, Name = "xcfa-bridge-watchdog" }.Start();
    }
}
