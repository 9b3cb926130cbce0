/*
 * Bit constants for the Active Directory userAccountControl attribute. Each is a single power of
 * two, so several combine with bitwise OR, and one is tested with (value & flag) != 0.
 */
namespace RENLAREL.CA.Data
{
    public class UserAccountControlFlags
    {
        /// <summary>
        /// Bits 0x4 and 0x400 have no constant in this class.
        /// </summary>
        public const int Script = 0x00000001;
        public const int AccountDisable = 0x00000002;
        public const int HomeDireRequired = 0x00000008;
        public const int Lockout = 0x00000010;
        public const int PasswordNotRequired = 0x00000020;
        public const int PasswordCantChange = 0x00000040;
        public const int EncryptedTextPasswordAllowed = 0x00000080;
        public const int TempDuplicateAccount = 0x00000100;
        /// <summary>
        /// For example, NormalAccount | DontExpirePassword gives 0x00010200.
        /// </summary>
        public const int NormalAccount = 0x00000200;
        public const int InterDomainTrustAccount = 0x00000800;
        public const int WorkstationTrustAccount = 0x00001000;
        public const int ServerTrustAccount = 0x00002000;
        public const int DontExpirePassword = 0x00010000;
        public const int MnsLogonAccount = 0x00020000;
        public const int SmartCardRequired = 0x00040000;
        public const int TrustedForDelegation = 0x00080000;
        public const int NotDelegated = 0x00100000;
        public const int UseDesKeyOnly = 0x00200000;
        public const int DontRequirePreauth = 0x00400000;
        public const int PasswordExpired = 0x00800000;
        public const int TrustedToAuthForDelegation = 0x01000000;
    }
}
