/*
 * Plain data row of name, path and reason with no change notifications; all three start empty
 * unless the three-argument constructor sets them.
 */
namespace BeldaLin.App.ViewModels
{
    public class ProtectedAppVm
    {
        public string Name { get; set; } = string.Empty;
        public string Path { get; set; } = string.Empty;
        public string Reason { get; set; } = string.Empty;

        public ProtectedAppVm() { }

        public ProtectedAppVm(string name, string path, string reason)
        {
            Name = name;
            Path = path;
            Reason = reason;
        }
    }
}
