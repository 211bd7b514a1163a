/*
 * Holds where git-http-backend and the Git repositories live, and fills unset paths from fixed
 * disk locations. SetupDefaults assigns a path only if it exists, so either value may still be
 * empty afterward.
 */
using System.IO;

namespace PrilaNex.Web
{
    public class GitHostingConfig
    {
        public string GitHttpBackendPath { get; set; }
        
        public string GitReposDirectory { get; set; }

        public void SetupDefaults(string webRootPath)
        {
            if (string.IsNullOrEmpty(GitHttpBackendPath))
            {
                string path = @"C:\Program Files\Git\mingw64\libexec\git-core\git-http-backend.exe";
                // Only the standard Git install location is probed, and the backend path stays
                // unset if that file is absent.
                if (File.Exists(path))
                    GitHttpBackendPath = path;
            }

            if (string.IsNullOrEmpty(GitReposDirectory))
            {
                // try the agent installation ("</C:/PrilaNexServer/PrilaNexRepos")
                string reposDir = Path.GetFullPath(Path.Combine(webRootPath, "..", "Repos"));
                // First tries a Repos folder beside the web root; failing that, if a project file
                // sits there, one level higher.
                if (Directory.Exists(reposDir))
                    GitReposDirectory = reposDir;
                else if (File.Exists(Path.Combine(webRootPath, "..", "TordeLiaV3.csproj")))
                {
                    // try the source code location on a directly built server
                    // (</C:/...>/source/PrilaNex_Framework/TordeLiaV3/Repos/)
                    reposDir = Path.GetFullPath(Path.Combine(webRootPath, "..", "..", "Repos"));
                    if (Directory.Exists(reposDir))
                        GitReposDirectory = reposDir;
                }
            }
        }
    }
}
