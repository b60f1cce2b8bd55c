// Stand-in for the SVG diagram exporter (Uml2Svg.SvgExport), a renderer that can't be had here: it
// draws a rectangle and the element's name for each diagram object, nothing more.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using LieberLieber.DataModels.EaDb;
using LieberLieber.UniqueMint;
using LieberLieber.UniqueMint.Adapter.ReadEaDB;
using LieberLieber.UniqueMint.Adapter.ReadEaDB.Configuration;
using Microsoft.Extensions.Logging;

namespace Uml2Svg.SvgExport
{
    /// <summary>
    /// How exported diagram files are named.
    /// </summary>
    public enum FilenamePattern
    {
        /// <summary>The diagram's guid as 32 hex digits.</summary>
        HexGuidSingleFile = 0,

        /// <summary>The package path and the diagram's name.</summary>
        PackagePathSingleFile = 1,

        /// <summary>The package path, the diagram's name and its guid.</summary>
        CombinedSingleFile = 2
    }

    public enum ErrorCode
    {
        Ok,

        /// <summary>Some diagram objects had no element; they are left out.</summary>
        MissingElements
    }

    /// <summary>
    /// Exports the diagrams of a model as SVG files.
    /// </summary>
    public class DiagramExport
    {
        private static readonly XNamespace Svg = "http://www.w3.org/2000/svg";

        /// <param name="loggerFactory">Accepted and ignored.</param>
        public DiagramExport(ILoggerFactory loggerFactory)
        {
        }

        /// <summary>
        /// Writes one SVG file per diagram of model into directory.
        /// </summary>
        public ErrorCode ExportAllDiagrams(string directory, string model, FilenamePattern pattern)
        {
            IIntermediateRepository repository = IntermediateRepositoryFactory.CreateIntermediateRepository("MyUml");
            var view = new EaFileConnectionService(null)
                .GetUniqueMintFacade(EaDbConnectionProvider.ResolveConnectionString(model), ReadOptions.Default, repository).ModelView;
            var elements = repository.GetElements(view.CurrentRevision);
            var byKey = elements.Where(e => e.Table != EaTable.t_diagramobjects).GroupBy(e => (e.Table, e.Key)).ToDictionary(g => g.Key, g => g.First());
            ErrorCode result = ErrorCode.Ok;

            foreach (ModelElement diagram in elements.Where(e => e.Table == EaTable.t_diagram))
            {
                var shapes = new List<XElement>();
                foreach (ModelElement diagramObject in elements.Where(e => e.Table == EaTable.t_diagramobjects && e["Diagram_ID"] == diagram.Key))
                {
                    if (!byKey.TryGetValue((EaTable.t_object, diagramObject["Object_ID"]!), out ModelElement? element))
                    {
                        result = ErrorCode.MissingElements;
                        continue;
                    }

                    int left = int.Parse(diagramObject["RectLeft"]!), top = -int.Parse(diagramObject["RectTop"]!);
                    int width = int.Parse(diagramObject["RectRight"]!) - left, height = -int.Parse(diagramObject["RectBottom"]!) - top;
                    shapes.Add(new XElement(Svg + "rect", new XAttribute("x", left), new XAttribute("y", top),
                        new XAttribute("width", width), new XAttribute("height", height), new XAttribute("fill", "none"), new XAttribute("stroke", "black")));
                    shapes.Add(new XElement(Svg + "text", new XAttribute("x", left + 4), new XAttribute("y", top + 16), element["Name"]));
                }

                var path = new List<string> { diagram["Name"] ?? "" };
                for (string? parent = diagram["Package_ID"]; parent != null && byKey.TryGetValue((EaTable.t_package, parent), out ModelElement? package); parent = package["Parent_ID"])
                {
                    path.Insert(0, package["Name"] ?? "");
                }

                string hexGuid = Guid.Parse(diagram.Key).ToString("N").ToUpperInvariant();
                string name = pattern switch
                {
                    FilenamePattern.PackagePathSingleFile => string.Join("_", path),
                    FilenamePattern.CombinedSingleFile => string.Join("_", path) + "_" + hexGuid,
                    _ => hexGuid
                };
                name = string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
                new XDocument(new XElement(Svg + "svg", shapes)).Save(Path.Combine(directory, name + ".svg"));
            }

            return result;
        }
    }
}
