/*
 * Plain data holder with a key string, a flag that starts true, and message text.
 */
namespace Focus.DataService
{
    public class VoucherSaveResult
    {
        public string KeyID = "";
        public bool Suc = true;
        public string Message = "";
    }
}
