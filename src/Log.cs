namespace SynergyClone;

/// <summary>Console log that also keeps the recent lines for the control panel.</summary>
internal static class Log
{
    private const int Keep = 200;
    private static readonly Queue<string> _recent = new();

    public static void Info(string msg) => Write("INFO ", msg);
    public static void Warn(string msg) => Write("WARN ", msg);
    public static void Error(string msg) => Write("ERROR", msg);
    public static void Debug(string msg) => Write("DEBUG", msg);

    /// <summary>The last lines written, oldest first.</summary>
    public static string[] Recent() { lock (_recent) return _recent.ToArray(); }

    private static void Write(string level, string msg)
    {
        var line = $"{DateTime.Now:HH:mm:ss} {level} {msg}";
        // One lock keeps the kept lines and the console in the same order.
        lock (_recent)
        {
            _recent.Enqueue(line);
            if (_recent.Count > Keep) _recent.Dequeue();
            Console.WriteLine(line);
        }
    }
}
