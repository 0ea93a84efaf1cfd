/*
 * Declares the plugin contracts: ExcutePlugin, a general entry that takes a FocusDBCommand and an
 * argument array and returns text, and one-method hooks around voucher save, button clicks,
 * approval and commit. Each hook is given a FocusDBCommand, and the save hooks also receive
 * dthead, dtbody and a BillState.
 */
using Focus.DBFactory;
using System.Data;

namespace Focus.Plugins
{
    /// <summary>
    /// 单据状态
    /// </summary>
    public enum BillState
    {
        /// <summary>
        /// Create is 0 and Edit is 1 by default numbering, so reordering would change any stored or
        /// cast int.
        /// </summary>
        Create,
        Edit
    }

    /// <summary>
    /// 程序集插件; args holds the plugin definition, its data and the computed parameters.
    /// </summary>
    public interface IPlugin
    {
        string ExcutePlugin(FocusDBCommand cmd, object[] args);
    }

    public interface IBeforVoucherSave
    {
        /// <summary>
        /// keyid is passed by ref, so an implementation may assign a new key and the caller reads
        /// it back after the call.
        /// </summary>
        void BeforVoucherSave(ref string keyid, string voucherno, DataTable dthead, DataTable[] dtbody, BillState state, FocusDBCommand cmd);
    }

    public interface IAfterVoucherSave
    {
        void AfterVoucherSave(ref string keyid, string voucherno, DataTable dthead, DataTable[] dtbody, BillState state, FocusDBCommand cmd);
    }

    public interface IBeforeButtonClick
    {
        void BeforeButtonClick(string buttonname, string keyid, string voucherno, FocusDBCommand cmd);
    }

    public interface IAfterButtonClick
    {
        void AfterButtonClick(string buttonname, string keyid, string voucherno, FocusDBCommand cmd);
    }

    public interface IVoucherApprovaled1
    {
        void VoucherApprovaled(FocusDBCommand cmd, string voucherno, string keyid, string version, string spstatus, string opercode, string spmemo, string nodeid);
    }

    public interface IVoucherApprovalPassed
    {
        void VoucherApprovalPassed(FocusDBCommand cmd, string voucherno, string keyid, string version, string spstatus);
    }

    public interface IBeforeVoucherCommit
    {
        void BeforeVoucherCommit(FocusDBCommand cmd, string voucherno, string keyid, string version, string spstatus, string opercode, string spmemo);
    }
}
