using System.Diagnostics;

// Starts a part's built exe, <part>/bin/…/<part>.exe, as a user does, `mono <exe> <args>`, feeds
// it standard input and returns its exit code and output lines.
static class Mono
{
    // tests/bin/<Configuration>/net10.0/ -> the root and the configuration the solution built.
    static readonly DirectoryInfo Output = new DirectoryInfo(AppContext.BaseDirectory).Parent!;

    public static (int Code, string[] Lines) Run(string part, string input, params string[] args)
    {
        var root = Output.Parent!.Parent!.Parent!.FullName;
        var start = new ProcessStartInfo("mono") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(root, part, "bin", Output.Name, "net48", part + ".exe"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Split('\n', StringSplitOptions.RemoveEmptyEntries));
    }
}
