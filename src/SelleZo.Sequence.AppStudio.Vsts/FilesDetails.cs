/*
 * Holds a file's name together with its real path and Vsts path.
 */
namespace SelleZo.Sequence.AppStudio.Vsts
{
    public class FilesDetails
    {
        public string Name { get; set; }
        public string RealPath { get; set; }
        public string VstsPath { get; set; }
    }
}
