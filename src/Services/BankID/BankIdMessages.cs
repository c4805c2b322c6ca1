namespace PTM2.Services.BankID
{
    /// <summary>
    /// The user messages of BankID's relying-party guidelines (RFA codes) and which one fits an
    /// order's state. Every message is a resource key BankID_RFA{n}; this app runs on a mobile
    /// device, so the B variants of RFA14 and RFA15 apply.
    /// </summary>
    public static class BankIdMessages
    {
        public enum UserMessageCodes
        {
            RFA1_OpenApp,
            RFA3_ActionCancelled,
            RFA4_AlreadyInProgress,
            RFA5_InternalError,
            RFA6_UserCancelled,
            RFA8_AppNotResponding,
            RFA9_EnterSecurityCode,
            RFA13_TryingToStartApp,
            RFA14B_SearchingApp_NoToken_PrepareAnotherDevice,
            RFA15B_SearchingApp_Token,
            RFA16_CertificateBlocked,
            RFA17A_AppNotFound,
            RFA17B_QrCodeFailed,
            RFA20_Message_AuthOnMobile,
            RFA21_InProgress,
            RFA22_UnknownError
        }

        /// <returns>the resource key, e.g. BankID_RFA14B for RFA14B_SearchingApp_NoToken_PrepareAnotherDevice</returns>
        public static string GetLocalizationKey(UserMessageCodes code)
        {
            return "BankID_" + code.ToString().Split('_')[0];
        }

        /// <summary>
        /// The resource key of the message for the order's status, hint code and error code.
        /// </summary>
        public static string GetMessageCodeKey(BankIdAuthRequest request)
        {
            return GetLocalizationKey(GetMessageCode(request));
        }

        private static UserMessageCodes GetMessageCode(BankIdAuthRequest request)
        {
            return request.Status switch
            {
                OrderStatus.Pending => request.Hint switch
                {
                    HintCode.Pending_OutstandingTransaction => request.UseOtherDevice
                        ? UserMessageCodes.RFA1_OpenApp : UserMessageCodes.RFA13_TryingToStartApp,
                    HintCode.Pending_NoClient => UserMessageCodes.RFA1_OpenApp,
                    HintCode.Pending_Started => request.UseOtherDevice
                        ? UserMessageCodes.RFA14B_SearchingApp_NoToken_PrepareAnotherDevice : UserMessageCodes.RFA15B_SearchingApp_Token,
                    HintCode.Pending_UserSign => UserMessageCodes.RFA9_EnterSecurityCode,
                    _ => UserMessageCodes.RFA21_InProgress
                },
                // The sign-in still goes on with the token once the order is complete.
                OrderStatus.Complete => UserMessageCodes.RFA21_InProgress,
                _ => request.Hint switch
                {
                    HintCode.Failed_ExpiredTransaction => UserMessageCodes.RFA8_AppNotResponding,
                    HintCode.Failed_CertificateError => UserMessageCodes.RFA16_CertificateBlocked,
                    HintCode.Failed_UserCancel => UserMessageCodes.RFA6_UserCancelled,
                    HintCode.Failed_Cancelled => UserMessageCodes.RFA3_ActionCancelled,
                    HintCode.Failed_StartFailed => request.UseOtherDevice
                        ? UserMessageCodes.RFA17B_QrCodeFailed : UserMessageCodes.RFA17A_AppNotFound,
                    _ => request.ErrorCode switch
                    {
                        "alreadyInProgress" => UserMessageCodes.RFA4_AlreadyInProgress,
                        "requestTimeout" or "maintenance" or "internalError" => UserMessageCodes.RFA5_InternalError,
                        _ => UserMessageCodes.RFA22_UnknownError
                    }
                }
            };
        }
    }
}
