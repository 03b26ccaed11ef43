/*
 * Redacts credentials from text and command lines before they are shown or kept, and carries the
 * details of a failed setup command. Sanitize makes four regex passes in a fixed order. Command
 * quotes each argument, hides the argument that follows a secret-bearing flag, and then sanitizes
 * the joined line again. Append adds sanitized lines to a shared buffer under a lock and trims it.
 * LauncherProcessException sanitizes its command and both output tails in its constructor, so
 * ToString only ever prints redacted text.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

public static class ProcessDiagnostic
{
    public static string Sanitize(string text)
    {
        text = text ?? "";
        text = Regex.Replace(text, @"(https?://)[^\s/@]+:[^\s/@]+@", "$1[redacted]@", RegexOptions.IgnoreCase);
        // Drops everything after "?" in a URL, because query strings often carry keys or signed
        // tokens.
        text = Regex.Replace(text, @"(https?://[^\s?""']+)\?[^\s""']+", "$1?[redacted]", RegexOptions.IgnoreCase);
        text = Regex.Replace(
            text,
            @"\bBearer\s+[^\s""']+",
            "Bearer [redacted]",
            RegexOptions.IgnoreCase);
        // Replaces the value in key-style pairs, whether quoted or bare, so `token: "abc"` becomes
        // `token: [redacted]`.
        return Regex.Replace(
            text,
            @"((?:password|passwd|secret|token|api[_-]?key|authorization)\s*[""']?\s*[:=]\s*)(?:""[^""]*""|'[^']*'|[^\s,;}]+)",
            "$1[redacted]",
            RegexOptions.IgnoreCase);
    }

    public static string Command(string executable, string[] args)
    {
        var command = new StringBuilder(LauncherActions.Quote(executable));
        var hideNext = false;
        foreach (var raw in args)
        {
            command.Append(' ');
            command.Append(hideNext ? "[redacted]" : LauncherActions.Quote(Sanitize(raw)));
            // The flag is set after the append, so it hides the following argument. For example,
            // {"--token", "abc"} prints as `--token [redacted]`.
            hideNext = raw == "-c" ||
                Regex.IsMatch(
                    raw,
                    @"^--?(?:password|passwd|secret|token|api[_-]?key|authorization)$",
                    RegexOptions.IgnoreCase);
        }
        return Sanitize(command.ToString());
    }

    public static void Append(StringBuilder buffer, string line)
    {
        lock (buffer)
        {
            buffer.AppendLine(Sanitize(line));
            // Once the buffer passes 32K characters, only the last 16K are kept, so the newest
            // output survives.
            if (buffer.Length > 32 * 1024)
            {
                buffer.Remove(0, buffer.Length - 16 * 1024);
            }
        }
    }
}

public sealed class LauncherProcessException : System.IO.IOException
{
    public readonly string CommandLine;
    public readonly string StderrTail;
    public readonly string StdoutTail;
    public readonly int ExitCode;

    public LauncherProcessException(
        string executable,
        string[] args,
        int code,
        string stderr,
        string stdout)
        : base("Setup command failed (exit " + code + "). Open View details for the command and error.")
    {
        CommandLine = ProcessDiagnostic.Command(executable, args);
        ExitCode = code;
        StderrTail = ProcessDiagnostic.Sanitize(stderr);
        StdoutTail = ProcessDiagnostic.Sanitize(stdout);
    }

    public override string ToString()
    {
        return base.ToString() +
            "\nCommand: " + CommandLine +
            "\nExit code: " + ExitCode +
            "\nFinal stderr:\n" + StderrTail +
            "\nFinal stdout:\n" + StdoutTail;
    }
}
