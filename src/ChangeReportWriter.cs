/*
 * Builds a change report from a pre-merge graph. It selects the graph vertices that carry changes
 * and hands them to a ReportGenerator, which produces an XML document. That document is written as
 * UTF-8 text to the output file, then checked against the generator's validation, and any issues
 * are logged. Validation runs only after the file is written, so a report with schema issues is
 * still saved and the issues appear in the log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Schema;
using LemonTree.Backend.Implementation.Controllers.ChangeReportController;
using LemonTree.Backend.Implementation.Manager;
using LemonTree.Backend.Implementation.ReportGenerator;
using LemonTree.DiffAndMerge.DataContracts.Context;
using LemonTree.DiffAndMerge.DataContracts.Model;
using LemonTree.DiffAndMerge.DataContracts.Model.Branches;
using Microsoft.Extensions.Logging;

internal class ChangeReportWriter
{
    public void WriteReport(Context ctx, IPreMergeContext preMergeContext, string? outFile, bool includeDiagrams,
        ILoggerFactory loggerFactory)
    {
        var report = new ChangeReport();

        // A vertex is kept if any branch state differs from NoChange, or if any property entry has
        // a state other than New or NoChange. A second filter then drops vertices that have
        // neither a Base nor a Mine element, so a node that exists only in Theirs is left out.
        var diagramNodes = preMergeContext.MergeGraph.Vertices
            .Where(node =>
                node.DiffState.Values.Any(state => state != DiffState.NoChange) ||
                node.PropertyMergeEntries.Values.Any(ps =>
                    ps.DiffState.Values.Any(state => state != DiffState.New && state != DiffState.NoChange)))
            .Where(node => node.Elements[Branch.Base] != null || node.Elements[Branch.Mine] != null).ToList();

        var reportTask = new ChangeReportTask
        {
            BasePath = Directory.GetCurrentDirectory(),
            FileName = outFile!
        };

        var generator = new ReportGenerator(ctx, diagramNodes, loggerFactory);

        Log("Generating Xml report document");
        report.ReportDocument = generator.Create(includeDiagrams, reportTask);
        // XDocument.ToString omits the XML declaration, so it is prepended by hand; when
        // Declaration is null the text begins with a bare newline.
        report.RawXmlData = report.ReportDocument.Declaration?.ToString() + Environment.NewLine +
                            report.ReportDocument?.ToString();
        File.WriteAllText(reportTask.FileName, report.RawXmlData, Encoding.UTF8);
        Log("Xml report document saved: {0}", reportTask.FileName);

        IList<ValidationEventArgs> reportValidationIssues = generator.Validate(report.ReportDocument);
        if (reportValidationIssues.Any())
        {
            string issues = string.Join("\n",
                reportValidationIssues.Select(a =>
                    $"XML {a.Severity}: Line {a.Exception.LineNumber}, col {a.Exception.LinePosition}: {a.Message}"));
            Log("Validation failed: " + issues);
        }
    }

    private void Log(string message, params object[] args)
    {
        LicenseValidator.LogMessage(message, args);
    }
}
