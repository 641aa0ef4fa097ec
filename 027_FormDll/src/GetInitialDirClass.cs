using System.IO;

namespace FormDll
{
    /// <summary>
    /// Keeps the last used folder in a small text file (e.g. OutputNCDir.Par) beside the program.
    /// </summary>
    public class GetInitialDirClass
    {
        public void GetInitialDirFromDisk(string ParFileName, out string InitialDir, string CurrentPath)
        {
            string file = Path.Combine(CurrentPath ?? Directory.GetCurrentDirectory(), ParFileName);
            InitialDir = File.Exists(file) ? File.ReadAllText(file).Trim() : CurrentPath;
            if (!Directory.Exists(InitialDir)) InitialDir = CurrentPath;
        }

        public void SaveInitialDirFromDisk(string ParFileName, string InitialDir, string CurrentPath)
        {
            File.WriteAllText(Path.Combine(CurrentPath ?? Directory.GetCurrentDirectory(), ParFileName), InitialDir);
        }
    }
}
