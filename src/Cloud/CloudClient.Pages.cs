using System.Diagnostics;
using System.Threading.Tasks;

namespace Misavex.Cloud
{
    // Client calls that the assistant and following pages name and that no other client member
    // does under another name. They go over the doto_project_follow actions.
    internal sealed partial class CloudClient
    {
        internal Task<ProjectFollowReply> GetProjectFollowAsync(string id)
        {
            return ProjectFollow("detail", new { id = id });
        }

        internal Task<ProjectFollowReply> ReadProjectFollowFindingAsync(string id)
        {
            return ProjectFollow("read", new { id = id });
        }

        /// <summary>
        /// Opens a generated file in the program the system gives its type, fetching it first when
        /// no checked local copy is held.
        /// </summary>
        internal async Task OpenArtifact(string id)
        {
            string path = await EnsureArtifact(id, true);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
    }
}
