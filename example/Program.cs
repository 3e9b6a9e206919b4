// The example host: it does the host application's part, and no more, to start the plug-in.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.Linq;
using WcfRawDataReaderClient;

internal static class Program
{
    /// <summary>
    /// Maps the first argument to the contract name the plug-in exports under, so the key picks
    /// which of the two readers is loaded.
    /// </summary>
    private static readonly Dictionary<string, string> Contracts = new Dictionary<string, string>
    {
        { "lcms", "Nonlinear.Rothbury.Lcms.MsDataImportCreateJobMethod6" },
        { "metabolomics", "Nonlinear.Rothbury.Metabolomics.MsDataImportCreateJobMethod6" }
    };

    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length == 0 || !Contracts.ContainsKey(args[0]))
        {
            Console.Error.WriteLine("usage: Example.exe lcms|metabolomics [file.nc ...]");
            // A missing or unknown first argument prints the usage and exits with 2, before
            // anything is loaded.
            return 2;
        }

        // Only the plug-in's DLL in the program's own folder is scanned, so it must sit beside the
        // executable.
        var catalog = new DirectoryCatalog(AppDomain.CurrentDomain.BaseDirectory, "NetCdfMSDataReader.dll");
        var import = new ContractBasedImportDefinition(Contracts[args[0]], null, null,
            ImportCardinality.ExactlyOne, false, false, CreationPolicy.Any);
        // ExactlyOne together with Single means the run stops with an exception unless exactly one
        // export matches.
        var export = new CompositionContainer(catalog).GetExports(import).Single();
        foreach (var item in export.Metadata)
            Console.WriteLine("{0}: {1}", item.Key, item.Value);

        var plugIn = (IGenericDataReader)export.Value;
        // Paths after the contract name skip the dialog; with none, the plug-in's own file dialog
        // opens with no owner window.
        var files = args.Length > 1 ? plugIn.ChooseSamples(args.Skip(1)) : plugIn.OpenFiles(null);
        foreach (var file in files)
        {
            Console.WriteLine(file["FileName"]);
            try
            {
                using (var reader = plugIn.CreateReader((string)file["FileName"], (byte[])file["Parameters"]))
                {
                    IDictionary<string, object> scan;
                    while ((scan = plugIn.ReadNextScan(reader)) != null)
                    {
                        scan = plugIn.PostProcessMSMethods(reader, scan);
                        // Indexing the first and the last mass needs at least one point in every
                        // scan the plug-in gives.
                        var masses = (float[])scan["Masses"];
                        Console.WriteLine("scan {0} at {1}s: {2} points, m/z {3} to {4}, {5}, {6}%",
                            scan["ScanNumber"], ((TimeSpan)scan["Time"]).TotalSeconds, masses.Length,
                            masses[0], masses[masses.Length - 1], scan["Polarity"], scan["Progress"]);
                    }
                    Console.WriteLine(plugIn.GetConversionDetails(reader));
                }
            }
            catch (InvalidOperationException exception)
            {
                Console.WriteLine(exception.Message);
            }
        }
        return 0;
    }
}
