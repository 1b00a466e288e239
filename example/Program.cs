/*
 * Runs the clustering data-access calls end to end. It creates tables and sample rows, then reads
 * document titles and per-document term counts and derives term weights. It then saves, lists,
 * loads, renames and deletes one result, printing after each step. Writes and renames take a
 * connection string, while loading and listing take the name of a connection-string entry in the
 * configuration file.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using DAL.Clustering;
using DO.Clustering;

namespace Example
{
    public class Program
    {
        private const string Table = "ClusteringResults";

        public static void Main()
        {
            string connStr = ConfigurationManager.ConnectionStrings["Clustering"].ConnectionString;
            string schema = File.ReadAllText("db/schema.sql");
            Exec(connStr, schema + "insert into Documents values (@p0, @p1), (@p2, @p3)", 1, "文档聚类", 2, "数据访问");
            // Replacing "Clustering" in the connection string sends this batch to a second
            // database, which also gets the schema. The TermFreqs rows come out as (1, 1, 2), (1,
            // 2, 1) and (2, 2, 3): document 1 has term 1 twice and term 2 once, and document 2 has
            // term 2 three times.
            Exec(connStr.Replace("Clustering", "Terms"), schema + "insert into Terms values (@p0, @p1), (@p2, @p3);" +
                " insert into TermFreqs values (@p0, @p0, @p2), (@p0, @p2, @p0), (@p2, @p2, @p4)", 1, "聚类", 2, "文档", 3);

            Dictionary<int, string> titles = ClusteringDALC.GetDocIDTitlesFromSQL(connStr, "select DocID, DocTitle from Documents", "DocID", "DocTitle");
            Console.WriteLine("Titles: " + string.Join(", ", titles));
            DocumentClusteringOutput output = new DocumentClusteringOutput() { TaskName = "示例" };
            // terms starts as the same dictionary object as output.AllTerms. Because it goes by
            // ref, the call may fill it or assign a different one, and the loop below reads terms
            // either way.
            Dictionary<int, string> terms = output.AllTerms;
            output.DocTermFreqs = ClusteringDALC.GetDocTermFreqs(connStr, "Terms", "Terms", "TermID", "Phrase",
                "TermFreqs", "ProjID", "TermID", "TermFreq", titles.Keys.ToList(), ref terms);
            Console.WriteLine("Term freqs: " + string.Join("; ", output.DocTermFreqs.Select(d => d.Key + ": " + string.Join(", ", d.Value))));
            // Each term's weight is the sum of its counts over all documents, with a missing count
            // giving 0. With the rows above, term 1 weighs 2 + 0 = 2 and term 2 weighs 1 + 3 = 4.
            foreach (int termID in terms.Keys) output.TermWeights[termID] = output.DocTermFreqs.Values.Sum(f => f.GetValueOrDefault(termID));

            ClusteringDALC.SaveClusteringOutput(output, connStr, null, Table, "TaskName", "Data");
            Console.WriteLine("Saved: " + List());
            // Unlike the save, this call takes the connection-string entry name rather than the
            // connection string itself.
            output = ClusteringDALC.GetClusteringResult("Clustering", Table, "TaskName", "Data", "示例");
            Console.WriteLine("Loaded " + output.TaskName + ": " + string.Join(", ", output.AllTerms) + "; " + string.Join(", ", output.TermWeights));
            ClusteringDALC.RenameClusteringResult(connStr, Table, "TaskName", "示例", "例子");
            Console.WriteLine("Renamed: " + List());
            ClusteringDALC.DeleteClusteringResult(connStr, Table, "TaskName", "Data", "例子");
            Console.WriteLine("Deleted: " + List());
        }

        private static string List()
        {
            return string.Join(", ", ClusteringDALC.ListClusteringOutputs("Clustering", Table, "TaskName"));
        }

        private static void Exec(string connStr, string sql, params object[] values)
        {
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand(sql, conn);
                for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i]);
                cmd.ExecuteNonQuery();
            }
        }
    }
}
