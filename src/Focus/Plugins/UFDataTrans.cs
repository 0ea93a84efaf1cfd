/*
 * Sends one source record to U8 as a business document of a configurable type and returns "1" with
 * U8's key or "0" with a message. The interface row chosen by the task code gives the head query,
 * an optional body query, the XPaths of the head and body, the document template code and the U8
 * host. Field maps in bs_interfacec are split by bhead into head maps, filled from the first head
 * row, and body maps, filled once per body row into clones of the template's first body child. The
 * XML is posted synchronously, the response is logged through a separate command, and a success is
 * recorded in bs_votranslog.
 */
using System;
using System.Data;

namespace Focus.Plugins
{
    public class UFDataTrans
    {
        /// <summary>
        /// Last XML built, set before the post.
        /// </summary>
        public string TransXml = "";
        /// <summary>
        /// Raw U8 reply, stored before it is parsed so it survives a parse failure.
        /// </summary>
        public string ResponseXml = "";

        /// <summary>
        /// Doubles single quotes for use inside a quoted SQL literal, and null becomes an empty
        /// string.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        public string[] TransData(string keyid, string taskcode, Focus.DBFactory.FocusDBCommand cmd)
        {
            // Log writes go through this command rather than cmd. It is closed in the finally
            // block on every path out of the method.
            Focus.DBFactory.FocusDBCommand cmdlog = new DBFactory.FocusDBCommand(); //日志
            try
            {
                // 取数据
                cmd.CommandText = " select * from bs_interfacem where ccode='" + SqlText(taskcode) + "' ";
                DataTable dt = cmd.ReturnDataSet().Tables[0];
                // With no interface row for the task code, control falls to the final return of
                // "0" with an empty message.
                if (dt.Rows.Count > 0)
                {
                    string interid = dt.Rows[0]["id"].ToString();
                    cmd.CommandText = " select * from bs_interfacepara where bs_interfacepara_id='" + SqlText(interid) + "' ";
                    DataTable dtpara = cmd.ReturnDataSet().Tables[0];
                    string sql = dt.Rows[0]["csql"].ToString();
                    cmd.CommandText = sql + " where " + dt.Rows[0]["cmainkey"].ToString() + " = '" + SqlText(keyid) + "' ";
                    DataTable dtData = cmd.ReturnDataSet().Tables[0];
                    DataTable dtDataSub = null;
                    if (dt.Rows[0]["cbodysql"].ToString() != "")
                    {
                        sql = dt.Rows[0]["cbodysql"].ToString();
                        if (sql.ToLower().IndexOf("where") >= 0)
                        {
                            // The body query is filtered on coutkey equal to the main key value of
                            // the first head row. The check for an existing where is
                            // case-insensitive and matches anywhere in the text.
                            sql = sql + " and " + dt.Rows[0]["coutkey"].ToString() + " = '" + SqlText(dtData.Rows[0][dt.Rows[0]["cmainkey"].ToString()].ToString()) + "' ";
                        }
                        else
                        {
                            sql = sql + " where " + dt.Rows[0]["coutkey"].ToString() + " = '" + SqlText(dtData.Rows[0][dt.Rows[0]["cmainkey"].ToString()].ToString()) + "' ";
                        }
                        cmd.CommandText = sql;
                        dtDataSub = cmd.ReturnDataSet().Tables[0];
                    }
                    // 构造单据XML
                    System.Xml.XmlDocument xmldoc = new System.Xml.XmlDocument();
                    cmd.CommandText = " select * from bs_ufinterface where cvocode='" + SqlText(dt.Rows[0]["cvocode"].ToString()) + "' ";
                    DataTable dtdoc = cmd.ReturnDataSet().Tables[0];
                    System.Text.Encoding newenc = System.Text.Encoding.GetEncoding("utf-8"); // 输出使用UTF-8，先按本地操作系统编码取出模板，然后再转换
                    // Encodes the template with the system default code page and decodes the UTF-8
                    // conversion of those bytes. Text the default code page can encode comes back
                    // unchanged, and other characters are lost at GetBytes.
                    string xml = newenc.GetString(System.Text.Encoding.Convert(System.Text.Encoding.Default, newenc, System.Text.Encoding.Default.GetBytes(dtdoc.Rows[0]["ctemplate"].ToString())));
                    xmldoc.LoadXml(xml);
                    // 构造表头
                    cmd.CommandText = " select * from bs_interfacec where bs_interfacec_id='" + SqlText(interid) + "' ";
                    DataTable dtfieldmap = cmd.ReturnDataSet().Tables[0];
                    System.Xml.XmlNode node = xmldoc.SelectSingleNode("ufinterface");
                    node.Attributes["proc"].Value = "add";
                    node.Attributes["receiver"].Value = "u8";
                    node.Attributes["sender"].Value = dt.Rows[0]["csysid"].ToString();
                    node.Attributes["codeexchanged"].Value = "N";
                    // cheadpath is an XPath taken from configuration. If it matches nothing, node
                    // is null and the first head map that reaches SelectSingleNode throws.
                    node = xmldoc.SelectSingleNode(dt.Rows[0]["cheadpath"].ToString());
                    DataRow[] rows = dtfieldmap.Select("bhead='是'");
                    foreach (DataRow fieldmap in rows)
                    {
                        // A head map whose source column is absent is skipped silently, whereas
                        // the body loop below treats the same case as an error.
                        if (dtData.Columns.Contains(fieldmap["cdatafield"].ToString()))
                        {
                            System.Xml.XmlNode fieldnode = node.SelectSingleNode(fieldmap["ctodatafield"].ToString());
                            if (fieldnode != null)
                            {
                                if (dtData.Columns[fieldmap["cdatafield"].ToString()].DataType.Name.ToLower() != "datetime")
                                {
                                    fieldnode.InnerText = dtData.Rows[0][fieldmap["cdatafield"].ToString()].ToString();
                                }
                                else
                                {
                                    if (dtData.Rows[0][fieldmap["cdatafield"].ToString()] != DBNull.Value)
                                    {
                                        // Dates are written as yyyy-MM-dd HH:mm:ss. A null date
                                        // leaves the template's text in place instead of clearing
                                        // it.
                                        fieldnode.InnerText = Convert.ToDateTime(dtData.Rows[0][fieldmap["cdatafield"].ToString()].ToString()).ToString("yyyy-MM-dd HH:mm:ss");
                                    }
                                }

                            }
                        }
                    }
                    // 构造表体
                    if (dt.Rows[0]["cbodypath"].ToString() != "")
                    {
                        node = xmldoc.SelectSingleNode(dt.Rows[0]["cbodypath"].ToString());
                        // A wrong cbodypath finds no node and the body is skipped; without body SQL
                        // the template row is removed and the body goes empty.
                        System.Xml.XmlNode rowtemplate = node?.ChildNodes[0].Clone();
                        if (node != null && dtDataSub != null)
                        {
                            // Body maps are those with bhead equal to 否.
                            rows = dtfieldmap.Select("bhead='否'");
                            foreach (DataRow datarow in dtDataSub.Rows)
                            {
                                // Each body row starts from a fresh clone of the unfilled template
                                // row.
                                System.Xml.XmlNode rownode = rowtemplate.Clone();
                                foreach (DataRow fieldmap in rows)
                                {
                                    if (dtDataSub.Columns.Contains(fieldmap["cdatafield"].ToString()))
                                    {
                                        System.Xml.XmlNode fieldnode = rownode.SelectSingleNode(fieldmap["ctodatafield"].ToString());
                                        if (fieldnode != null)
                                        {
                                            if (dtDataSub.Columns[fieldmap["cdatafield"].ToString()].DataType.Name.ToLower() != "datetime")
                                            {
                                                fieldnode.InnerText = datarow[fieldmap["cdatafield"].ToString()].ToString();
                                            }
                                            else
                                            {
                                                if (datarow[fieldmap["cdatafield"].ToString()] != DBNull.Value)
                                                {
                                                    fieldnode.InnerText = Convert.ToDateTime(datarow[fieldmap["cdatafield"].ToString()].ToString()).ToString("yyyy-MM-dd HH:mm:ss");
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // A missing target node stops the whole call before
                                            // anything is posted, naming the XPath that failed.
                                            return new string[] { "0", Newtonsoft.Json.JsonConvert.SerializeObject("XML表体中未发现节点:" + fieldmap["ctodatafield"].ToString()) };
                                        }
                                        
                                    }
                                    else
                                    {
                                        return new string[] { "0", Newtonsoft.Json.JsonConvert.SerializeObject("表体未找到字段:" + fieldmap["cdatafield"].ToString()) };
                                    }
                                }
                                node.AppendChild(rownode);
                            }
                        }
                        // Drops the original template row, which is still the first child because
                        // filled rows are appended after it.
                        node?.RemoveChild(node.ChildNodes[0]);
                    }
                    // Every occurrence of gb2312 is replaced, including the encoding declaration.
                    xml = xmldoc.InnerXml.Replace("gb2312", "utf-8");
                    TransXml = xml;
                    // 调用U8接口并返回
                    MSXML2.XMLHTTPClass http = new MSXML2.XMLHTTPClass();
                    // Synchronous POST to the import page on the host held in cu8ip.
                    http.open("POST", "http://" + dt.Rows[0]["cu8ip"].ToString() + "/u8eai/import.asp", false, null, null);
                    http.send(xml);
                    string response = http.responseText;
                    // The reply is logged before parsing, so a reply that is not XML is still
                    // recorded.
                    cmdlog.CommandText = " Insert Into pb_log (copercode,cmessage,ddate) values ('U8单据接口','接口编号" + SqlText(taskcode) + ";主键 " + SqlText(keyid) + ";返回值 " + response.Replace("'","''") + "',getdate()) ";
                    cmdlog.ExeNonQuery();
                    // 解析XML
                    System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                    ResponseXml = response;
                    doc.LoadXml(response);
                    System.Xml.XmlNode messagenode = doc.SelectSingleNode("ufinterface/item ");
                    if (messagenode != null)
                    {
                        // succeed equal to "0" means U8 accepted the document. Any other value
                        // returns U8's dsc text as the failure message.
                        if (messagenode.Attributes["succeed"].Value != "0")
                        {
                            return new string[] { "0", messagenode.Attributes["dsc"].Value };
                        }
                        else
                        {                               
                            // Records which U8 key was created for this task and source key.
                            cmdlog.CommandText = " Insert Into bs_votranslog (id,ctaskcode,ckey,cufcode) values ('" + Guid.NewGuid().ToString() + "','" + SqlText(taskcode) + "','" + SqlText(keyid) + "','" + SqlText(messagenode.Attributes["u8key"].Value) + "') ";
                            cmdlog.ExeNonQuery();
                            return new string[] { "1", messagenode.Attributes["u8key"].Value };
                        }                        
                    }
                }
            }
            catch (Exception err)
            {
                // Logged through cmdlog, which the finally block closes afterwards.
                cmdlog.CommandText = " Insert Into pb_log (copercode,cmessage,ddate) values ('U8单据接口调用异常','接口编号" + SqlText(taskcode) + ";主键 " + SqlText(keyid) + ";错误描述 " + (err.Message).Replace("'","''") + "',getdate()) ";
                cmdlog.ExeNonQuery();
                return new string[] { "0", Newtonsoft.Json.JsonConvert.SerializeObject(err.Message) };
            }
            finally
            {
                cmdlog.Close();
            }
            // Reached when there is no interface row or when the reply has no item node. Unlike
            // the voucher path, this case counts as failure.
            return new string[] { "0", "" };
        }
    }
}
