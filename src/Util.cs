/*
 * Shared helpers for configuration lookup, JSON exchange with the portal's query endpoint, and
 * command execution against the billing database through the Ads provider. Portal calls attach the
 * caller's auth cookie, read a gzip-compressed JSON reply into a DataTable, or post a DataTable as
 * JSON. Database helpers open a fresh connection per call and close it in a finally block. Errors
 * from ExecuteSql are rethrown wrapped, with the command's parameters added to the message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Data;
using System.Globalization;
using System.IO.Compression;
using Newtonsoft.Json;
using System.IO;
using Advantage.Data.Provider;

namespace LanlaLor
{
    static class Util
    {
        /// <summary>
        /// Static settings are read when Util is first used, each through its own read of
        /// config.xml.
        /// </summary>
        private static string queryUrl = GetConfigSetting("TornetroApiQueryUrl");
        private static string billingDatabaseConnectionString = GetConfigSetting("BillingDatabaseConnectionString");
        private static string billingDatabaseObdcConnectionString = GetConfigSetting("BillingDatabaseObdcConnectionString");

        /// <summary>
        /// Rereads config.xml on every call and searches the plain text for the first opening and
        /// first closing tag, so tags with attributes or extra spaces are not matched; for
        /// "&lt;A&gt;x&lt;/A&gt;" and key A, the value starts at index 3, the closing tag is at 4,
        /// and the result is "x".
        /// </summary>
        public static string GetConfigSetting(string key)
        {
            string configXml = File.ReadAllText("config.xml");
            string startKey = "<" + key + ">";
            string endKey = "</" + key + ">";
            int startIdx = configXml.IndexOf(startKey);
            int endIdx = configXml.IndexOf(endKey);
            int valueStartIdx = startIdx + startKey.Length;
            int valueLength = endIdx - valueStartIdx;
            if (startIdx != -1 && endIdx != -1)
            {
                return configXml.Substring(valueStartIdx, valueLength);
            }
            // Returned when either tag is absent.
            return "";
        }

        public static DataTable GetTornetroPortalData(string route, Cookie authCookie)
        {
            // The route name is appended to the configured query URL as a path segment.
            string url = Path.Combine(queryUrl, route);
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/json";
            req.CookieContainer = new CookieContainer();
            req.CookieContainer.Add(authCookie);
            // The reply body must be gzip-compressed JSON for a table (an array of row objects);
            // column types come from the JSON values, which is why callers cast integers to long.
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (GZipStream respStream = new GZipStream(resp.GetResponseStream(), CompressionMode.Decompress))
            using (StreamReader reader = new StreamReader(respStream))
            {
                string respText = reader.ReadToEnd();
                return JsonConvert.DeserializeObject<DataTable>(respText);
            }
        }

        public static void SetTornetroPortalData(string route, Cookie authCookie, DataTable data)
        {
            string url = Path.Combine(queryUrl, route);
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/json";
            req.CookieContainer = new CookieContainer();
            req.CookieContainer.Add(authCookie);
            // The table becomes a JSON array with one object per row, keyed by column name.
            string dataString = JsonConvert.SerializeObject(data);
            byte[] dataByte = Encoding.UTF8.GetBytes(dataString);
            req.ContentLength = dataByte.Length;
            using (Stream stream = req.GetRequestStream())
            {
                stream.Write(dataByte, 0, dataByte.Length);
            }
            // The reply body is not read; GetResponse throws a WebException on an error status, so
            // closing here only releases the connection.
            HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
            resp.Close();
        }

        /// <summary>
        /// Returns 1 whatever exception is passed.
        /// </summary>
        public static int HandleError(Exception ex)
        {
            return 1;
        }

        /// <summary>
        /// Builds one script holding every row's insert between begin transaction and commit work
        /// and runs it in a single call; values are positional, so the table's column order must
        /// match the target's. A row ("O'Neil", true, DBNull, 3.5) becomes: insert into T values
        /// ('O''Neil', 1, null, 3.5);
        /// </summary>
        public static void SqlBulkInsert(string tableName, DataTable dt)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("begin transaction; ");
            foreach (DataRow row in dt.Rows)
            {
                sb.AppendFormat("insert into {0} values (", tableName);
                foreach (object o in row.ItemArray)
                {
                    Type t = o.GetType();
                    if (t == typeof(string))
                    {
                        sb.AppendFormat("'{0}', ", o.ToString().Replace("'", "''"));
                    }
                    else if (t == typeof(DateTime))
                    {
                        // Only the date part is written; any time of day is dropped.
                        sb.AppendFormat("'{0}', ", ((DateTime)o).ToString("yyyy-MM-dd"));
                    }
                    else if (t == typeof(bool))
                    {
                        sb.AppendFormat("{0}, ", ((bool)o) ? "1" : "0");
                    }
                    else if (t == typeof(DBNull))
                    {
                        sb.Append("null, ");
                    }
                    else
                    {
                        // Invariant culture keeps '.' as the decimal separator whatever the
                        // machine's locale.
                        sb.AppendFormat(CultureInfo.InvariantCulture, "{0}, ", o);
                    }
                }
                // Drops the trailing ", " left after the last value.
                sb.Remove(sb.Length - 2, 2);
                sb.AppendLine(");");
            }
            sb.AppendLine("commit work");
            ExecuteSql(new AdsCommand(sb.ToString()));
        }

        public static void ExecuteSql(AdsCommand cmd)
        {
            // Text with no space is taken to be a stored procedure name, as with a bare procedure
            // name from config.
            if (cmd.CommandText.IndexOf(' ') == -1) cmd.CommandType = CommandType.StoredProcedure;
            AdsConnection conn = new AdsConnection(billingDatabaseConnectionString);
            try
            {
                conn.Open();
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // Rethrows with the parameter names and values added, keeping the original as the
                // inner exception.
                throw SqlException(cmd, ex);
            }
            finally
            {
                if (conn.State != ConnectionState.Closed)
                {
                    conn.Close();
                }
            }
        }

        public static DataTable GetDataTable(String query)
        {
            AdsConnection conn = new AdsConnection(billingDatabaseConnectionString);
            try
            {
                DataSet dataset = new DataSet();
                // Fill opens the closed connection itself and closes it afterward; the finally
                // block covers the case where it is left open.
                AdsDataAdapter adapter = new AdsDataAdapter(query, conn);
                adapter.Fill(dataset, "INS");
                return dataset.Tables[0];
            }
            finally
            {
                if (conn.State != ConnectionState.Closed)
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Builds a message from the error text plus one "name: value" line per command parameter.
        /// </summary>
        private static Exception SqlException(AdsCommand cmd, Exception ex)
        {
            StringBuilder message = new StringBuilder();
            message.AppendLine("SQL Exception: " + ex.Message);
            foreach (System.Data.Common.DbParameter param in cmd.Parameters)
            {
                message.AppendLine(param.ParameterName + ": " + param.Value);
            }
            return new Exception(message.ToString(), ex);
        }

        /// <summary>
        /// Same message format as SqlException, for ODBC commands.
        /// </summary>
        private static Exception OdbcException(System.Data.Odbc.OdbcCommand cmd, Exception ex)
        {
            StringBuilder message = new StringBuilder();
            message.AppendLine("SQL Exception: " + ex.Message);
            foreach (System.Data.Common.DbParameter param in cmd.Parameters)
            {
                message.AppendLine(param.ParameterName + ": " + param.Value);
            }
            return new Exception(message.ToString(), ex);
        }



    }
}
