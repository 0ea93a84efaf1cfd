/*
 * Sends one source record to U8 as an accounting voucher and returns the outcome as a string array
 * whose first element is "1" or "0". The voucher interface row chosen by the task code supplies
 * the source query, the head field mappings, the sender id and the U8 host, and three detail
 * tables supply the body, auxiliary and cash-flow mappings. The voucher XML template is filled
 * with a head from the first source row and one body entry per source row, then posted
 * synchronously to U8. The raw response is logged, and a successful import is recorded in
 * bs_pztranslog with the voucher number U8 returns. Any exception is logged to pb_log and turned
 * into a "0" result.
 */
using System;
using System.Data;

namespace Focus.Plugins
{
    public class PZTrans
    {
        /// <summary>
        /// Holds the voucher XML last built. It is set before the post, so it keeps the XML even
        /// when the post or the response parsing fails.
        /// </summary>
        public string TransXml = "";

        /// <summary>
        /// Makes a value safe inside a single-quoted SQL literal by doubling quotes, so a'b becomes
        /// a''b. Null becomes an empty string.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// keyid selects the source record through the configured main key column, and taskcode
        /// selects the voucher interface row. On success the result is "1" followed by U8's voucher
        /// id, period and voucher type, and on failure it is "0" followed by a message.
        /// </summary>
        public string[] TransData(string keyid, string taskcode, Focus.DBFactory.FocusDBCommand cmd)
        {
            try
            {
                #region 数据读取
                cmd.CommandText = " select * from bs_pzinterface where ccode='" + SqlText(taskcode) + "' ";
                DataTable mt = cmd.ReturnDataSet().Tables[0];
                // With no interface row for the task code, Rows[0] throws and the catch block logs
                // and returns "0".
                string interid = mt.Rows[0]["id"].ToString();
                cmd.CommandText = " select * from bs_pzinterface1 where bs_pzinterface1_id='" + SqlText(interid) + "' ";
                DataTable mtaux = cmd.ReturnDataSet().Tables[0];
                cmd.CommandText = " select * from bs_pzinterface2 where bs_pzinterface2_id='" + SqlText(interid) + "' ";
                DataTable mtbody = cmd.ReturnDataSet().Tables[0];
                cmd.CommandText = " select * from bs_pzinterface3 where bs_pzinterface3_id='" + SqlText(interid) + "' ";
                DataTable mtcash = cmd.ReturnDataSet().Tables[0];
                #endregion

                #region 读取U8模板文件
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                cmd.CommandText = " select * from bs_ufinterface where cvocode='Voucher' ";
                DataTable uinter = cmd.ReturnDataSet().Tables[0];
                string xml = "";
                if (uinter.Rows.Count > 0)
                {
                    // Only the first template row is used. With none, xml stays empty and LoadXml
                    // below throws into the catch.
                    xml = uinter.Rows[0]["ctemplate"].ToString();
                }
                doc.LoadXml(xml);
                #endregion

                #region 构造模板表头
                System.Xml.XmlNode head = doc.SelectSingleNode("ufinterface");
                head.Attributes["proc"].Value = "add";
                head.Attributes["renewproofno"].Value = "Y";
                head.Attributes["receiver"].Value = "u8";
                head.Attributes["sender"].Value = mt.Rows[0]["csysid"].ToString();
                head.Attributes["codeexchanged"].Value = "N";
                head = doc.SelectSingleNode("ufinterface/voucher/voucher_head");
                string sql = mt.Rows[0]["csql"].ToString();
                // The configured csql must have no WHERE of its own, because this line appends one
                // on cmainkey. Only keyid is escaped, and csql and the column name are inserted as
                // stored.
                cmd.CommandText = sql + " where " + mt.Rows[0]["cmainkey"].ToString() + " = '" + SqlText(keyid) + "' ";
                DataTable headdata = cmd.ReturnDataSet().Tables[0];
                if (headdata.Rows.Count > 0)
                {
                    // Walks the columns of the interface row itself. The value held in each
                    // mapping column such as cdatafield is the name of a column in headdata.
                    for (int i = 0; i < mt.Columns.Count; i++)
                    {
                        string colname = mt.Columns[i].ColumnName;
                        // Columns that contain "field" but are not listed below leave headfield null
                        // and are skipped.
                        if (colname.IndexOf("field") >= 0)
                        {
                            System.Xml.XmlNode headfield = null;
                            switch (colname)
                            {
                                case "cvotypefield":
                                    headfield = head.SelectSingleNode("voucher_type");
                                    break;
                                case "cyearfield":
                                    headfield = head.SelectSingleNode("fiscal_year");
                                    break;
                                case "cperiodfield":
                                    headfield = head.SelectSingleNode("accounting_period");
                                    break;
                                case "cdatefield":
                                    headfield = head.SelectSingleNode("date");
                                    break;
                                case "centerfield":
                                    headfield = head.SelectSingleNode("enter");
                                    break;
                            }
                            if (headfield != null)
                            {
                                if (colname == "cdatefield")
                                {
                                    // Only the first source row feeds the head.
                                    DateTime date = Convert.ToDateTime(headdata.Rows[0][mt.Rows[0][colname].ToString()]);
                                    // Zero-pads month and day, so month 3 and day 5 are written as
                                    // 03 and 05.
                                    string datetext = date.Year.ToString() + "-" + (date.Month.ToString().Length == 1 ? "0" + date.Month.ToString() : date.Month.ToString()) + "-" + (date.Day.ToString().Length == 1 ? "0" + date.Day.ToString() : date.Day.ToString());
                                    headfield.InnerText = datetext;
                                }
                                else
                                {
                                    headfield.InnerText = headdata.Rows[0][mt.Rows[0][colname].ToString()].ToString();
                                }
                            }
                        }
                    }
                    #endregion

                    #region 构造模板表体
                    // head still points at voucher_head here, so voucher_making_system is a child
                    // of it.
                    head = head.SelectSingleNode("voucher_making_system");
                    head.InnerText = "GL";
                    head = doc.SelectSingleNode("ufinterface/voucher/voucher_body");
                    // The first child of voucher_body acts as the row template. It is cloned
                    // before any rows are appended so that every entry starts from the unfilled
                    // layout.
                    System.Xml.XmlNode body = head.ChildNodes[0].Clone();
                    // Every row returned by the keyed source query becomes one body entry, not
                    // only the row used for the head.
                    foreach (DataRow datarow in headdata.Rows)
                    {
                        System.Xml.XmlNode sourcebody = body.Clone();
                        foreach (DataRow bodymap in mtbody.Rows)
                        {
                            System.Xml.XmlNode tonode = sourcebody.SelectSingleNode(bodymap["ctomx"].ToString());
                            if (tonode != null)
                            {
                                // If cfrommx names a column missing from headdata, Columns[...]
                                // returns null and the call fails into the catch. A DateTime
                                // column that is null clears the node.
                                if (headdata.Columns[bodymap["cfrommx"].ToString()].DataType.Name.ToLower() == "datetime")
                                {
                                    if (datarow[bodymap["cfrommx"].ToString()] != DBNull.Value)
                                    {
                                        DateTime date = Convert.ToDateTime(datarow[bodymap["cfrommx"].ToString()]);
                                        string datetext = date.Year.ToString() + "-" + (date.Month.ToString().Length == 1 ? "0" + date.Month.ToString() : date.Month.ToString()) + "-" + (date.Day.ToString().Length == 1 ? "0" + date.Day.ToString() : date.Day.ToString());
                                        tonode.InnerText = datetext;
                                    }
                                    else
                                    {
                                        tonode.InnerText = "";
                                    }
                                }
                                else
                                {
                                    tonode.InnerText = datarow[bodymap["cfrommx"].ToString()].ToString();
                                }
                            }
                        }
                        foreach (DataRow auxmap in mtaux.Rows)
                        {
                            // Auxiliary items are matched by their name attribute against ctofz,
                            // and items not found in the template are skipped.
                            System.Xml.XmlNode tonode = sourcebody.SelectSingleNode("/auxiliary_accounting/item[@name='" + auxmap["ctofz"].ToString() + "']");
                            if (tonode != null)
                            {
                                if (headdata.Columns[auxmap["cfromfz"].ToString()].DataType.Name.ToLower() == "datetime")
                                {
                                    if (datarow[auxmap["cfromfz"].ToString()] != DBNull.Value)
                                    {
                                        DateTime date = Convert.ToDateTime(datarow[auxmap["cfromfz"].ToString()]);
                                        string datetext = date.Year.ToString() + "-" + (date.Month.ToString().Length == 1 ? "0" + date.Month.ToString() : date.Month.ToString()) + "-" + (date.Day.ToString().Length == 1 ? "0" + date.Day.ToString() : date.Day.ToString());
                                        tonode.InnerText = datetext;
                                    }
                                    else
                                    {
                                        tonode.InnerText = "";
                                    }
                                }
                                else
                                {
                                    tonode.InnerText = datarow[auxmap["cfromfz"].ToString()].ToString();
                                }
                            }
                        }
                        foreach (DataRow cashmap in mtcash.Rows)
                        {
                            // Each cash-flow mapping writes a different attribute, named by ctoxj,
                            // on the same cash_flow node. An attribute absent from the template
                            // throws.
                            System.Xml.XmlNode tonode = sourcebody.SelectSingleNode("/cash_flow_statement/cash_flow");
                            if (tonode != null)
                            {
                                if (headdata.Columns[cashmap["cfromxj"].ToString()].DataType.Name.ToLower() == "datetime")
                                {
                                    if (datarow[cashmap["cfromxj"].ToString()] != DBNull.Value)
                                    {
                                        DateTime date = Convert.ToDateTime(datarow[cashmap["cfromxj"].ToString()]);
                                        string datetext = date.Year.ToString() + "-" + (date.Month.ToString().Length == 1 ? "0" + date.Month.ToString() : date.Month.ToString()) + "-" + (date.Day.ToString().Length == 1 ? "0" + date.Day.ToString() : date.Day.ToString());
                                        tonode.Attributes[cashmap["ctoxj"].ToString()].Value = datetext;
                                    }
                                    else
                                    {
                                        tonode.Attributes[cashmap["ctoxj"].ToString()].Value = "";
                                    }
                                }
                                else
                                {
                                    tonode.Attributes[cashmap["ctoxj"].ToString()].Value = datarow[cashmap["cfromxj"].ToString()].ToString();
                                }
                            }
                        }
                        head.AppendChild(sourcebody);
                    }
                    // New entries are appended after the template, so ChildNodes[0] is still the
                    // unfilled template, and removing it leaves only the filled rows.
                    head.RemoveChild(head.ChildNodes[0]);

                    #endregion

                    // Every occurrence of gb2312 in the text is replaced, including the encoding
                    // declaration of the template.
                    xml = doc.InnerXml.Replace("gb2312", "utf-8");
                    TransXml = xml;
                    // 调用U8接口并返回
                    MSXML2.XMLHTTPClass http = new MSXML2.XMLHTTPClass();
                    // The false argument makes the call synchronous, so responseText is ready once
                    // send returns.
                    http.open("POST", "http://" + mt.Rows[0]["cu8ip"].ToString() + "/u8eai/import.asp", false, null, null);
                    http.send(xml);
                    string response = http.responseText;
                    // The response is logged before it is parsed, so even a reply that is not XML
                    // is kept in pb_log.
                    cmd.CommandText = " Insert Into pb_log (copercode,cmessage,ddate) values ('凭证接口','接口编号" + SqlText(taskcode) + ";主键 " + SqlText(keyid) + ";返回值 " + response.Replace("'", "''") + "',getdate()) ";
                    cmd.ExeNonQuery();
                    // 解析XML
                    System.Xml.XmlDocument responsedoc = new System.Xml.XmlDocument();
                    responsedoc.LoadXml(response);
                    // If the reply has no item node, the method reports success with an empty
                    // second element.
                    System.Xml.XmlNode messagenode = responsedoc.SelectSingleNode("ufinterface/item ");
                    if (messagenode != null)
                    {
                        // U8 marks a successful import with succeed equal to "0". Any other value
                        // is returned as a failure carrying U8's dsc text.
                        if (messagenode.Attributes["succeed"].Value != "0")
                        {
                            return new string[] { "0", messagenode.Attributes["dsc"].Value };
                        }
                        else
                        {
                            // iyear is the voucher's fiscal year as sent in voucher_head, the year of
                            // the period U8 answers.
                            cmd.CommandText = " Insert Into bs_pztranslog (id,ctaskcode,ckey,cpzno,csign,iyear,iperiod) values ('" + Guid.NewGuid().ToString() + "','" + SqlText(taskcode) + "','" + SqlText(keyid) + "','" + SqlText(messagenode.Attributes["u8voucher_id"].Value) + "','" + SqlText(messagenode.Attributes["voucher_type"].Value) + "','" + SqlText(doc.SelectSingleNode("ufinterface/voucher/voucher_head/fiscal_year")?.InnerText ?? DateTime.Now.Year.ToString()) + "','" + SqlText(messagenode.Attributes["u8accounting_period"].Value) + "') ";
                            cmd.ExeNonQuery();
                            // Same values as those just written to bs_pztranslog, in the order id,
                            // period, type.
                            return new string[] { "1", messagenode.Attributes["u8voucher_id"].Value, messagenode.Attributes["u8accounting_period"].Value, messagenode.Attributes["voucher_type"].Value };
                        }
                    }
                    else
                    {
                        return new string[] { "1", "" };
                    }
                }
                // Reached when the keyed source query returns no rows: nothing is posted and the
                // result is still "1".
                return new string[] { "1", "" };
            }
            catch (Exception err)
            {
                // This log insert uses the same cmd. If it throws in turn, the exception leaves
                // the method.
                cmd.CommandText = " Insert Into pb_log (copercode,cmessage,ddate) values ('凭证接口调用异常','接口编号" + SqlText(taskcode) + ";主键 " + SqlText(keyid) + ";错误描述 " + (err.Message).Replace("'", "''") + "',getdate()) ";
                cmd.ExeNonQuery();
                // The message is JSON-serialized, so it arrives quoted, unlike the raw dsc text
                // returned from a U8 refusal.
                return new string[] { "0", Newtonsoft.Json.JsonConvert.SerializeObject(err.Message) };
            }
        }
    }
}
