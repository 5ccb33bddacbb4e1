namespace LP.Tools;

/// <summary>
/// Paths that tool callers give for files the tools write: they stay inside the working folder.
/// </summary>
public static class OutputPaths
{
    /// <summary>
    /// The full path, read from the working folder; a path that leads outside it throws.
    /// </summary>
    public static string InWorkingFolder(string path)
    {
        var fullPath = Path.GetFullPath(path);
        var relative = Path.GetRelativePath(Directory.GetCurrentDirectory(), fullPath);
        if (relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar) || Path.IsPathRooted(relative))
        {
            throw new UnauthorizedAccessException($"The output path must stay inside the working folder: {path}");
        }
        return fullPath;
    }
}
