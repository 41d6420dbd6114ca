using System;
using System.IO;
using System.Linq;
using Xunit;

// CLog keeps one static writer for the process, and aliases live in the machine's registry:
// the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class LogFile
{
    public static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 8);

    /// <summary>
    /// The lines of every log file that CLog opened for proc in the temp folder, oldest first.
    /// </summary>
    public static string[] Lines(string proc)
    {
        return Directory.GetFiles(Path.GetTempPath(), proc + "*.csv").OrderBy(f => f)
            .SelectMany(f =>
            {
                using var fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var reader = new StreamReader(fs);
                return reader.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }).ToArray();
    }
}
