/*
 * Carries one external file's name, its real and VSTS paths, and its update date between the
 * handler and the grid rows.
 */
namespace SelleZo.Sequence.AppStudio.Vsts
{
    public class FilePathes
    {
        internal string VstsPath { get; set; }
        internal string RealPath { get; set; }
        internal string FileName { get; set; }
        internal string UpdateDate { get; set; }
    }
}
