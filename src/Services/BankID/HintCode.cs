namespace PTM2.Services.BankID
{
    /// <summary>
    /// API uses hintCode to inform the relying party about the reason
    /// for a pending or failed status of a collect request.
    /// https://www.bankid.com/en/foretag/dokumentation-foretag/details/for-apiet/errors
    /// </summary>
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum HintCode
    {
        // Pending
        [System.Runtime.Serialization.EnumMember(Value = "outstandingTransaction")]
        Pending_OutstandingTransaction,
        /// <summary>
        /// JSON uses the EnumMember strings, never member names, so the Pending_ and Failed_
        /// prefixes never appear.
        /// </summary>
        [System.Runtime.Serialization.EnumMember(Value = "noClient")]
        Pending_NoClient,
        [System.Runtime.Serialization.EnumMember(Value = "started")]
        Pending_Started,
        [System.Runtime.Serialization.EnumMember(Value = "userSign")]
        Pending_UserSign,
        // Failed
        [System.Runtime.Serialization.EnumMember(Value = "expiredTransaction")]
        Failed_ExpiredTransaction,
        /// <summary>
        /// The JSON value is certificateErr, not the member name.
        /// </summary>
        [System.Runtime.Serialization.EnumMember(Value = "certificateErr")]
        Failed_CertificateError,
        [System.Runtime.Serialization.EnumMember(Value = "userCancel")]
        Failed_UserCancel,
        [System.Runtime.Serialization.EnumMember(Value = "cancelled")]
        Failed_Cancelled,
        /// <summary>
        /// With StringEnumConverter, an unlisted hint code string fails deserialization.
        /// </summary>
        [System.Runtime.Serialization.EnumMember(Value = "startFailed")]
        Failed_StartFailed,
    }
}
