/*
 * Makes a new, uniquely named empty directory under the system temp path.
 */
using System.IO;

static class TempFolder
{
    public static string Create()
    {
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(folder);
        return folder;
    }
}
