namespace Focus.Authentication
{
    public enum ResultMsgCode
    {
        /// <summary>
        /// 没有用户
        /// </summary>
        NoUser = 5001,
        /// <summary>
        /// 成功登录
        /// </summary>
        OK = 200,
        UserInvalid = -100,
        AccountLock=-107,
        /// <summary>
        /// 未设定组织
        /// </summary>
        UnsetUserGroup = -101,
        /// <summary>
        /// 非允许的IP
        /// </summary>
        UnAllowIP = -102,
        /// <summary>
        /// 登录验证未通过
        /// </summary>
        LoginTryError = -103,
        ExceptionError = -104,
        LoginInvalid=-105,
        DateExpired=-106
    }
}
