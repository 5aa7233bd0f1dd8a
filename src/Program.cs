/*
 * Runs one sync pass between a remote portal and a local billing database, with each stage as a
 * static method called in a fixed order from Main. SetAuthCookie logs in and stores the session
 * cookie in a shared static field, and every later portal call sends it. Billing rows are fetched
 * into a staging table, and a configured load command runs against them. EOP documents are
 * downloaded into a configured folder, and active insurance companies are read from the database
 * and posted back to the portal. The first stage that throws stops the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Data;
using System.IO.Compression;
using Newtonsoft.Json;
using System.IO;
using Advantage.Data.Provider;

namespace LanlaLor
{
    class Program
    {
        /// <summary>
        /// Read once at type initialization from config.xml; a missing key yields an empty string
        /// rather than an exception.
        /// </summary>
        private static string loginUrl = Util.GetConfigSetting("TornetroApiLoginUrl");
        private static string queryUrl = Util.GetConfigSetting("TornetroApiQueryUrl");
        private static string billingUsername = Util.GetConfigSetting("TornetroApiUsername");
        private static string billingPassword = Util.GetConfigSetting("TornetroApiPassword");

        /// <summary>
        /// Filled by SetAuthCookie and reused by every later request, so SetAuthCookie must run
        /// before any other stage; it stays null if the login response has no cookie named "kk".
        /// </summary>
        private static Cookie authCookie;

        static int Main(string[] args)
        {
            // Updated before each stage so the catch block can name the stage that threw.
            string step = "";
            try
            {
                step = "SetAuthCookie";
                SetAuthCookie();
                step = "GetBillingData";
                GetBillingData();
                step = "LoadBillingData";
                LoadBillingData();
                step = "GetEOPFiles";
                GetEOPFiles();
                step = "SendInsuranceCompanyData";
                SendInsuranceCompanyData();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception in procees step: " + step);
                Console.WriteLine("Exception message: " + ex.Message);
                Console.WriteLine("Exception stack trace:\n" + ex.StackTrace);
                // Blocks on console input before the inner exception is printed and before the
                // exit code is returned.
                Console.Read();
                if (ex.InnerException != null)
                {
                    Console.WriteLine();
                    Console.WriteLine("Inner exception message: " + ex.InnerException.Message);
                    Console.WriteLine("Inner exception stack trace:\n" + ex.InnerException.StackTrace);
                    Console.Read();
                }
                // Exit code 1 on any failure and 0 on success; stages after the failing one never
                // run.
                return 1;
            }
            return 0;
        }

        private static void SetAuthCookie()
        {
            // Credentials are URL-encoded into a form body, so characters such as '&' or '=' in
            // the password cannot split the fields.
            string postData = string.Format("username={0}&password={1}", WebUtility.UrlEncode(billingUsername), WebUtility.UrlEncode(billingPassword));
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(loginUrl);
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            // HttpWebRequest fills resp.Cookies only when a CookieContainer is attached, so this
            // is needed for the cookie lookup below.
            req.CookieContainer = new CookieContainer();
            byte[] postByte = Encoding.UTF8.GetBytes(postData);
            req.ContentLength = postByte.Length;
            using (Stream stream = req.GetRequestStream())
            {
                stream.Write(postByte, 0, postByte.Length);
            }

            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            {
                authCookie = resp.Cookies["kk"];
            }
        }

        private static void GetBillingData()
        {
            DataTable billingData = Util.GetTornetroPortalData("GetBillingSampleList", authCookie);
            // The staging table is cleared and refilled only when rows came back; an empty result
            // keeps the old staging rows, and LoadBillingData still runs on them.
            if (billingData.Rows.Count > 0)
            {
                string tableName = Util.GetConfigSetting("TornetroImportStagingTable");
                Util.ExecuteSql(new AdsCommand("delete from " + tableName + ";"));
                Util.SqlBulkInsert(tableName, billingData);
            }
        }

        private static void LoadBillingData()
        {
            // The configured value is used as the command text; if it contains no space,
            // ExecuteSql runs it as a stored procedure name.
            Util.ExecuteSql(new AdsCommand(Util.GetConfigSetting("TornetroImportLoadProc")));
        }

        private static void GetEOPFiles()
        {
            DataTable eopData = Util.GetTornetroPortalData("GetEopList", authCookie);
            // loop thru the datatable and get each file
            foreach (DataRow row in eopData.Rows)
            {
                // Json.NET reads JSON integers as Int64, so this cast works only if DocumentID
                // arrives as a whole number; FileName must be a string.
                long docID = (long)row["DocumentID"];
                string fileName = (string)row["FileName"];
                string url = Path.Combine(queryUrl, "GetEopDoc", docID.ToString());
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                req.CookieContainer = new CookieContainer();
                req.CookieContainer.Add(authCookie);
                HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
                string folderName = Util.GetConfigSetting("EopFolderLocation");
                // If the file already exists, the current tick count goes before the extension, so
                // "eop.pdf" becomes "eop" + ticks + ".pdf" and the earlier file stays.
                if (File.Exists(GetPathInFolder(folderName, fileName)))
                {
                    fileName = Path.GetFileNameWithoutExtension(fileName) + DateTime.Now.Ticks.ToString() + Path.GetExtension(fileName);
                }
                using (var input = resp.GetResponseStream())
                using (var output = File.OpenWrite(GetPathInFolder(folderName, fileName)))
                {
                    input.CopyTo(output);
                }
            }
        }

        private static string GetPathInFolder(string folderName, string fileName)
        {
            // An empty folder setting resolves to the current directory, and a trailing separator
            // is ensured so that a folder "C:\eop" does not accept "C:\eop2\x.pdf" as inside it.
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(folderName) ? "." : folderName);
            string prefix = baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? baseDir : baseDir + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(baseDir, fileName));
            // A name such as "..\x.pdf" or an absolute path resolves outside the folder and is
            // rejected before any file is opened.
            if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("EOP file name is outside the EOP folder: " + fileName);
            }
            return fullPath;
        }

        private static void SendInsuranceCompanyData()
        {
            // Selects active insurance rows whose PrimaryEDIRcvr is 'GATE', renaming the spaced
            // columns to plain names for the JSON sent below.
            string query = @"select Code, Name, [Street 1] as Street1, [Street 2] as Street2, 
                            City, State, [Zip Code] as Zip, Phone from MWINS where PrimaryEDIRcvr = 'GATE'
                            and Inactive = 0 order by Code";
            DataSet dataset = new DataSet();
            AdsDataAdapter adapter = new AdsDataAdapter(query, Util.GetConfigSetting("BillingDatabaseConnectionString"));
            adapter.Fill(dataset, "INS");
            // The whole result table is serialized and posted in one request.
            Util.SetTornetroPortalData("UpdateInsuranceCompany", authCookie, dataset.Tables[0]);
        }
    }
}
