// Stand-in for Plugin.Permissions: CrossPermissions and PermissionsImplementation, on the stand-in phone's permission
// state kept here. As on Android: a permission is denied until a request grants it; a request is answered by the user
// (the host sets the answer, Granted by default); the rationale is to be shown after a refusal, unless the user said
// not to ask again, in which case later requests are refused without asking.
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
        sealed class State
        {
            public PermissionStatus Status = PermissionStatus.Denied;
            public PermissionStatus Answer = PermissionStatus.Granted;
            public bool DontAskAgain;
            public bool Refused;
        }

        readonly object _lock = new object();
        readonly Dictionary<Permission, State> _states = new Dictionary<Permission, State>();

        public static PermissionsImplementation Current { get; } = new PermissionsImplementation();

        public Task<PermissionStatus> CheckPermissionStatusAsync(Permission permission)
        {
            lock (_lock)
                return Task.FromResult(StateOf(permission).Status);
        }

        public Task<bool> ShouldShowRequestPermissionRationaleAsync(Permission permission)
        {
            lock (_lock)
            {
                State state = StateOf(permission);
                return Task.FromResult(state.Refused && !state.DontAskAgain);
            }
        }

        public Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions)
        {
            var results = new Dictionary<Permission, PermissionStatus>();
            lock (_lock)
            {
                foreach (Permission permission in permissions)
                {
                    State state = StateOf(permission);
                    if (state.Status != PermissionStatus.Granted && !(state.Refused && state.DontAskAgain))
                    {
                        state.Status = state.Answer;
                        state.Refused = state.Answer != PermissionStatus.Granted;
                    }
                    results[permission] = state.Status;
                }
            }
            return Task.FromResult(results);
        }

        // Host-facing: how the user answers the next requests for a permission; dontAskAgain ticks "don't ask again" with a refusal.
        public void SetAnswer(Permission permission, PermissionStatus answer, bool dontAskAgain = false)
        {
            lock (_lock)
            {
                State state = StateOf(permission);
                state.Answer = answer;
                state.DontAskAgain = dontAskAgain && answer != PermissionStatus.Granted;
            }
        }

        State StateOf(Permission permission)
        {
            if (!_states.TryGetValue(permission, out State state))
                _states[permission] = state = new State();
            return state;
        }
    }
}
