namespace SYSARO.HzzoAgentLib;

public static class Terminal
{
    /// <summary>
    /// depth sets how many ':' characters prefix each line. Aggregate children recurse one level
    /// deeper, while a plain inner chain is printed flat at the same depth.
    /// </summary>
    public static void ReportError(Exception ex, int depth = 0)
    {
        string pfx = new (':', depth);
        Console.Error.WriteLine(pfx + ex.Message);

        if (ex is AggregateException aggex)
        {
            foreach (var exi in aggex.InnerExceptions)
            {
                ReportError(exi, depth + 1);
            }
        }
        else if (ex.InnerException != null)
        {
            Console.Error.WriteLine(pfx + "Uzrok greške:");
            Exception? exi = ex.InnerException;
            for (; exi != null; exi = exi.InnerException)
            {
                Console.Error.WriteLine(pfx + exi.Message);
            }
        }
    }

    /// <summary>
    /// Uses the prefix length as depth so that nested lines line up under the prefix.
    /// </summary>
    public static void ReportError(string prefix, Exception ex)
    {
        Console.Error.Write(prefix);
        ReportError(ex, prefix.Length);
    }

    public static void WriteLine(string line)
    {
        Console.WriteLine(line);
    }

    public static void Write(string text)
    {
        Console.Write(text);
    }

    public enum YesNo { Unknown, Yes, No };

    /// <summary>
    /// Matching ignores case and must be exact, with no trimming. With onceOnly, one unmatched
    /// answer returns Unknown; otherwise it asks again until it gets a match. A null from end of
    /// input returns Unknown at once, as there is nothing more to ask.
    /// </summary>
    public static YesNo ReadYesNo(string prompt, string yes, string no, bool onceOnly)
    {
        var result = YesNo.Unknown;
        do
        {
            Console.Write(prompt + ' ');
            string? response = Console.ReadLine();
            if (response == null)
            {
                break;
            }

            if (StringComparer.OrdinalIgnoreCase.Equals(response, yes))
            {
                result = YesNo.Yes;
            }
            else if (StringComparer.OrdinalIgnoreCase.Equals(response, no))
            {
                result = YesNo.No;
            }
            else
            {
                result = YesNo.Unknown;
            }
        } while (!onceOnly && result == YesNo.Unknown);

        return result;
    }

    /// <summary>
    /// Overwrites one fixed recovery file on every call and swallows all errors, so earlier text is
    /// lost.
    /// </summary>
    public static void LogForRecovery(string text)
    {
        // NOTE: Should never ever fail!
        try
        {
            string appdata = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string recdir = Path.Combine(appdata, "SYSARO");
            string recfpath = Path.Combine(Directory.CreateDirectory(recdir).FullName, "recovery.txt");
            File.WriteAllText(recfpath, text);
        }
        catch { }
    }
}
