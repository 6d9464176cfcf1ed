/*
 * Turns Chinese text into pinyin spellings by looking up each character in a table loaded once
 * from an embedded XML resource. Both public methods pick a column (full spelling or first
 * letters) and share one routine that builds every spelling combination character by character.
 * Replace escapes the character so it can sit inside the row filter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;

namespace RalviRel.Platform.Common
{
    public class PinYinHelper
    {
        private static DataTable dtPinYin = new DataTable();

        /// <summary>
        /// Runs once before first use. Only the first table of the XML is kept, and it needs a Key
        /// column plus the PY and SZM columns the lookups name.
        /// </summary>
        static PinYinHelper()
        {
            DataSet ds = new DataSet();
            TextReader tr = new StringReader(CommonResources.PinYin);
            ds.ReadXml(tr);
            tr.Dispose();
            dtPinYin = ds.Tables[0];
        }
        /// <summary>
        /// 获取一个字符串的 全拼 的所有组合
        /// </summary>
        public static List<string> GetPinYinFullCode(string str)
        {
            return GetPinYinAll(str, "PY");
        }
        /// <summary>
        /// 获取一个字符串的 首拼音 的所有组合
        /// </summary>
        public static List<string> GetPinYinFirstCode(string str)
        {
            return GetPinYinAll(str, "SZM");
        }

        private static List<string> GetPinYinAll(string strIn,string colName)
        {
            List<string> result = new List<string>();
            // A null input throws here, outside the try block; an empty input returns an empty
            // list.
            foreach (char c in strIn.ToCharArray())
            {
                // An exception on one character is swallowed and the loop moves on to the next
                // character.
                try
                {
                    string pyStr = c.ToString();
                    DataRow[] drs = dtPinYin.Select("Key='" + Replace(pyStr) + "'");
                    if (drs.Length > 0)
                    {
                        string[] temp = result.ToArray();
                        result.Clear();
                        string pys = drs[0][colName].ToString();
                        // A character with several readings lists them separated by '|', and each
                        // reading multiplies the combinations: with result [a, b] and value x|y,
                        // the new result is ax, bx, ay, by.
                        string[] pyl = pys.Split('|');
                        foreach (string py in pyl)
                        {
                            foreach (string s in temp)
                                if (!result.Contains(s + py)) result.Add(s + py);
                            if (temp.Length == 0 && !result.Contains(py)) result.Add(py);
                        }
                    }
                    else
                    {
                        // A character missing from the table is appended in upper case to every
                        // combination.
                        string[] temp = result.ToArray();
                        result.Clear();
                        foreach (string s in temp)
                            if (!result.Contains(s + pyStr)) result.Add(s + pyStr.ToUpper());
                        if (temp.Length == 0) result.Add(pyStr.ToUpper());
                    }
                }
                catch (Exception)
                {
                }
            }
            return result;
        }

        /// <summary>
        /// Builds a DataTable filter literal: a single quote is doubled and each other listed
        /// character is wrapped in brackets, so ' becomes '' and * becomes [*]; null or empty input
        /// gives "".
        /// </summary>
        public static string Replace(string oldStr)
        {
            if (string.IsNullOrEmpty(oldStr))
                return "";
            else
            {
                string result = Regex.Replace(oldStr, @"[\[\+\\\|\(\)\^\*\""\]'%~#-&]", match =>
                {
                    if (match.Value == "'")
                    {
                        return "''";
                    }
                    else
                    {
                        return "[" + match.Value + "]";
                    }
                });
                return result;
            }
        }

    }
}
