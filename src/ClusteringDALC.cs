/*
 * Reads and writes document-clustering results and their inputs in SQL Server through ADO.NET, and
 * every public method opens its own connection and closes it on exit. A saved result is a
 * DocumentClusteringOutput serialized to XML, Base64-encoded by Base64Util and stored as one row
 * per task name. GetClusteringResult reverses that path, while SaveClusteringOutput first trims a
 * copy through CompressOutput. GetDocIDTitlesFromSQL and GetDocTermFreqs gather document titles
 * and per-document term frequencies, and the latter also fills a term-ID-to-phrase map passed by
 * ref. Table and column names are spliced into the SQL text, while task names go in as parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Configuration;
using System.Data.SqlClient;
using Common;
using System.Xml.Linq;
using DO.Clustering;

namespace DAL.Clustering
{
    public class ClusteringDALC
    {
        /// <summary>
        /// Loads the result saved under taskName and rebuilds it. When no row matches or the stored
        /// value is empty, a fresh DocumentClusteringOutput is returned rather than null.
        /// </summary>
        public static DocumentClusteringOutput GetClusteringResult(
            string connName, 
            string resultTable, 
            string taskField, 
            string dataField, 
            string taskName)
        {
            // ConnectionStrings returns null for an unknown connName, so a missing entry fails
            // here with NullReferenceException before any connection is made.
            string connStr = System.Configuration.ConfigurationManager.ConnectionStrings[connName].ConnectionString;
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                conn.Open();
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandType = System.Data.CommandType.Text;

                cmd.CommandText = string.Format(
                    "select {0} from {1} where {2}=@taskName",
                    dataField,
                    resultTable,
                    taskField);
                cmd.Parameters.AddWithValue("@taskName", taskName ?? string.Empty);
                SqlDataReader reader = cmd.ExecuteReader();
                String resultEncoded = String.Empty;
                // Only the first row is read, so further rows with the same task name are ignored.
                // GetString throws on a NULL data value.
                if (reader.Read()) resultEncoded = reader.GetString(0);
                reader.Close();

                DocumentClusteringOutput output = new DocumentClusteringOutput();

                if (!String.IsNullOrEmpty(resultEncoded))
                {
                    // Undoes the encoding done in SaveClusteringOutput: the Base64 text is turned
                    // back into XML, and its root element is passed to Instantiate to rebuild the
                    // object.
                    string resultXml = Base64Util.DecodeAsString(resultEncoded, false);
                    XDocument xDoc = XDocument.Parse(resultXml);
                    XElement xRoot = xDoc.Root;
                    output = (DocumentClusteringOutput)output.Instantiate(xRoot);
                }

                return output;
            }
        }

        /// <summary>
        /// Runs caller-supplied SQL and maps each row's document ID to its title, reading both
        /// columns by name.
        /// </summary>
        public static Dictionary<int, string> GetDocIDTitlesFromSQL(
            string connStr,
            string sql,
            string docIDField,
            string docTitleField)
        {
            Dictionary<int, string> docIDTitles = new Dictionary<int, string>();
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                conn.Open();
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandType = System.Data.CommandType.Text;

                cmd.CommandText = sql;

                SqlDataReader reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    if (reader[docIDField] != System.DBNull.Value)
                    {
                        // The cast needs the ID column to be a SQL int, and any other type throws
                        // InvalidCastException. Rows with NULL IDs were already skipped by the
                        // check above.
                        int docID = (int)reader[docIDField];
                        string title = string.Empty;
                        if (reader[docTitleField] != System.DBNull.Value) title = reader[docTitleField].ToString();
                        // For duplicate IDs the first title wins, so rows (7,'A') and (7,'B') give
                        // {7:'A'}. A NULL title is kept as an empty string.
                        if (!docIDTitles.ContainsKey(docID)) docIDTitles.Add(docID, title);
                    }
                }

                reader.Close();
            }

            return docIDTitles;
        }

        /// <summary>
        /// 获得每篇文档各个Term的词频
        /// </summary>
        public static Dictionary<int, Dictionary<int, int>> GetDocTermFreqs(
            string connStr,
            string termDB,
            string termTable,
            string termIDFieldInTermTable,
            string phraseFieldInTermTable,
            string termFreqTable,
            string projIDFieldInFreqTable,
            string termIDFieldInFreqTable,
            string termFreqFieldInFreqTable,
            List<int> docIDs,
            ref Dictionary<int, string> terms)
        {
            // Maps document ID to term ID to frequency. A document with no joined rows gets no
            // entry at all.
            Dictionary<int, Dictionary<int, int>> docTermFreqs = new Dictionary<int, Dictionary<int, int>>();
            System.Text.RegularExpressions.Regex regex =
                new System.Text.RegularExpressions.Regex("Database=([^;\\s]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // When termDB is given and the connection string names a database, the matched name is
            // replaced with termDB so the term tables are read from that database. Otherwise the
            // string is used unchanged.
            if (regex.IsMatch(connStr) && !String.IsNullOrEmpty(termDB))
            {
                System.Text.RegularExpressions.Match match = regex.Match(connStr);
                string dbToReplace = match.Groups[1].Value;
                connStr = connStr.Replace(dbToReplace, termDB);
            }

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                conn.Open();
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandType = System.Data.CommandType.Text;

                foreach (int docID in docIDs)
                {
                    // {0} is the term table t1 and {1} the frequency table t2, joined on term ID,
                    // and {4} is the t2 field compared to the document ID. The selected columns
                    // are therefore 0 that field, 1 term ID, 2 frequency and 3 phrase.
                    string cmdStr = "select t2.{4}, t1.{2}, t2.{5}, t1.{6} from" +
                        " {0} t1 inner join {1} t2 on t1.{2}=t2.{3} where t2.{4}={7}";
                    cmdStr = string.Format(cmdStr,
                        termTable,
                        termFreqTable,
                        termIDFieldInTermTable,
                        termIDFieldInFreqTable,
                        projIDFieldInFreqTable,
                        termFreqFieldInFreqTable,
                        phraseFieldInTermTable,
                        docID);
                    cmd.CommandText = cmdStr;

                    // One query runs per document on the same command. Each reader is closed
                    // before the next ExecuteReader, which a connection without multiple active
                    // result sets requires.
                    SqlDataReader reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        // The term ID and frequency columns must be SQL int and the phrase must be
                        // non-NULL, or these reads throw.
                        int termID = reader.GetInt32(1);
                        int freq = reader.GetInt32(2);
                        string phrase = reader.GetString(3);
                        // terms is shared across documents and across calls, and an ID already
                        // present keeps its first phrase.
                        if (!terms.ContainsKey(termID)) terms.Add(termID, phrase);

                        // Each term ID may appear only once per document, because a second row
                        // with the same term ID makes Add throw ArgumentException.
                        if (docTermFreqs.ContainsKey(docID))
                        {
                            Dictionary<int, int> termFreqs = docTermFreqs[docID];
                            termFreqs.Add(termID, freq);
                            docTermFreqs[docID] = termFreqs;
                        }
                        else
                        {
                            Dictionary<int, int> termFreqs = new Dictionary<int, int>();
                            termFreqs.Add(termID, freq);
                            docTermFreqs.Add(docID, termFreqs);
                        }
                    }

                    reader.Close();
                }
            }

            return docTermFreqs;
        }

        /// <summary>
        /// 保存聚类结果
        /// </summary>
        public static void SaveClusteringOutput(
            DocumentClusteringOutput output,
            string connStr,
            string outputDB,
            string tableName,
            string taskField,
            string dataField)
        {
            // Trims to at most 100 terms before encoding, so the stored row is smaller than the
            // in-memory result.
            output = CompressOutput(output);
            System.Text.RegularExpressions.Regex regex =
                new System.Text.RegularExpressions.Regex("Database=([^;\\s]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // Same database swap as in GetDocTermFreqs, this time to outputDB, so the result can
            // be written to a database other than the one named in connStr.
            if (regex.IsMatch(connStr) && !String.IsNullOrEmpty(outputDB))
            {
                System.Text.RegularExpressions.Match match = regex.Match(connStr);
                string dbToReplace = match.Groups[1].Value;
                connStr = connStr.Replace(dbToReplace, outputDB);
            }
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                // The serialized XML is Base64-encoded so that it matches what GetClusteringResult
                // decodes.
                string encodedXml = Base64Util.EncodeAsBase64(output.Serialize().ToString(), false);
                conn.Open();
                SqlCommand sqlCommand = conn.CreateCommand();
                sqlCommand.CommandType = System.Data.CommandType.Text;

                // Delete and insert run as one batch keyed by task name, so saving under an
                // existing name replaces the earlier row. A null TaskName is stored as an empty
                // string and matches rows saved that way.
                string sql = @"if exists (select * from {0} r where r.{1}=@taskName)
	delete r from {0} r where r.{1}=@taskName;
insert into {0} ({1},{2}) values (
	@taskName,
	@data);";

                sql = String.Format(sql,
                    tableName,
                    taskField,
                    dataField);

                sqlCommand.CommandText = sql;
                sqlCommand.Parameters.AddWithValue("@taskName", output.TaskName ?? string.Empty);
                sqlCommand.Parameters.AddWithValue("@data", encodedXml ?? string.Empty);
                sqlCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 获取聚类方案列表
        /// </summary>
        public static List<string> ListClusteringOutputs(
            string connName, 
            string resultTable, 
            string taskNameField)
        {
            // As in GetClusteringResult, an unknown connName throws NullReferenceException here.
            string connStr = System.Configuration.ConfigurationManager.ConnectionStrings[connName].ConnectionString;

            List<string> outputs = new List<string>();
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                conn.Open();
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandType = System.Data.CommandType.Text;

                cmd.CommandText = string.Format("select {0} from {1}",
                    taskNameField,
                    resultTable);
                SqlDataReader reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // The query has no ORDER BY, so names come back in whatever order the server
                    // returns them. A NULL name makes GetString throw.
                    outputs.Add(reader.GetString(0));
                }
                reader.Close();
            }
            return outputs;
        }

        /// <summary>
        /// 删除聚类方案
        /// </summary>
        public static void DeleteClusteringResult(
            string connStr,
            string resultTable,
            string taskField,
            string dataField,
            string taskName)
        {
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                conn.Open();
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandType = System.Data.CommandType.Text;

                // Removes every row with the task name. If none matches, it is not an error and
                // the delete simply affects zero rows.
                cmd.CommandText = string.Format("delete t from {0} t where t.{1}=@taskName",
                    resultTable,
                    taskField);
                cmd.Parameters.AddWithValue("@taskName", taskName ?? string.Empty);

                cmd.ExecuteNonQuery();
            }
        }

        public static void RenameClusteringResult(
            string connStr,
            string resultTable,
            string taskField,
            string oldName,
            string newName)
        {
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                conn.Open();
                SqlCommand cmd = conn.CreateCommand();
                cmd.CommandType = System.Data.CommandType.Text;

                //一是原名存在；二是原名不存在，新名不存在；三是原名不存在，新名存在

                string sql = @"if not exists (select * from {0} t where t.{1}=@newName)
update t
set t.{1}=@newName
from {0} t
where t.{1}=@oldName";
                // The update runs only when newName is not already taken, so an existing result is
                // never overwritten. If oldName is absent, zero rows change, and renaming a name
                // to itself does nothing because that name already exists.
                sql = string.Format(sql,
                    resultTable,
                    taskField);

                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("@oldName", oldName ?? string.Empty);
                cmd.Parameters.AddWithValue("@newName", newName ?? string.Empty);

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Keeps the first 100 terms of TermWeights after sorting them by Feature's own comparison,
        /// and strips every other term from AllTerms, TermWeights and each document's frequencies.
        /// </summary>
        private static DocumentClusteringOutput CompressOutput(DocumentClusteringOutput output)
        {
            // 在副本上删减，不改调用方的对象
            output = (DocumentClusteringOutput)output.Instantiate(output.Serialize());
            List<Feature> terms = new List<Feature>();
            // Every key of TermWeights must also be in AllTerms, or the AllTerms lookup below
            // throws KeyNotFoundException.
            foreach (int termID in output.TermWeights.Keys)
            {
                Feature term = new Feature()
                {   
                    FeatureID = termID,
                    Name = output.AllTerms[termID],
                    Weight = output.TermWeights[termID],
                };
                terms.Add(term);
            }
            terms.Sort();

            List<int> sampleTerms = new List<int>();
            // For example, 250 weighted terms keep the first 100 after sorting, while 40 weighted
            // terms keep all 40.
            int counter = 0;
            foreach (Feature term in terms)
            {
                sampleTerms.Add(term.FeatureID);
                counter++;
                if (counter >= 100) break;
            }

            // 在数据库里保存的数据中删掉其他Term
            int[] allTerms = new int[output.AllTerms.Count];
            // Keys are copied to an array first, because removing from a Dictionary while
            // enumerating its keys throws InvalidOperationException.
            output.AllTerms.Keys.CopyTo(allTerms, 0);
            foreach (int termID in allTerms)
            {
                // Terms in AllTerms that never had a weight are missing from sampleTerms and are
                // dropped too. With 40 weighted terms out of 500 known ones, 460 are removed.
                if (!sampleTerms.Contains(termID))
                {
                    output.AllTerms.Remove(termID);
                    output.TermWeights.Remove(termID);
                }
            }

            int[] docIDs = new int[output.DocTermFreqs.Count];
            output.DocTermFreqs.Keys.CopyTo(docIDs, 0);
            // The same array copy allows removal inside each document's map. A document stays in
            // DocTermFreqs even when all its terms are removed, leaving an empty map.
            foreach (int docID in docIDs)
            {
                Dictionary<int, int> termFreqs = output.DocTermFreqs[docID];
                int[] termIDs = new int[termFreqs.Count];
                termFreqs.Keys.CopyTo(termIDs, 0);
                foreach (int termID in termIDs)
                {
                    if (!sampleTerms.Contains(termID)) termFreqs.Remove(termID);
                }
                output.DocTermFreqs[docID] = termFreqs;
            }

            return output;
        }
    }
}
