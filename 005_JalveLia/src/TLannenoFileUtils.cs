/*
 * Path helpers for an application: joining path parts, finding a folder or file by trying
 * candidate locations in order, turning text into a usable file name, and keeping a lost-and-found
 * map of old folder to new folder in a text file under local application data. FindRealDir and
 * FindRealFilePath share one pattern: each candidate goes through TryThisPath or TryThisPath2,
 * which stop trying once something has been found, so the first candidate that exists wins.
 * GetLostAndFoundFilePaths and SaveLostAndFoundFilePath read and rewrite the same file, and a save
 * always reloads the whole map first.
 */
using JalveLia.Lists;
using JalveLia.AppAccess;

namespace JalveLia.File;

public static class TLannenoFileUtils
{  
    /// <summary>
    /// Runs once, before the first use of any static member, so AppName and the moved-file map are
    /// set before any other method runs.
    /// </summary>
    static TLannenoFileUtils()
    {
        AppName = TLannenoApplicationAccess.AppTitle();
        OrganizationName = "Example Software";
        fRegisteredMovedFiles = new SortedDictionary<string, string>();
    }

    public static string AppName { get; set; }
    public static string OrganizationName { get; set; }


    /// <summary>
    /// Maps a file name to the path it was moved to. RegisterMovedFile writes it, and one entry is
    /// kept per name.
    /// </summary>
    private static readonly SortedDictionary<string, string> fRegisteredMovedFiles;
    public static string gFilePath = "";

    public static bool AskForMissingFile(string originalFn, ref string newFn, bool saveToLostAndFound)
    {
        return false;
    }

    public static string CombinePath(string part0, string part1, bool aIncludeTrailingDelimiter = false)
    {
        return CombinePath_(part0, part1, aIncludeTrailingDelimiter);
    }

    public static string CombinePath(string part0, string part1, string part2, bool aIncludeTrailingDelimiter = false)
    {
        return CombinePath_(part0, part1, part2, aIncludeTrailingDelimiter);
    }

    public static string CombinePath(string part0, string part1, string part2, string part3, bool aIncludeTrailingDelimiter = false)
    {
        return CombinePath_(part0, part1, part2, part3, aIncludeTrailingDelimiter);
    }

    private static string CombinePath_(string part0, string part1, bool aIncludeTrailingDelimiter)
    {
        // Path.Combine discards the earlier parts when a later part is rooted, so combining
        // "C:\data" with "D:\x" gives "D:\x".
        var lRes = Path.Combine(part0, part1);

        if (aIncludeTrailingDelimiter)
            lRes = JalveLia.DotNetHelpers.SysUtils.IncludeTrailingPathDelimiter(lRes) ;

        return lRes;
    }

    private static string CombinePath_(string part0, string part1, string part2, bool aIncludeTrailingDelimiter)
    {
        // The parts are joined left to right by nesting, so the rooted-part rule above applies at
        // each step.
        var lRes = Path.Combine(Path.Combine(part0, part1), part2);

        if (aIncludeTrailingDelimiter)
            lRes = JalveLia.DotNetHelpers.SysUtils.IncludeTrailingPathDelimiter(lRes);

        return lRes;
    }

    private static string CombinePath_(string part0, string part1, string part2, string part3, bool aIncludeTrailingDelimiter)
    {
        var lRes = Path.Combine(
            Path.Combine(
                Path.Combine(part0, part1), 
                    part2), 
                        part3);

        if (aIncludeTrailingDelimiter)
            lRes = JalveLia.DotNetHelpers.SysUtils.IncludeTrailingPathDelimiter(lRes);

        return lRes;
    }
    public static void TryThisPath( string tryDir, ref bool found, 
                                     ref string tDir)
    {
        // Once a candidate has matched, later calls change neither tDir nor found, so the first
        // existing directory is the one kept.
        if (found) return;

        tDir = tryDir;
        found = JalveLia.DotNetHelpers.SysUtils.DirectoryExists(tDir);
    }

