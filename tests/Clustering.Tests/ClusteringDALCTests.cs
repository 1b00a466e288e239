/*
 * Tests ClusteringDALC against a local TDS server backed by SQLite: saving, loading, listing,
 * deleting, renaming, and reading titles and term counts. The static constructor starts the server
 * once and creates the schema in the Clustering and Other databases. Every test therefore shares
 * those databases and uses its own task names. Make builds the data to save and compare, while
 * Save, Load and List wrap the calls under test with fixed table and column names.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using DAL.Clustering;
using DO.Clustering;
using Xunit;

namespace Clustering.Tests
{
    public class ClusteringDALCTests
    {
        private const string Table = "ClusteringResults";
        private static readonly string connStr = ConfigurationManager.ConnectionStrings["Clustering"].ConnectionString;

        /// <summary>
        /// 在临时目录上启动SQL Server的替身，并建表
        /// </summary>
        static ClusteringDALCTests()
        {
            // A new GUID folder means each run starts from fresh database files, so rows from
            // earlier runs cannot affect the assertions.
            SqlServer.TdsServer.Start(14331, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            Exec("Clustering", File.ReadAllText("schema.sql"));
            Exec("Other", File.ReadAllText("schema.sql"));
        }

        private static void Exec(string connName, string sql, params object[] values)
        {
            using (SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings[connName].ConnectionString))
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand(sql, conn);
                for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i]);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Term i gets a phrase built from i, weight i / 3, count i in document 1 and count 1 in
        /// document 2. Weights therefore rise with the ID: term 3 weighs 1.0 and term 150 weighs
        /// 50.
        /// </summary>
        private static DocumentClusteringOutput Make(string taskName, int termCount)
        {
            DocumentClusteringOutput output = new DocumentClusteringOutput() { TaskName = taskName };
            output.DocTermFreqs.Add(1, new Dictionary<int, int>());
            output.DocTermFreqs.Add(2, new Dictionary<int, int>());
            for (int i = 1; i <= termCount; i++)
            {
                output.AllTerms.Add(i, "词" + i);
                output.TermWeights.Add(i, i / 3.0);
                output.DocTermFreqs[1].Add(i, i);
                output.DocTermFreqs[2].Add(i, 1);
            }
            return output;
        }

        /// <summary>
        /// With outputDB null the result is written through connStr alone; a database name such as
        /// Other makes it land there instead.
        /// </summary>
        private static void Save(string taskName, int termCount, string outputDB = null)
        {
            ClusteringDALC.SaveClusteringOutput(Make(taskName, termCount), connStr, outputDB, Table, "TaskName", "Data");
        }

        private static DocumentClusteringOutput Load(string taskName)
        {
            return ClusteringDALC.GetClusteringResult("Clustering", Table, "TaskName", "Data", taskName);
        }

        private static List<string> List(string connName)
        {
            return ClusteringDALC.ListClusteringOutputs(connName, Table, "TaskName");
        }

        [Fact]
        public void SaveReplacesTheTasksRowAndLoadGivesItBack()
        {
            Save("saveA", 2);
            Save("saveB", 2);
            Save("saveB", 3);
            DocumentClusteringOutput expected = Make("saveB", 3);
            DocumentClusteringOutput output = Load("saveB");
            // Assert.Single with an expected value checks that exactly one listed name equals
            // saveB, so other tests' rows in the shared table do not matter. One entry proves the
            // second save replaced the first.
            Assert.Single(List("Clustering"), "saveB");
            Assert.Equal("saveB", output.TaskName);
            Assert.Equal(expected.AllTerms, output.AllTerms);
            Assert.Equal(expected.TermWeights, output.TermWeights);
            Assert.Equal(expected.DocTermFreqs, output.DocTermFreqs);
        }

        [Fact]
        public void SaveKeepsTheHundredHeaviestTerms()
        {
            Save("big", 150);
            DocumentClusteringOutput output = Load("big");
            // Range(51, 100) is IDs 51 through 150, the hundred largest weights from Make. IDs 1
            // to 50 must be gone from all three dictionaries, including each document's counts.
            IEnumerable<int> heaviest = Enumerable.Range(51, 100);
            Assert.Equal(heaviest, output.AllTerms.Keys.OrderBy(id => id));
            Assert.Equal(heaviest, output.TermWeights.Keys.OrderBy(id => id));
            Assert.All(output.DocTermFreqs.Values, freqs => Assert.Equal(heaviest, freqs.Keys.OrderBy(id => id)));
        }

        [Fact]
        public void SaveToOutputDBAndLoadOfAnUnknownTask()
        {
            Save("elsewhere", 2, "Other");
            Assert.Contains("elsewhere", List("Other"));
            // The result went to Other, so loading through the Clustering entry finds no row. The
            // call still returns an object, with empty terms and a null TaskName, rather than
            // null.
            Assert.Empty(Load("elsewhere").AllTerms);
            Assert.Null(Load("elsewhere").TaskName);
        }

        [Fact]
        public void ListAndDelete()
        {
            Save("deleteA", 1);
            Save("deleteB", 1);
            ClusteringDALC.DeleteClusteringResult(connStr, Table, "TaskName", "Data", "deleteA");
            Assert.DoesNotContain("deleteA", List("Clustering"));
            Assert.Contains("deleteB", List("Clustering"));
        }

        [Fact]
        public void RenameUnlessTheNewNameIsTaken()
        {
            Save("renameA", 1);
            Save("takenA", 2);
            Save("takenB", 3);
            ClusteringDALC.RenameClusteringResult(connStr, Table, "TaskName", "renameA", "renameB");
            // takenB already exists, so this rename must leave both rows unchanged: takenA keeps 2
            // terms and takenB keeps 3.
            ClusteringDALC.RenameClusteringResult(connStr, Table, "TaskName", "takenA", "takenB");
            Assert.DoesNotContain("renameA", List("Clustering"));
            Assert.Single(Load("renameB").AllTerms);
            Assert.Equal(2, Load("takenA").AllTerms.Count);
            Assert.Equal(3, Load("takenB").AllTerms.Count);
        }

        [Fact]
        public void TitlesSkipRowsWithoutIDAndKeepTheFirstTitle()
        {
            // The rows are (1, b), (1, a), (NULL, c) and (2, NULL). Ordered by title, the NULL
            // title comes first, then a, b and c.
            Exec("Clustering", "insert into Documents values (@p0, @p1), (@p0, @p2), (@p3, @p4), (@p5, @p3)",
                1, "b", "a", DBNull.Value, "c", 2);
            Dictionary<int, string> titles = ClusteringDALC.GetDocIDTitlesFromSQL(connStr,
                "select DocID, DocTitle from Documents order by DocTitle", "DocID", "DocTitle");
            // The row without an ID is dropped and the NULL title becomes an empty string. ID 1
            // keeps a because it is read before b.
            Assert.Equal(new Dictionary<int, string>() { { 2, "" }, { 1, "a" } }, titles);
        }

        [Fact]
        public void TermFreqsAndPhrasesAreReadFromTermDB()
        {
            Exec("Other", "insert into Terms values (@p0, @p1), (@p2, @p3)", 1, "聚类", 2, "文档");
            // With @p0 = 100, @p1 = 3, @p2 = 1, @p3 = 2 and @p4 = 101, the rows are (100, 1, 3),
            // (100, 2, 1) and (101, 1, 3), read as project, term and count.
            Exec("Other", "insert into TermFreqs values (@p0, @p2, @p1), (@p0, @p3, @p2), (@p4, @p2, @p1)", 100, 3, 1, 2, 101);
            Dictionary<int, string> terms = new Dictionary<int, string>();
            // Other is passed as the term database while connStr itself names Clustering. The
            // phrases of the terms read come back through terms.
            Dictionary<int, Dictionary<int, int>> freqs = ClusteringDALC.GetDocTermFreqs(connStr, "Other", "Terms", "TermID",
                "Phrase", "TermFreqs", "ProjID", "TermID", "TermFreq", new List<int>() { 100, 101 }, ref terms);
            Assert.Equal(new Dictionary<int, int>() { { 1, 3 }, { 2, 1 } }, freqs[100]);
            Assert.Equal(new Dictionary<int, int>() { { 1, 3 } }, freqs[101]);
            Assert.Equal(new Dictionary<int, string>() { { 1, "聚类" }, { 2, "文档" } }, terms);
        }
    }
}
