/*
 * Declares an asynchronous permission prompt whose task completes with a bool.
 */
using System.Threading.Tasks;

namespace BrideNor
{
    public interface IDownloadPermissionsUI
    {
        Task<bool> AskForPermission(int permissionId, string title, string message, string accept, string cancel);
    }
}
