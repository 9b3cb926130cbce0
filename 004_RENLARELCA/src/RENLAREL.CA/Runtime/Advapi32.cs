/*
 * P/Invoke wrappers around the Windows LSA and account lookup APIs, used to grant one user right
 * to a named account. SetRight finds the account's SID with a two-pass LookupAccountName call and
 * opens the local LSA policy. It then adds the right by its enum name, closes the policy handle
 * and frees the SID buffer. It returns a Win32 error code, where 0 means success, and logs each
 * failure to the installer session.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Deployment.WindowsInstaller;

namespace RENLAREL.CA.Runtime
{
    internal static class Advapi32
    {
        [DllImport("advapi32.dll")]
        private static extern bool IsValidSid(IntPtr pSid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern uint LsaAddAccountRights(
            IntPtr PolicyHandle,
            IntPtr AccountSid,
            LSA_UNICODE_STRING[] UserRights,
            UInt32 CountOfRights);

        [DllImport("advapi32")]
        private static extern uint LsaOpenPolicy(
            ref LSA_UNICODE_STRING SystemName,
            ref LSA_OBJECT_ATTRIBUTES ObjectAttributes,
            Int32 DesiredAccess,
            out IntPtr PolicyHandle);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool LookupAccountName(
                [In] string lpSystemName,
                [In] string lpAccountName,
                [In] IntPtr psid,
                [In, Out] ref Int32 cbsid,
                [Out] StringBuilder domainName,
                [In, Out] ref Int32 cbdomainLength,
                [In, Out] ref Int32 use);

        [DllImport("advapi32.dll")]
        private static extern uint LsaNtStatusToWinError(uint status);

        [DllImport("advapi32")]
        private static extern long LsaClose(IntPtr ObjectHandle);

        [DllImport("kernel32.dll")]
        private static extern int GetLastError();

        [System.Runtime.InteropServices.DllImport("advapi32")]
        public static extern void FreeSid(System.IntPtr pSid);
        /// <summary>
        /// Each member is passed to LSA as its ToString() name, so a name must match exactly the
        /// right string LSA expects, such as SeServiceLogonRight.
        /// </summary>
        public enum Privilege
        {
            SeServiceLogonRight,
            SeTcbName,
            SeSystemtimePrivilege,
            SeDebugName
        }

        /// <summary>
        /// Access masks for LsaOpenPolicy; SetRight combines all thirteen of them.
        /// </summary>
        private enum LSA_AccessPolicy : long
        {
            POLICY_VIEW_LOCAL_INFORMATION = 0x00000001L,
            POLICY_VIEW_AUDIT_INFORMATION = 0x00000002L,
            POLICY_GET_PRIVATE_INFORMATION = 0x00000004L,
            POLICY_TRUST_ADMIN = 0x00000008L,
            POLICY_CREATE_ACCOUNT = 0x00000010L,
            POLICY_CREATE_SECRET = 0x00000020L,
            POLICY_CREATE_PRIVILEGE = 0x00000040L,
            POLICY_SET_DEFAULT_QUOTA_LIMITS = 0x00000080L,
            POLICY_SET_AUDIT_REQUIREMENTS = 0x00000100L,
            POLICY_AUDIT_LOG_ADMIN = 0x00000200L,
            POLICY_SERVER_ADMIN = 0x00000400L,
            POLICY_LOOKUP_NAMES = 0x00000800L,
            POLICY_NOTIFICATION = 0x00001000L
        }

        /// <summary>
        /// Field order must match the native structure, because it is passed by reference to
        /// LsaOpenPolicy.
        /// </summary>
        private struct LSA_OBJECT_ATTRIBUTES
        {
            public int Length;
            public IntPtr RootDirectory;
            public LSA_UNICODE_STRING ObjectName;
            public uint Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }

        /// <summary>
        /// Length and MaximumLength are byte counts, not character counts.
        /// </summary>
        private struct LSA_UNICODE_STRING
        {
            public UInt16 Length;
            public UInt16 MaximumLength;
            public IntPtr Buffer;
        }

        public static long SetRight(string accountName, Privilege privilege, Session session)
        {
            long lngRes = 0;

            var sid = IntPtr.Zero;
            // With zero sizes and a null SID, the first LookupAccountName call writes the required
            // SID and domain buffer sizes into cbSid and cbDomainName. Its return value is not
            // checked; only those sizes matter for the second call.
            var cbSid = 0;
            // initial pass to determine sizes
            var domainName = new StringBuilder();
            var cbDomainName = 0;
            var t = 0;

            LookupAccountName(string.Empty, accountName, sid, ref cbSid, domainName, ref cbDomainName, ref t);

            // we have our sizes so let's finish the call
            domainName = new StringBuilder(cbDomainName);
            // Unmanaged SID buffer sized by the first pass; FreeSid releases it after the policy
            // work.
            sid = Marshal.AllocHGlobal(cbSid);
            // The second call has correctly sized buffers, so it fills sid and domainName, and t
            // receives the account's SID_NAME_USE type.
            bool bLookup = LookupAccountName(string.Empty, accountName, sid, ref cbSid, domainName, ref cbDomainName, ref t);

            session.Log("LookupAccountName result = " + bLookup);
            session.Log("IsValidSid: " + IsValidSid(sid));
            session.Log("LookupAccountName domainName: " + domainName.ToString()); // returns the machine name
            if (!bLookup)
            {
                lngRes = GetLastError();
                SessionLogger.LogError(session, $"LookupAccountName failed: {lngRes}");
            }
            else
            {
                // Every field is zero or null, so LSA gets no object attributes.
                var objectAttributes = new LSA_OBJECT_ATTRIBUTES();
                objectAttributes.Length = 0;
                objectAttributes.RootDirectory = IntPtr.Zero;
                objectAttributes.Attributes = 0;
                objectAttributes.SecurityDescriptor = IntPtr.Zero;
                objectAttributes.SecurityQualityOfService = IntPtr.Zero;

                // A zero-length system name with a null buffer makes LsaOpenPolicy open the local
                // machine's policy.
                var localsystem = new LSA_UNICODE_STRING();

                // ORing the thirteen bits 0x1 through 0x1000 gives 0x1FFF.
                const int POLICY_ALL_ACCESS = (int)(
                    LSA_AccessPolicy.POLICY_AUDIT_LOG_ADMIN |
                    LSA_AccessPolicy.POLICY_CREATE_ACCOUNT |
                    LSA_AccessPolicy.POLICY_CREATE_PRIVILEGE |
                    LSA_AccessPolicy.POLICY_CREATE_SECRET |
                    LSA_AccessPolicy.POLICY_GET_PRIVATE_INFORMATION |
                    LSA_AccessPolicy.POLICY_LOOKUP_NAMES |
                    LSA_AccessPolicy.POLICY_NOTIFICATION |
                    LSA_AccessPolicy.POLICY_SERVER_ADMIN |
                    LSA_AccessPolicy.POLICY_SET_AUDIT_REQUIREMENTS |
                    LSA_AccessPolicy.POLICY_SET_DEFAULT_QUOTA_LIMITS |
                    LSA_AccessPolicy.POLICY_TRUST_ADMIN |
                    LSA_AccessPolicy.POLICY_VIEW_AUDIT_INFORMATION |
                    LSA_AccessPolicy.POLICY_VIEW_LOCAL_INFORMATION);
                uint ok = LsaOpenPolicy(ref localsystem, ref objectAttributes, POLICY_ALL_ACCESS, out IntPtr policyHandle);

                // LSA returns NTSTATUS codes. LsaNtStatusToWinError maps them to Win32 errors, so
                // 0 means success here, as elsewhere in this method.
                lngRes = LsaNtStatusToWinError(ok);
                if (lngRes != 0)
                {
                    SessionLogger.LogError(session, $"OpenPolicy failed: {lngRes}");
                }
                else
                {
                    var right = privilege.ToString();
                    // One-element array; the count of 1 passed to LsaAddAccountRights must equal
                    // its length.
                    var userRights = new LSA_UNICODE_STRING[1];
                    userRights[0] = new LSA_UNICODE_STRING();
                    userRights[0].Buffer = Marshal.StringToHGlobalUni(right);
                    // Byte lengths: for SeServiceLogonRight (19 characters), Length is 38 and
                    // MaximumLength is 40, which covers the terminator written by
                    // StringToHGlobalUni.
                    userRights[0].Length = (UInt16)(right.Length * UnicodeEncoding.CharSize);
                    userRights[0].MaximumLength = (UInt16)((right.Length + 1) * UnicodeEncoding.CharSize);

                    uint retVal = LsaAddAccountRights(policyHandle, sid, userRights, 1);

                    lngRes = LsaNtStatusToWinError(retVal);

                    if (lngRes != 0)
                        session.Log("LsaAddAccountRights failed: " + lngRes);

                    // The handle is closed only on the path where the policy opened.
                    LsaClose(policyHandle);
                }
                FreeSid(sid);
            }

            // Returns 0 on success, otherwise the Win32 error from the step that failed.
            return lngRes;
        }
    }
}
