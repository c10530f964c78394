/*
 * Runs one round trip against an FTPS server from the command line: connect, create the remote
 * folder, upload a file, list the folder, download it beside the original and verify the copy
 * against the remote file. Each step goes through Check, which prints the outcome and ends the run
 * with exit code 1 at the first failure.
 */
using System;
using System.IO;
using MELDEDEX;

// Usage: mono MELDEDEX.Example.exe HOST PORT USER PASSWORD LOCAL_FILE REMOTE_FOLDER
internal static class Program
{
    /// <summary>
    /// Static so that Check can read LastError from the same client that Main drives.
    /// </summary>
    private static Client _client;

    private static int Main(string[] args)
    {
        // The arguments are not counted first, so fewer than six throws IndexOutOfRangeException,
        // and a non-numeric port throws FormatException from int.Parse.
        _client = new Client
        {
            Host = args[0],
            Port = int.Parse(args[1]),
            User = args[2],
            Password = args[3],
            AcceptInvalidCertificate = true
        };
        _client.Progress += (percent, transferred, total) =>
            Console.WriteLine("Progress: " + percent + "% " + transferred + " of " + total + " bytes");

        string localFile = Path.GetFullPath(args[4]);
        // Trailing slashes are trimmed so the join below has exactly one separator. For example,
        // /data/ with report.txt gives /data/report.txt.
        string remoteFolder = args[5].TrimEnd('/');
        string remoteFile = remoteFolder + "/" + Path.GetFileName(localFile);
        // The download goes next to the source file under a copy- prefix, so the original file is
        // not overwritten.
        string copy = Path.Combine(Path.GetDirectoryName(localFile), "copy-" + Path.GetFileName(localFile));

        if (!Check(_client.Connect(), "Connect")) return 1;
        if (!Check(_client.CreateDirectory(remoteFolder), "CreateDirectory")) return 1;
        if (!Check(_client.UploadFile(localFile, remoteFile), "UploadFile")) return 1;
        string[] files = _client.ListFiles(remoteFolder);
        // ListFiles reports failure with null rather than false, so the null check is what feeds
        // Check.
        if (!Check(files != null, "ListFiles")) return 1;
        foreach (string line in files) Console.WriteLine("  " + line);
        if (!Check(_client.DownloadFile(remoteFile, copy), "DownloadFile " + copy)) return 1;
        if (!Check(_client.VerifyFile(copy, remoteFile), "VerifyFile")) return 1;
        _client.Disconnect();
        return 0;
    }

    /// <summary>
    /// Prints the step name with ok, or with failed and LastError, and passes ok through so Main
    /// can return early.
    /// </summary>
    private static bool Check(bool ok, string step)
    {
        Console.WriteLine(step + ": " + (ok ? "ok" : "failed: " + _client.LastError));
        return ok;
    }
}
