namespace MiroNex;

internal static class UpdateServerProgram
{
    private static void Main(string[] args)
    {
        // Stand-in for the MITETEC update origin: serves the client files of the folder given at APP_URL until it is ended.
        var baseUrl = LauncherSettings.Current.WebBaseUrl;
        using var server = new UpdateServer(args[0], baseUrl);
        Console.WriteLine($"update-server stand-in serving {Path.GetFullPath(args[0])} at {baseUrl}");
        Thread.Sleep(Timeout.Infinite);
    }
}
