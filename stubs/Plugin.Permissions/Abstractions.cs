// Stand-in for Plugin.Permissions.Abstractions: the permissions the project asks for, their status, and IPermissions.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Plugin.Permissions.Abstractions
{
    public enum Permission
    {
        Location,
        LocationWhenInUse,
        Storage
    }

    /// <summary>
    /// Only Denied and Granted; Plugin.Permissions also has other statuses, such as Unknown.
    /// </summary>
    public enum PermissionStatus
    {
        Denied,
        Granted
    }

    public interface IPermissions
    {
        Task<PermissionStatus> CheckPermissionStatusAsync(Permission permission);
        Task<bool> ShouldShowRequestPermissionRationaleAsync(Permission permission);
        Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions);
    }
}
