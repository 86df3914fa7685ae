// Stand-in for Plugin.Permissions: CrossPermissions and PermissionsImplementation, on the stand-in phone's permission
// state kept here. As on Android: a permission is denied until a request grants it. The stand-in phone's user grants
// each request, so no refusal calls for the rationale.
using System.Collections.Generic;
using System.Threading.Tasks;
using Plugin.Permissions.Abstractions;

namespace Plugin.Permissions
{
    public static class CrossPermissions
    {
        public static IPermissions Current => PermissionsImplementation.Current;
    }

    public partial class PermissionsImplementation : IPermissions
    {
        readonly object _lock = new object();
        readonly HashSet<Permission> _granted = new HashSet<Permission>();

        public static PermissionsImplementation Current { get; } = new PermissionsImplementation();

        public Task<PermissionStatus> CheckPermissionStatusAsync(Permission permission)
        {
            lock (_lock)
                return Task.FromResult(_granted.Contains(permission) ? PermissionStatus.Granted : PermissionStatus.Denied);
        }

        public Task<bool> ShouldShowRequestPermissionRationaleAsync(Permission permission)
        {
            return Task.FromResult(false);
        }

        public Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions)
        {
            var results = new Dictionary<Permission, PermissionStatus>();
            lock (_lock)
            {
                foreach (Permission permission in permissions)
                {
                    _granted.Add(permission);
                    results[permission] = PermissionStatus.Granted;
                }
            }
            return Task.FromResult(results);
        }
    }
}
