// Hands the unzipping on to the SharpZipLib package.
namespace SOLVIZA.SharpZipLib
{
    public class SharpZipBaseException : System.Exception
    {
        public SharpZipBaseException(string message, System.Exception inner) : base(message, inner) { }
    }
}

namespace SOLVIZA.SharpZipLib.Zip
{
    public class FastZip
    {
        public void ExtractZip(string zipFileName, string targetDirectory, string fileFilter)
        {
            try
            {
                new ICSharpCode.SharpZipLib.Zip.FastZip().ExtractZip(zipFileName, targetDirectory, fileFilter);
            }
            catch (ICSharpCode.SharpZipLib.SharpZipBaseException e)
            {
                throw new SharpZipBaseException(e.Message, e);
            }
        }
    }
}
