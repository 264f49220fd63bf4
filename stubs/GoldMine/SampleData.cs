// Stand-in for the CRM's sample database: copies SampleData/ into a data folder, filling in its path.
using System.IO;

namespace GoldMine
{
    public static class SampleData
    {
        // Copies the sample tables, ini files and signature into dir; "$GM_DATA" in the text files becomes dir.
        public static string CopyTo(string dir)
        {
            string src = Path.Combine(Path.GetDirectoryName(typeof(SampleData).Assembly.Location), "SampleData");
            dir = Path.GetFullPath(dir);
            foreach (string f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(dir, f.Substring(src.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                if (!f.EndsWith(".PNG")) File.WriteAllText(to, File.ReadAllText(f).Replace("$GM_DATA", dir));
                else File.Copy(f, to, true);
            }
            return dir;
        }
    }
}
