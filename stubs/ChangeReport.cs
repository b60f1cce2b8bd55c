// Stand-in for the change report generator of the diff and merge backend
// (LemonTree.Backend.Implementation.ReportGenerator, .Controllers.ChangeReportController): an XML
// document of the changed elements and the small XSD it is validated against.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using LemonTree.Backend.Implementation.Manager;
using LemonTree.DiffAndMerge.DataContracts.Model;
using LemonTree.DiffAndMerge.DataContracts.Model.Branches;
using LieberLieber.DataModels.EaDb;
using LieberLieber.UniqueMint;
using Microsoft.Extensions.Logging;

namespace LemonTree.Backend.Implementation.Controllers.ChangeReportController
{
    public class ChangeReport
    {
        public XDocument? ReportDocument { get; set; }

        public string RawXmlData { get; set; } = "";
    }

    public class ChangeReportTask
    {
        public string BasePath { get; set; } = "";

        public string FileName { get; set; } = "";
    }
}

namespace LemonTree.Backend.Implementation.ReportGenerator
{
    /// <summary>
    /// Creates the change report of merge vertices.
    /// </summary>
    public class ReportGenerator
    {
        private const string Schema = """
            <xs:schema xmlns:xs="http://www.w3.org/2001/XMLSchema">
              <xs:simpleType name="State">
                <xs:restriction base="xs:string">
                  <xs:enumeration value="NoChange"/>
                  <xs:enumeration value="New"/>
                  <xs:enumeration value="Deleted"/>
                  <xs:enumeration value="Modified"/>
                </xs:restriction>
              </xs:simpleType>
              <xs:element name="ChangeReport">
                <xs:complexType>
                  <xs:sequence>
                    <xs:element name="Element" minOccurs="0" maxOccurs="unbounded">
                      <xs:complexType>
                        <xs:sequence>
                          <xs:element name="Conflict" type="xs:string" minOccurs="0" maxOccurs="unbounded"/>
                          <xs:element name="Property" minOccurs="0" maxOccurs="unbounded">
                            <xs:complexType>
                              <xs:attribute name="name" type="xs:string" use="required"/>
                              <xs:attribute name="base" type="xs:string"/>
                              <xs:attribute name="mine" type="xs:string"/>
                              <xs:attribute name="theirs" type="xs:string"/>
                            </xs:complexType>
                          </xs:element>
                        </xs:sequence>
                        <xs:attribute name="guid" type="xs:string" use="required"/>
                        <xs:attribute name="table" type="xs:string" use="required"/>
                        <xs:attribute name="name" type="xs:string"/>
                        <xs:attribute name="mine" type="State" use="required"/>
                        <xs:attribute name="theirs" type="State" use="required"/>
                      </xs:complexType>
                    </xs:element>
                  </xs:sequence>
                </xs:complexType>
              </xs:element>
            </xs:schema>
            """;

        private readonly List<MergeVertex> mNodes;

        /// <param name="context">Accepted and ignored.</param>
        /// <param name="loggerFactory">Accepted and ignored.</param>
        public ReportGenerator(Context context, List<MergeVertex> nodes, ILoggerFactory loggerFactory)
        {
            mNodes = nodes;
        }

        /// <summary>
        /// One element per vertex with its states, conflicts and changed columns; diagrams and
        /// diagram objects only with includeDiagrams.
        /// </summary>
        /// <param name="task">Accepted and ignored.</param>
        public XDocument Create(bool includeDiagrams, Controllers.ChangeReportController.ChangeReportTask task)
        {
            var elements = mNodes
                .Select(node => (node, element: (node.Elements[Branch.Mine] ?? node.Elements[Branch.Theirs] ?? node.Elements[Branch.Base])!))
                .Where(n => includeDiagrams || n.element.Table is not (EaTable.t_diagram or EaTable.t_diagramobjects))
                .Select(n => new XElement("Element",
                    new XAttribute("guid", n.element.Key),
                    new XAttribute("table", n.element.Table),
                    n.element.Values.TryGetValue("Name", out string? name) && name != null ? new XAttribute("name", name) : null,
                    new XAttribute("mine", n.node.DiffState[Branch.Mine]),
                    new XAttribute("theirs", n.node.DiffState[Branch.Theirs]),
                    n.node.Conflicts.Select(conflict => new XElement("Conflict", conflict)),
                    n.node.PropertyMergeEntries.Keys.Select(column => new XElement("Property",
                        new XAttribute("name", column),
                        Value("base", n.node.Elements[Branch.Base], column),
                        Value("mine", n.node.Elements[Branch.Mine], column),
                        Value("theirs", n.node.Elements[Branch.Theirs], column)))));
            return new XDocument(new XDeclaration("1.0", "utf-8", null), new XElement("ChangeReport", elements));
        }

        /// <summary>
        /// Checks the report against the generator's schema.
        /// </summary>
        public IList<ValidationEventArgs> Validate(XDocument document)
        {
            var schemas = new XmlSchemaSet();
            schemas.Add("", XmlReader.Create(new StringReader(Schema)));
            var issues = new List<ValidationEventArgs>();
            document.Validate(schemas, (_, issue) => issues.Add(issue));
            return issues;
        }

        private static XAttribute? Value(string branch, ModelElement? element, string column)
        {
            return element?[column] is string value ? new XAttribute(branch, value) : null;
        }
    }
}
