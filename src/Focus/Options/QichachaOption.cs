/*
 * Carries an application key and secret as plain settable properties, with no loading code.
 */
namespace Focus.Options
{
    /// <summary>
    /// 企查查配置
    /// </summary>
    public class QichachaOption
    {
        public string appKey { get; set; }
        public string appSecret { get; set; }
    }
}
