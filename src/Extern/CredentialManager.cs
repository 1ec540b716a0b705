namespace Extern
{
    /// <summary>
    /// Values are cast to uint and start at 1; zero has no member.
    /// </summary>
    internal enum PersistanceType : uint
    {
        SESSION = 1,
        LOCAL_COMPUTER = 2,
        ENTERPRISE = 3,
    }
    /// <summary>
    /// NONE is zero, so a default value reads as no type.
    /// </summary>
    internal enum CredentialType : uint
    {
        NONE = 0,
        GENERIC = 1,
        DOMAIN_PASSWORD = 2,
        DOMAIN_CERTIFICATE = 3,
        DOMAIN_VISIBLE_PASSWORD = 4,
    }
}
