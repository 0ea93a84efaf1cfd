namespace Focus.Common
{
    /// <summary>
    /// 操作结果: whether it succeeded, the message and the result.
    /// </summary>
    public class OperationMsg
    {
        public bool bsuc { get; set; }

        public string msg { get; set; }

        public object result { get; set; }

        public object result1 { get; set; }
    }
}
