/*
 * Provides helper functions for formulas: date parsing and formatting, DataTable cell access, and
 * Call, which runs a stored formula definition. GetFormulaInfo loads a formula header and its
 * parameter rows by code, then caches the pair in Redis under one key. Call needs Command set
 * first. It binds args after the first to the parameters in autoid order and returns the first
 * cell of the result. QueryData runs SQL through the same Command and wraps each row as a
 * FocusRow.
 */
using Focus.Common;
using Focus.DBFactory;
using Focus.Entity;
using System;
using System.Collections.Generic;
using System.Data;

namespace Focus.Formula
{

    /// <summary>
    /// 公共对象类
    /// </summary>
    public class FormulaCommon
    {
        /// <summary>
        /// Static, so it serialises GetFormulaInfo across all instances: the cache check, the
        /// database load and the cache write run as one step.
        /// </summary>
        private static object lockobj = new object();

        /// <summary>
        /// 将对象序列化为JSON字符串
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public string ToJson(object obj)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(obj);
        }

        /// <summary>
        /// 获取行数
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public int GetRowsCount(DataTable dt)
        {
            return dt.Rows.Count;
        }

        /// <summary>
        /// 得到一个单元格的值
        /// </summary>
        /// <param name="dt">datatable变量</param>
        /// <param name="index">行编号</param>
        /// <param name="colname">字段名</param>
        /// <returns></returns>
        public string GetRowValue(DataTable dt, int index, string colname)
        {
            // Throws if index is out of range or colname is not a column. A database null becomes
            // null rather than an empty string.
            return dt.Rows[index][colname] != System.DBNull.Value ? dt.Rows[index][colname].ToString() : null;
        }

