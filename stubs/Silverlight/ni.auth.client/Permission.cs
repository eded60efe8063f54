// Stand-in for ni.auth.client.Permission and PermissionsChangedEventArgs: the permissions a
// signed-in user holds, by name.
using System;

namespace ni.auth.client
{
    public class Permission
    {
        public Permission(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class PermissionsChangedEventArgs : EventArgs
    {
        public PermissionsChangedEventArgs(Permission[] permissions)
        {
            Permissions = permissions;
        }

        public Permission[] Permissions { get; private set; }
    }
}
