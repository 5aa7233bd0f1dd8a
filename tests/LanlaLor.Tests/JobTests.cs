using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LanlaLor.Tests
{
    // Each test runs LanlaLor.dll as its users do, with no standard input, in a working folder of its own:
    // src/config.xml pointed at the portal stand-in (on a free loopback port, serving a copy of its data
    // folder) and at a billing.db made from stubs/billing.sql.
    public class JobTests : IDisposable
    {
        /// <summary>
        /// Five levels up from the test output folder reaches the repository root, assuming the
        /// usual tests/LanlaLor.Tests/bin/&lt;configuration&gt;/&lt;framework&gt; layout.
        /// </summary>
        private static readonly string root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
        private readonly string workDir = Directory.CreateTempSubdirectory("lanlalor").FullName;
        private readonly string dataDir;
        private readonly Process portal;

        public JobTests()
        {
            // The sample data is copied, keeping subfolders such as eop, so tests can overwrite or
            // delete served files without touching the originals.
            dataDir = Path.Combine(workDir, "portal");
            string sampleData = Path.Combine(root, "stubs", "TornetroApi", "data");
            foreach (string file in Directory.GetFiles(sampleData, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(dataDir, Path.GetRelativePath(sampleData, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            // The program saves fetched documents here; it starts empty so the counts in the
            // document test begin at zero.
            Directory.CreateDirectory(Path.Combine(workDir, "eop"));
            // Opening the connection creates billing.db, and the whole script runs as one command
            // of many statements.
            Query(File.ReadAllText(Path.Combine(root, "stubs", "billing.sql")));

            // Port 0 lets the OS pick a free port; the credentials must match src/config.xml,
            // since one test breaks the log-in by replacing office-pass there.
            portal = Start("TornetroApi.dll", "--urls http://127.0.0.1:0 --DataFolder \"" + dataDir + "\" --Username office --Password office-pass");
            string line;
            // This blocks until the server prints its address, so no test starts before it
            // listens.
            while (!(line = portal.StandardOutput.ReadLine()).Contains("Now listening on: "))
            {
            }
            string portalUrl = line.Substring(line.IndexOf("http"));
            string config = File.ReadAllText(Path.Combine(root, "src", "config.xml"));
            File.WriteAllText(Path.Combine(workDir, "config.xml"), config.Replace("http://localhost:5080", portalUrl));
        }

        public void Dispose()
        {
            // Waiting for exit lets the server release its files before the folder is deleted.
            portal.Kill();
            portal.WaitForExit();
            Directory.Delete(workDir, true);
        }

        [Fact]
        public void BillingImportLoadsTheSamplesAsGiven()
        {
            // A stale staging row must not show up in BillingSamples after the import.
            Query("insert into TornetroImport (SampleID, PatientName) values (9, 'left from the last run')");
            Assert.Equal(0, RunProgram().ExitCode);
            // SQLite gives integers as long, reals as double, dates as text and null as DBNull.
            Assert.Equal(new List<object[]>
            {
                new object[] { 1001L, "Mary O'Brien", "2026-11-02", 125.5, 1L, "Routine panel" },
                new object[] { 1002L, "John Smith", "2026-11-03", 80.0, 0L, DBNull.Value },
                new object[] { 1003L, "Ana Lopez", "2026-11-05", 42.25, 0L, "Resend to insurer" },
            }, Query("select * from BillingSamples order by SampleID"));
        }

        [Fact]
        public void AnEmptyBillingListLeavesTheStagingTableAsItWas()
        {
            Query("insert into TornetroImport (SampleID, PatientName) values (9, 'kept')");
            File.WriteAllText(Path.Combine(dataDir, "billing-samples.json"), "[]");
            Assert.Equal(0, RunProgram().ExitCode);
            // Single fails on any extra or missing row, so the program neither cleared nor filled
            // the staging table.
            Assert.Equal(new object[] { 9L, "kept" }, Query("select SampleID, PatientName from TornetroImport").Single());
        }

        [Fact]
        public void EopDocumentsAreSavedAndKeptWhenFetchedAgain()
        {
            string[] documents = Directory.GetFiles(Path.Combine(dataDir, "eop"));
            string eopFolder = Path.Combine(workDir, "eop");
            // Run two fetches the same documents again: the count doubles, each content appears
            // twice and the first saved copy keeps its name and content.
            for (int run = 1; run <= 2; run++)
            {
                Assert.Equal(0, RunProgram().ExitCode);
                Assert.Equal(documents.Length * run, Directory.GetFiles(eopFolder).Length);
                foreach (string document in documents)
                {
                    string content = File.ReadAllText(document);
                    Assert.Equal(content, File.ReadAllText(Path.Combine(eopFolder, Path.GetFileName(document))));
                    Assert.Equal(run, Directory.GetFiles(eopFolder).Count(saved => File.ReadAllText(saved) == content));
                }
            }
        }

        [Fact]
        public void OnlyActiveGateInsuranceCompaniesAreSentInCodeOrder()
        {
            string sentFile = Path.Combine(dataDir, "insurance-companies.json");
            // Deleting first ensures the file read below was written by this run.
            File.Delete(sentFile);
            Assert.Equal(0, RunProgram().ExitCode);
            JArray sent = JArray.Parse(File.ReadAllText(sentFile));
            Assert.Equal(new[] { "AET", "BCB" }, sent.Select(company => (string)company["Code"]));
            Assert.Equal("151 Farmington Ave", (string)sent[0]["Street1"]);
            // The zip code must stay a string, keeping its leading zero.
            Assert.Equal("06156", (string)sent[0]["Zip"]);
        }

        /// <summary>
        /// Replacing the password makes the log-in fail; replacing the procedure name makes the
        /// stored-procedure lookup throw.
        /// </summary>
        [Theory]
        [InlineData("office-pass", "SetAuthCookie")]
        [InlineData("LoadTornetroImport", "LoadBillingData")]
        public void AFailingStepEndsTheRunWithItsName(string setting, string step)
        {
            string config = Path.Combine(workDir, "config.xml");
            File.WriteAllText(config, File.ReadAllText(config).Replace(setting, "wrong"));
            (int exitCode, string output) = RunProgram();
            Assert.Equal(1, exitCode);
            // The newline right after the name keeps a longer step name from matching.
            Assert.Contains("Exception in procees step: " + step + "\n", output);
        }

        private (int ExitCode, string Output) RunProgram()
        {
            using (Process program = Start("LanlaLor.dll", ""))
            {
                // Reading all output before waiting keeps the child from stalling on a full pipe.
                string output = program.StandardOutput.ReadToEnd();
                program.WaitForExit();
                return (program.ExitCode, output);
            }
        }

        private Process Start(string assembly, string arguments)
        {
            // Both assemblies sit in the test output folder; the path is quoted in case it holds
            // spaces.
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, assembly) + "\" " + arguments)
            {
                WorkingDirectory = workDir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            Process process = Process.Start(start);
            // Closing input makes any console read in the child get end of input at once.
            process.StandardInput.Close();
            return process;
        }

        private List<object[]> Query(string sql)
        {
            List<object[]> rows = new List<object[]>();
            // A fresh connection per call holds nothing open while the program uses the database.
            using (SqliteConnection conn = new SqliteConnection("Data Source=" + Path.Combine(workDir, "billing.db")))
            {
                conn.Open();
                using (SqliteDataReader reader = new SqliteCommand(sql, conn).ExecuteReader())
                {
                    // NextResult gathers rows from every statement of a multi-statement script.
                    do
                    {
                        while (reader.Read())
                        {
                            object[] row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            rows.Add(row);
                        }
                    }
                    while (reader.NextResult());
                }
            }
            return rows;
        }
    }
}
