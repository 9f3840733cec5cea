namespace SoftwareCommon.Services.PermissionManager;

/// <summary>
/// Tells which features the current user may use.
/// </summary>
public interface IPermissionManager
{
    bool HasAdvancedPermissions { get; }
}
