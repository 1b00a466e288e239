/*
 * Holds one clustering task's terms, weights and per-document term counts, and turns the whole
 * object into XML and back with DataContractSerializer, which here writes its public read/write
 * properties.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Linq;

namespace DO.Clustering
{
    /// <summary>
    /// 文档聚类结果
    /// </summary>
    public class DocumentClusteringOutput
    {
        public string TaskName { get; set; }
        public Dictionary<int, string> AllTerms { get; set; } = new Dictionary<int, string>();
        public Dictionary<int, double> TermWeights { get; set; } = new Dictionary<int, double>();
        /// <summary>
        /// The outer key is the document ID and the inner dictionary maps term ID to its count in
        /// that document.
        /// </summary>
        public Dictionary<int, Dictionary<int, int>> DocTermFreqs { get; set; } = new Dictionary<int, Dictionary<int, int>>();

        /// <summary>
        /// 把聚类结果写成XML
        /// </summary>
        public XElement Serialize()
        {
            XDocument xDoc = new XDocument();
            using (XmlWriter writer = xDoc.CreateWriter())
            {
                // The writer must be disposed before xDoc.Root is read, since the XDocument only
                // receives the written nodes when its writer closes.
                new DataContractSerializer(typeof(DocumentClusteringOutput)).WriteObject(writer, this);
            }
            return xDoc.Root;
        }

        /// <summary>
        /// 从Serialize写出的XML读回聚类结果
        /// </summary>
        public object Instantiate(XElement element)
        {
            // The current instance is not changed: a new object is returned and the caller casts
            // it to DocumentClusteringOutput.
            return new DataContractSerializer(typeof(DocumentClusteringOutput)).ReadObject(element.CreateReader());
        }
    }
}