        /// <summary>
        /// 格式化日期
        /// </summary>
        /// <param name="date">日期值</param>
        /// <param name="formatstr">格式化符</param>
        /// <returns></returns>
        public string DateFormat(string date, string formatstr)
        {
            try
            {
                // Null, empty or unparseable input gives an empty string instead of throwing,
                // unlike the other date helpers here.
                if (date != null && date != "")
                {
                    DateTime dt = Convert.ToDateTime(date);
                    return dt.ToString(formatstr);
                }
                return "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// 日期加天数
        /// </summary>
        /// <param name="date">日期值</param>
        /// <param name="days">增加天数</param>
        /// <returns></returns>
        public string DateAdd(string date, int days)
        {
            // An unparseable date throws FormatException. The result uses the shared
            // FocusDBCommand date format.
            return Convert.ToDateTime(date).AddDays(days).ToString(FocusDBCommand.DateFormat);
        }

        /// <summary>
        /// 得到服务器当前日期
        /// </summary>
        /// <returns></returns>
        public string GetServerDate()
        {
            return DateTime.Now.ToString(FocusDBCommand.DateFormat);
        }

        /// <summary>
        /// 得到日期的年
        /// </summary>
        /// <param name="date">日期值</param>
        /// <returns></returns>
        public int Year(string date)
        {
            // Year, Month and Day each parse the string again using the current culture's rules.
            return Convert.ToDateTime(date).Year;
        }

        /// <summary>
        /// 得到日期的月
        /// </summary>
        /// <param name="date">日期值</param>
        /// <returns></returns>
        public int Month(string date)
        {
            return Convert.ToDateTime(date).Month;
        }

        /// <summary>
        /// 得到日期的日
        /// </summary>
        /// <param name="date">日期值</param>
        /// <returns></returns>
        public int Day(string date)
        {
            return Convert.ToDateTime(date).Day;
        }

        /// <summary>
        /// Returns the header (bmain true) or its parameter list (false). Both come from one cached
        /// pair, so two calls in a row see the same data unless the entry expires between them.
        /// </summary>
        public static object GetFormulaInfo(FocusDBCommand cmd, string code, bool bmain)
        {
            lock (lockobj)
            {
                object obj_formula = Focus.Cache.RedisCacheHelper.Instance.Get<object>("focus_formula_" + code);
                OperationMsg msg;
                if (obj_formula == null)
                {
                    fx_formuladefm fm_formula = cmd.QueryFirst<fx_formuladefm>("cfxcode=@code", new { code = code }, null);
                    // An unknown code still caches a null header with an empty list, so repeated
                    // misses within the window skip the database.
                    List<fx_formuladefc> subformula = fm_formula == null
                        ? new List<fx_formuladefc>()
                        : cmd.Query<fx_formuladefc>("fx_formuladefc_id=@key", new { key = fm_formula.id }, cmd.Transaction);
                    cmd.Close();
                    obj_formula = new OperationMsg()
                    {
                        result = fm_formula,
                        result1 = subformula
                    };
                    // TimeSpan(0,0,10) is ten seconds, so changes to a formula definition show up
                    // within that time.
                    Focus.Cache.RedisCacheHelper.Instance.Set<object>("focus_formula_" + code, obj_formula, new TimeSpan(0, 0, 10));
                }
                msg = (OperationMsg)obj_formula;

                if (bmain)
                {
                    return msg.result;
                }
                else
                {
                    return msg.result1;
                }
            }
        }

        public FocusDBCommand Command = null;

        public FormulaCommon()
        {
        }

        /// <summary>
        /// 函数执行
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public string Call(params string[] args)
        {
            // args[0] is the formula code and args[1..] are the parameter values. An empty args
            // array throws IndexOutOfRangeException.
            string formulacode = args[0];
            fx_formuladefm fm_formula = null;
            fm_formula = (fx_formuladefm)GetFormulaInfo(Command, formulacode, true);
            if (fm_formula != null)
            {
                List<fx_formuladefc> subformula = null;
                subformula = (List<fx_formuladefc>)GetFormulaInfo(Command, formulacode, false);
                // Only too few arguments are rejected, and extras are ignored. For example, with
                // two defined parameters, args of length 3 passes and length 2 throws.
                if (subformula.Count > (args.Length - 1))
                {
                    throw new Exception("函数" + formulacode + "参数个数不正确");
                }
                //参数排序
                subformula.Sort(delegate (fx_formuladefc a, fx_formuladefc b)
                {
                    // The sort fixes the order that maps parameter i to args[i+1].
                    return a.fx_formuladefc_autoid.CompareTo(b.fx_formuladefc_autoid);
                });
                string strsql = fm_formula.cusersql;
                //表达式类型
                if (fm_formula.ccmdtype == "proc")
                {
                    //指定为存储过程
                    Command.ClearPrameter();
                    Command.CommandType = CommandType.StoredProcedure;
                    // Starts at 1 to skip the formula code in args[0].
                    int iindex = 1;
                    //替换存储过程参数值
                    subformula.ForEach(delegate (fx_formuladefc a)
                    {
                        Command.AddParameter(a.cdsfield, args[iindex]);
                        iindex++;
                    });
                }
                else
                {
                    Command.CommandType = CommandType.Text;
                    int iindex = 1;
                    //替换脚本参数值
                    subformula.ForEach(delegate (fx_formuladefc a)
                    {
                        // Each {cdsfield} placeholder gets the argument with single quotes
                        // doubled, as in SQL string literals, so it's becomes it''s. A null
                        // argument removes the placeholder.
                        strsql = strsql.Replace("{" + a.cdsfield + "}", args[iindex]?.Replace("'", "''"));
                        iindex++;
                    });
                }
                Command.CommandText = strsql;
                DataTable dt = Command.ReturnDataSet().Tables[0];
                // Resets to Text so later QueryData calls on the same Command do not run as a
                // stored procedure.
                Command.CommandType = CommandType.Text;
                // Only the first column of the first row is returned. No rows, a database null or
                // an unknown formula all give an empty string.
                if (dt.Rows.Count > 0)
                {
                    if (dt.Rows[0][0] != System.DBNull.Value)
                    {
                        return dt.Rows[0][0].ToString();
                    }
                    return "";
                }
                return "";
            }
            else return "";
        }

        /// <summary>
        /// 查询并返回FocusRow集
        /// </summary>
        /// <param name="strsql"></param>
        /// <returns></returns>
        public List<FocusRow> QueryData(string strsql)
        {
            // Runs with whatever CommandType is current, which Call leaves as Text.
            Command.CommandText = strsql;
            DataTable tbl = Command.ReturnDataSet().Tables[0];
            List<FocusRow> rst = new List<FocusRow>();
            foreach (DataRow row in tbl.Rows)
            {
                rst.Add(new FocusRow(row));
            }
            return rst;
        }

    }

    public class FormulaData
    {
        /// <summary>
        /// 变量名
        /// </summary>
        public string VariableName { get; set; }

        /// <summary>
        /// 变量值
        /// </summary>
        public object Data { get; set; }
    }
}
