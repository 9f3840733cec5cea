namespace SoftwareCommon.Services.PermissionManager;

/// <summary>
/// Permissions fixed when the application starts.
/// </summary>
public class SimplePermissionManager(bool hasAdvancedPermissions) : IPermissionManager
{
    public bool HasAdvancedPermissions { get; } = hasAdvancedPermissions;
}