    public static bool FindRealDir(ref string dir, string siblingFn)
    {
        bool found = false;
        string tDir = string.Empty;

        string oldDir = null;
        bool canReturn = false;

        // The candidates are tried in a fixed order: dir as given, then dir under the sibling
        // file's folder (only when that file exists), then dir under the executable's folder.
        TryThisPath(dir, ref found, ref tDir);

        if (JalveLia.DotNetHelpers.SysUtils.FileExists(siblingFn))
        {
            if (dir.Contains(':'))
                TryThisPath(JalveLia.DotNetHelpers.SysUtils.ExtractFilePath(siblingFn) + dir, ref found, ref tDir);
            else
                TryThisPath(JalveLia.DotNetHelpers.SysUtils.ExtractFilePath(siblingFn) + dir, ref found, ref tDir);
        }

        if (dir.Contains(':'))
            TryThisPath(JalveLia.DotNetHelpers.SysUtils.ExtractFilePath(TLannenoApplicationAccess.AppExeName()) + dir, ref found, ref tDir);
        else
            TryThisPath(JalveLia.DotNetHelpers.SysUtils.ExtractFilePath(TLannenoApplicationAccess.AppExeName()) + dir,
                             ref found, ref tDir);

        // tDir holds the last candidate tried even when none exists, so dir is overwritten only on
        // success and otherwise keeps its value.
        canReturn = found; oldDir = tDir;

        if (canReturn)
            dir = oldDir;

        return canReturn;
    }

    public static void TryThisPath2(string tryFn, ref string tFn, ref bool found)
    {
        if (found) return;

        tFn = tryFn;
        found = JalveLia.DotNetHelpers.SysUtils.FileExists(tFn);
    }

    public static bool FindRealFilePath(ref string fn, string siblingFn)
    {
        // The first candidate is the expanded form of fn itself. The later candidates are built
        // from fn unexpanded.
        string s = JalveLia.DotNetHelpers.SysUtils.ExpandUNCFileName(fn);

        bool found = false;
        string tFn = string.Empty;

        string oldFn = null;
        bool canReturn = false;

        TryThisPath2(s, ref tFn, ref found);

        if (JalveLia.DotNetHelpers.SysUtils.FileExists(siblingFn))
        {
            // When fn contains a colon, such as a drive letter, only its file name is joined to
            // the sibling's folder. Otherwise the whole relative fn is appended.
            if (fn.Contains(':'))
                TryThisPath2(JalveLia.DotNetHelpers.SysUtils.ExtractFilePath(siblingFn) + JalveLia.DotNetHelpers.SysUtils.ExtractFileName(fn),
                              ref tFn, ref found);
            else
                TryThisPath2(JalveLia.DotNetHelpers.SysUtils.ExtractFilePath(siblingFn) + fn, ref tFn, ref found);

        }

        if (fn.Contains(':'))
            TryThisPath2(JalveLia.DotNetHelpers.SysUtils.ExtractFilePath(TLannenoApplicationAccess.AppExeName()) + JalveLia.DotNetHelpers.SysUtils.ExtractFileName(fn),
                              ref tFn, ref found);
        else
            TryThisPath2(JalveLia.DotNetHelpers.SysUtils.ExtractFilePath(TLannenoApplicationAccess.AppExeName()) + fn,
                             ref tFn, ref found);

        // As in FindRealDir, fn is replaced only when some candidate exists.
        canReturn = found; oldFn = tFn;

        if (canReturn)
            fn = oldFn;

        return canReturn;
    }

    public static string GetDesktopPath()
    {
        return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    }

