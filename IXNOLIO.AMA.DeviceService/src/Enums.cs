using System;

namespace IXNOLIO.AMA.DeviceService
{
    /// <summary>
    /// Bit flags whose values match the COM EOAC_* constants; StaticCloaking and DynamicCloaking
    /// are alternatives, so set at most one.
    /// </summary>
    public enum EoAuthnCap
    {
        None = 0x00, // This implies no capability flags are set for this auth info.
        MutualAuth = 0x01, // Enables mutual authentication.
        StaticCloaking = 0x20, // Enables the actual server principal name to be cloaked (static cloaking mode). The cloaked name is qualified by a leading prefix "cifs/" prior to computing the Kerberos Service Principal Name (SPN) or the SEC_WINNT_AUTH_IDENTITY principal name.
        DynamicCloaking = 0x40, //Enables the actual server principal name to be cloaked by changing the name from the actual one to "cifs/<netbiosservername>" (dynamic cloaking mode).
        AnyAuthority = 0x80, // Indicates that any authenticating authority can be accepted to authenticate the client. This capability mode is available only for NTLM authentication and is ignored otherwise.
        MakeFullSic = 0x100, // Indicates that the server requires a full Server Identity Check (SIC) operation to be performed, and that the trust must be kept alive (based on dynamic tracking). Specifically, the server invokes a dynamic SIC operation to verify that clients cannot impersonate the server.
        Default = 0x800, // Indicates that the client uses Name/Text form to determine the SPN. No other capability can be specified.
        /// <summary>
        /// Declared out of numeric order; the values matter, not the order.
        /// </summary>
        SecureRefs = 0x2, //Enables "secure references", an additional security feature that tags a DCE/RPC association to protect against remote procedure call (RPC) ping attacks; that is, pings that arrive with the same RPC activity identifier (UUID) as an active call by a malicious client are rejected by the server. Selecting this capability does have a performance impact because additional overhead is required to track the DCE/RPC associations. This value is not valid for authentication levels RPC_C_AUTHN_WINNT, RPC_C_AUTHN_WINNT_PASSTHRU, or RPC_C_AUTHN_NONE.
        AccessControl = 0x4, // Indicates that the server has enabled Windows access control support. This value cannot be specified by applications. The run-time environment sets this value on behalf of a server application, depending on the use of the rpcssopt.inc setting.
        AppId = 0x8, // Indicates that the client provides an application identifier (its process ID), which the receiving server is able to use to obtain access control information through an operating -system programming interface.
        Dynamic = 0x10, // Indicates that the client provides an application identifier (its process ID) in the security blob, which the receiving server can use to obtain access control information through an operating-system programming interface. It behaves exactly as RPC_C_AUTHN_CAP_APP_ID except that the capability is not included in the message if the RPC_FLG_LOCAL_CALL flag is set in the binding handle.
        RequireFullSic = 0x200, // Indicates that the server needs to perform a static SIC operation before allowing the secure call from the client to be processed.
        AutoImpersonate = 0x400, // Indicates that authenticated identity is automatically impersonated by the Security Support Provider Interface (SSPI).
        NoCustomMarshal = 0x2000, // Indicates that in-procedure custom marshalling is disabled.
        DisableAaa = 0x1000, // Indicates that authorization, authentication, and auditing (AAA) is disabled.
    }

    /// <summary>
    /// Values match the COM RPC_C_AUTHN_LEVEL_* constants and rise with the protection applied,
    /// from None to PktPrivacy.
    /// </summary>
    public enum RpcAuthnLevel
    {
        Default = 0,
        None = 1,
        Connect = 2,
        Call = 3,
        Pkt = 4,
        PktIntegrity = 5,
        PktPrivacy = 6
    }

    /// <summary>
    /// Values match the COM RPC_C_IMP_LEVEL_* constants; each level grants the server more rights
    /// to act as the client.
    /// </summary>
    public enum RpcImpLevel
    {
        Default = 0,
        Anonymous = 1,
        Identify = 2,
        Impersonate = 3,
        Delegate = 4
    }
}
