using System.Collections.Generic;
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
        public Dictionary<int, Dictionary<int, int>> DocTermFreqs { get; set; } = new Dictionary<int, Dictionary<int, int>>();

        /// <summary>
        /// 把聚类结果写成XML
        /// </summary>
        public XElement Serialize()
        {
            XElement element = new XElement("DocumentClusteringOutput",
                TaskName == null ? null : new XAttribute("TaskName", TaskName));
            foreach (KeyValuePair<int, string> term in AllTerms)
            {
                element.Add(new XElement("Term", new XAttribute("ID", term.Key), new XAttribute("Name", term.Value)));
            }
            foreach (KeyValuePair<int, double> weight in TermWeights)
            {
                element.Add(new XElement("Weight", new XAttribute("ID", weight.Key), new XAttribute("Value", weight.Value)));
            }
            foreach (KeyValuePair<int, Dictionary<int, int>> doc in DocTermFreqs)
            {
                XElement docElement = new XElement("Doc", new XAttribute("ID", doc.Key));
                foreach (KeyValuePair<int, int> freq in doc.Value)
                {
                    docElement.Add(new XElement("Freq", new XAttribute("ID", freq.Key), new XAttribute("Value", freq.Value)));
                }
                element.Add(docElement);
            }
            return element;
        }

        /// <summary>
        /// 从Serialize写出的XML读回聚类结果
        /// </summary>
        public object Instantiate(XElement element)
        {
            DocumentClusteringOutput output = new DocumentClusteringOutput();
            output.TaskName = (string)element.Attribute("TaskName");
            foreach (XElement term in element.Elements("Term"))
            {
                output.AllTerms.Add((int)term.Attribute("ID"), (string)term.Attribute("Name"));
            }
            foreach (XElement weight in element.Elements("Weight"))
            {
                output.TermWeights.Add((int)weight.Attribute("ID"), (double)weight.Attribute("Value"));
            }
            foreach (XElement doc in element.Elements("Doc"))
            {
                Dictionary<int, int> termFreqs = new Dictionary<int, int>();
                foreach (XElement freq in doc.Elements("Freq"))
                {
                    termFreqs.Add((int)freq.Attribute("ID"), (int)freq.Attribute("Value"));
                }
                output.DocTermFreqs.Add((int)doc.Attribute("ID"), termFreqs);
            }
            return output;
        }
    }
}
