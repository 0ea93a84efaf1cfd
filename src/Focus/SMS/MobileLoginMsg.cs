/*
 * Serializable holder for a login code, its creation time and a count.
 */
using System;

namespace Focus.SMS
{
    [Serializable]
    public class MobileLoginMsg
    {
        public DateTime loginDate = DateTime.Now;
        public String loginCode = "";
        public int msgCount = 0;
    }
}
