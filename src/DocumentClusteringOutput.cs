using System.Collections.Generic;
using System.Linq;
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
            return new XElement("DocumentClusteringOutput",
                TaskName == null ? null : new XAttribute("TaskName", TaskName),
                AllTerms.Select(t => new XElement("Term", new XAttribute("ID", t.Key), new XAttribute("Name", t.Value))),
                TermWeights.Select(t => new XElement("Weight", new XAttribute("ID", t.Key), new XAttribute("Value", t.Value))),
                DocTermFreqs.Select(d => new XElement("Doc", new XAttribute("ID", d.Key),
                    d.Value.Select(f => new XElement("Freq", new XAttribute("ID", f.Key), new XAttribute("Value", f.Value))))));
        }

        /// <summary>
        /// 从Serialize写出的XML读回聚类结果
        /// </summary>
        public object Instantiate(XElement element)
        {
            DocumentClusteringOutput output = new DocumentClusteringOutput();
            output.TaskName = (string)element.Attribute("TaskName");
            output.AllTerms = element.Elements("Term").ToDictionary(e => (int)e.Attribute("ID"), e => (string)e.Attribute("Name"));
            output.TermWeights = element.Elements("Weight").ToDictionary(e => (int)e.Attribute("ID"), e => (double)e.Attribute("Value"));
            output.DocTermFreqs = element.Elements("Doc").ToDictionary(e => (int)e.Attribute("ID"),
                e => e.Elements("Freq").ToDictionary(f => (int)f.Attribute("ID"), f => (int)f.Attribute("Value")));
            return output;
        }
    }
}