    public static string GetLocalAppDataPath()
    {
        // This is the root of the local application-data folder, not a per-application subfolder.
        // The trailing delimiter lets callers append names directly.
        return JalveLia.DotNetHelpers.SysUtils.IncludeTrailingPathDelimiter(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
    }

    public static SortedDictionary<string, object> GetLostAndFoundFilePaths()
    {
        SortedDictionary<string, object> lRes = new();

        // When the file is missing, the result is an empty map rather than an error.
        string s = CombinePath(GetLocalAppDataPath(), "LostAndFoundPaths.txt");
        if (JalveLia.DotNetHelpers.SysUtils.FileExists(s)) 
            JalveLia.Lists.DictionaryExtensionClass.LoadFromFile(lRes, s);

        return lRes;
    }

    public static string MakeValidFilename(string dir, string fn, string ext, bool unique = false)
    {
        return MakeValidFilename_(dir, fn, ext, unique);
    }

    private static string MakeValidFilename_(string dir, string fn, string ext, bool unique)
    {

        string result = fn.Trim();

        int i = 1;
        const int j = 31;
        int n = 0;
        if (n <= j)
        {
            // Removes every character with a code from 0 to 31, so all control characters are
            // taken out before the punctuation is replaced.
            do
            {
                result = 
                    JalveLia.DotNetHelpers.SysUtils.StringReplace(result, Convert.ToString(Convert.ToChar(n)), "", i);
                n++;
            } while (n <= j);
        }
        result = JalveLia.DotNetHelpers.SysUtils.StringReplace(result, "<", "_", i);
        result = JalveLia.DotNetHelpers.SysUtils.StringReplace(result, ">", "_", i);
        result = JalveLia.DotNetHelpers.SysUtils.StringReplace(result, ":", "_", i);
        result = JalveLia.DotNetHelpers.SysUtils.StringReplace(result, "/", "_", i);
        result = JalveLia.DotNetHelpers.SysUtils.StringReplace(result, "\\", "_", i);
        result = JalveLia.DotNetHelpers.SysUtils.StringReplace(result, "|", "_", i);
        result = JalveLia.DotNetHelpers.SysUtils.StringReplace(result, "\"", "_", i);

        const int MAX_PATH = 260;

        // Length budget: 260 minus the lengths of dir and ext. For example, a dir of 200
        // characters and ext ".txt" leave second = 56, so the name is cut to at most 56
        // characters.
        int first = MAX_PATH - (dir?.Length ?? 0);

        int second = first - (ext?.Length ?? 0);

        n = 0;

        result = result.Substring(0, System.Math.Min(result.Length, second));

        string orgFN = result;

        // The existence check uses dir + result + ext, so dir needs its own trailing delimiter. A
        // match against either a file or a directory counts as taken.
        if (unique)
        {
            while (true)
            {
                if (!JalveLia.DotNetHelpers.SysUtils.FileExists(dir + result + ext) && !JalveLia.DotNetHelpers.SysUtils.DirectoryExists(dir + result + ext))
                {
                    break;
                }
                n++;
                // Appends n and shortens the base so the result still fits the budget. With a
                // budget of 6 and base "report" taken, the next try is "repor1", then "repor2",
                // and so on.
                result = orgFN.Substring(0, System.Math.Min(orgFN.Length, second - (JalveLia.DotNetHelpers.SysUtils.IntToStr(n)?.Length ?? 0))) + JalveLia.DotNetHelpers.SysUtils.IntToStr(n);
            }
        }

        return result;
    }

    public static string MovedPath(string tryPath, string oldPath)
    {
        string result = string.Empty;

        return result;
    }

    public static string PathDifference(string newPath, string oldPath)
    {
        string result = string.Empty;

        return result;
    }

    public static void RegisterMovedFile(string fn, string newPath)
    {
        // A later call for the same fn replaces the earlier path instead of adding a second entry.
        if (!fRegisteredMovedFiles.ContainsKey(fn))
            fRegisteredMovedFiles.Add(fn, newPath);
        else
            fRegisteredMovedFiles[fn] = newPath;
    }

    public static bool ResolveFilename(ref string fn, string RelPathToFile)
    {
        string retryFN;

        retryFN = fn;

        // fn is reassigned only when the file exists, and then to its own value, so the only
        // visible result is the existence test.
        var result = JalveLia.DotNetHelpers.SysUtils.FileExists(retryFN);
        if (result)
            fn = retryFN;


        return result;
    }

    public static void SaveLostAndFoundFilePath(string lostFn, string foundFn)
    {
        // Reads the current map from disk so that the entries already saved are written back
        // together with the new one.
        var fLostandFoundpaths = GetLostAndFoundFilePaths();
        try
        {
            // Only folders are stored: the lost file's folder becomes the key and the found file's
            // folder the value, and an existing key is overwritten.
            fLostandFoundpaths[JalveLia.DotNetHelpers.SysUtils.ExtractFilePath(lostFn)] = JalveLia.DotNetHelpers.SysUtils.ExtractFilePath(foundFn);
            // The folder is created before saving so that SaveToFile has a place to write even on
            // first use.
            JalveLia.DotNetHelpers.SysUtils.ForceDirectories(GetLocalAppDataPath());
            DictionaryExtensionClass.SaveToFile(fLostandFoundpaths, CombinePath(GetLocalAppDataPath(), "LostAndFoundPaths.txt"));
        }
        finally
        {
            fLostandFoundpaths.Clear();
        }
    }

    public static string UniqueTempFilename(string path, string ext)
    {
        // Names are path + "_T" + number + ext, counting up from 0. If "_T0.tmp" exists, the next
        // candidate is "_T1.tmp". path is joined by plain concatenation, so it must end with a
        // delimiter.
        string prefix = "_T";
        int i = 0;

        while (true)
        {
            if (!JalveLia.DotNetHelpers.SysUtils.FileExists(path + prefix + JalveLia.DotNetHelpers.SysUtils.IntToStr(i) + ext))
            {
                break;
            }
            i++;
        }
        return path + prefix + JalveLia.DotNetHelpers.SysUtils.IntToStr(i) + ext;
    }


}
