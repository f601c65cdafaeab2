namespace Orion.Common.Users;

public class OrionUser : OrionEntity
{
    public List<string>? Roles { get; set; }

    /// <summary>Second-factor enrolment: "enabled", "secret" (Base32) and "backupCodes" (string[]).</summary>
    public Dictionary<string, object>? TwoFactorSettings { get; set; }
}
