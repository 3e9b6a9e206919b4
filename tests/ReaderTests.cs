/*
 * Runs the NetCDF plug-in the way a host does: each test finds it through its MEF contract and
 * drives it only through IGenericDataReader, on small .nc files that ncgen builds from the CDL
 * text below, edited per test. xUnit makes a new instance for each test, so each test gets its own
 * temporary folder, and Dispose deletes that folder with every file in it. Each read of Host
 * builds a new container and so a new plug-in instance, which is why tests that make several calls
 * keep one in a local. OpenFiles reaches the plug-in's modal dialog through a WinForms timer that
 * fires inside the dialog's message loop.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using NetCdfMSDataReader;
using Nonlinear.RawDataReader.Interfaces;
using WcfRawDataReaderClient;
using Xunit;

/// <summary>
/// The plug-in as a host joins it: found through its MEF exports and used through the contract,
/// on small files that ncgen makes from CDL.
/// </summary>
public class ReaderTests : IDisposable
{
    private const string Lcms = "Nonlinear.Rothbury.Lcms.MsDataImportCreateJobMethod6";

    // Scans 1 and 4 are usable; 2 has no points, 3 equal first and last masses, 5 falling masses
    // and 6 a single point.
    private const string Cdl = @"netcdf test {
dimensions:
  scan_number = 6 ;
  point_number = 10 ;
variables:
  int scan_index(scan_number) ;
  double scan_acquisition_time(scan_number) ;
  float mass_values(point_number) ;
  float intensity_values(point_number) ;
  :test_ionization_polarity = ""Positive Polarity"" ;
  :test_ionization_mode = "" Electrospray  "" ;
data:
  scan_index = 0, 3, 3, 5, 7, 9 ;
  scan_acquisition_time = 1.5, 3, 4.5, 6, 7.5, 9 ;
  mass_values = 100, 150.5, 200, 300, 300, 400, 410, 500, 450, 600 ;
  intensity_values = 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 ;
}";

    /// <summary>
    /// Created when the test instance is built, under a random name, so parallel tests never share
    /// files.
    /// </summary>
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Each get makes a new container and so a new plug-in instance; calls that must share a
    /// reader's state need the same instance.
    /// </summary>
    private static IGenericDataReader Host => (IGenericDataReader)Find(Lcms).Value;

    public void Dispose()
    {
        Directory.Delete(folder, true);
    }

    private static Export Find(string contract)
    {
        var import = new ContractBasedImportDefinition(contract, null, null,
            ImportCardinality.ExactlyOne, false, false, CreationPolicy.Any);
        // Catalogs the assembly holding NetCdfReaderApi directly, so unlike the example host no
        // DLL has to be copied anywhere.
        return new CompositionContainer(new AssemblyCatalog(typeof(NetCdfReaderApi).Assembly)).GetExports(import).Single();
    }

    /// <summary>The CDL above, each pair of edits replacing a text with another, made into a .nc file.</summary>
    private string NcFile(params string[] edits)
    {
        var cdl = Cdl;
        // Edits must come in pairs, and Replace changes every occurrence; for example, "Positive
        // Polarity" then "Negative Polarity" changes the polarity attribute's text.
        for (var i = 0; i < edits.Length; i += 2)
            cdl = cdl.Replace(edits[i], edits[i + 1]);
        var path = Path.Combine(folder, Guid.NewGuid().ToString("N"));
        File.WriteAllText(path + ".cdl", cdl);
        // ncgen must be on the path; a nonzero exit fails the test here, so a broken edit never
        // reaches the plug-in.
        using (var ncgen = Process.Start(new ProcessStartInfo("ncgen", $"-o {path}.nc {path}.cdl") { UseShellExecute = false }))
        {
            ncgen.WaitForExit();
            Assert.Equal(0, ncgen.ExitCode);
        }
        // The .cdl file stays beside the .nc, which the not-NetCDF test opens as a file of the
        // wrong format.
        return path + ".nc";
    }

    /// <summary>Calls OpenFiles and, once its dialog shows, lets the user act on it.</summary>
    private static List<IDictionary<string, object>> OpenFiles(Action<Form, List<Control>> user)
    {
        Exception failure = null;
        // A WinForms timer ticks on the UI thread, so the action runs while Host.OpenFiles is
        // still blocked in its modal dialog.
        var timer = new Timer { Interval = 200 };
        timer.Tick += (sender, e) =>
        {
            // Stopped at once so the action runs only one time.
            timer.Stop();
            // The dialog is taken to be the most recently opened form.
            var dialog = Application.OpenForms[Application.OpenForms.Count - 1];
            try
            {
                user(dialog, dialog.Controls.Cast<Control>().ToList());
            }
            catch (Exception exception)
            {
                failure = exception;
                // Closing the dialog lets OpenFiles return, so a failing action fails the test at
                // the assertion below instead of hanging it.
                dialog.Close();
            }
        };
        timer.Start();
        var files = Host.OpenFiles(null).ToList();
        Assert.Null(failure);
        return files;
    }

    private static void AssertFormatError(Action action)
    {
        Assert.Equal("The file is incorrectly formatted.", Assert.Throws<InvalidOperationException>(action).Message);
    }

    [Fact]
    public void LcmsExportIsTheLcmsReaderWithItsMetadata()
    {
        var export = Find(Lcms);
        Assert.IsType<NetCdfLcmsReader>(export.Value);
        Assert.Equal("NetCDF files", export.Metadata["Name"]);
        Assert.Equal("621679B6-7BC5-4A3C-9F82-14414B961B92", export.Metadata["MethodIdentifier"]);
        Assert.Equal("A52D800E-AFED-4752-A888-C72896FE9057", export.Metadata["OverrideBuiltInMethod"]);
    }

    [Fact]
    public void MetabolomicsExportIsTheMetabolomicsReaderWithItsMetadata()
    {
        var export = Find("Nonlinear.Rothbury.Metabolomics.MsDataImportCreateJobMethod6");
        Assert.IsType<NetCdfMetabolomicsReader>(export.Value);
        Assert.Equal("NetCDF files", export.Metadata["Name"]);
        Assert.Equal("33BB36CC-1C97-4A9E-8183-33B6E8AD05DE", export.Metadata["MethodIdentifier"]);
    }

    [Fact]
    public void OpenFilesGivesAnEntryForEachChosenFileAndNoneWhenCancelled()
    {
        var first = NcFile();
        var second = NcFile();
        string title = null;
        List<string> types = null;
        var chosen = OpenFiles((dialog, controls) =>
        {
            title = dialog.Text;
            types = controls.OfType<ComboBox>().Select(box => box.Text).ToList();
            // The file name box is the combo box with empty text; two quoted paths in it choose
            // both files at once.
            controls.OfType<ComboBox>().Single(box => box.Text == "").Text = $"\"{first}\" \"{second}\"";
            controls.OfType<Button>().Single(button => button.Text == "Open").PerformClick();
        });
        Assert.Equal("Select Network Common Data Format files", title);
        Assert.Contains("Network Common Data Format (*.nc)", types);
        Assert.Equal(new[] { first, second }, chosen.Select(file => file["FileName"]));
        // Closing the dialog without choosing gives no entries.
        Assert.Empty(OpenFiles((dialog, controls) => dialog.Close()));
    }

    [Fact]
    public void ChooseSamplesGivesAnEntryForEachPath()
    {
        // The paths are never created, so ChooseSamples makes its entries without opening the
        // files.
        Assert.Equal(new[] { "a.nc", "b.nc" }, Host.ChooseSamples(new[] { "a.nc", "b.nc" }).Select(file => file["FileName"]));
    }

    [Fact]
    public void CreateReaderOpensTheFileAndDisposingClosesIt()
    {
        var host = Host;
        var reader = host.CreateReader(NcFile(), new byte[0]);
        Assert.NotNull(host.ReadNextScan(reader));
        reader.Dispose();
        // Once the reader is disposed, reading from it is an InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => host.ReadNextScan(reader));
    }

    [Fact]
    public void ReadNextScanGivesTheUsableScansThenNull()
    {
        var host = Host;
        using (var reader = host.CreateReader(NcFile(), new byte[0]))
        {
            var first = host.ReadNextScan(reader);
            // The scan_index values are start points: scan 1 runs over points 0 to 2 with the
            // masses 100, 150.5 and 200, while scans 2, 3, 5 and 6 are skipped.
            Assert.Equal(new[] { 100f, 150.5f, 200f }, first["Masses"]);
            Assert.Equal(new[] { 1f, 2f, 3f }, first["Intensities"]);
            Assert.Equal(new bool[3], first["Saturation"]);
            Assert.Equal(TimeSpan.FromSeconds(1.5), first["Time"]);
            Assert.Equal(1, first["ScanNumber"]);
            // Progress is the scan's share of the 6 scans as a whole percentage: 1/6 is about
            // 16.7, which gives 17, and scan 4 gives 4/6, about 66.7, which gives 67.
            Assert.Equal(17, first["Progress"]);
            Assert.Equal(Polarity.PositiveScan, first["Polarity"]);
            var fourth = host.ReadNextScan(reader);
            Assert.Equal(new[] { 400f, 410f }, fourth["Masses"]);
            Assert.Equal(TimeSpan.FromSeconds(6), fourth["Time"]);
            Assert.Equal(4, fourth["ScanNumber"]);
            Assert.Equal(67, fourth["Progress"]);
            Assert.Null(host.ReadNextScan(reader));
        }
    }

    [Fact]
    public void PostProcessingGivesTheDataBackUnchanged()
    {
        var host = Host;
        using (var reader = host.CreateReader(NcFile(), new byte[0]))
        {
            var scan = host.ReadNextScan(reader);
            // The very same dictionary object comes back, not a copy.
            Assert.Same(scan, host.PostProcessMSMethods(reader, scan));
            Assert.Same(scan, host.PostProcessMsmsMethods(reader, scan));
        }
    }

    [Fact]
    public void ConversionDetailsNameTheTrimmedIonizationMode()
    {
        var host = Host;
        using (var reader = host.CreateReader(NcFile(), new byte[0]))
            Assert.Equal("<conversionDetails><message level=\"info\"><text>Instrument used when data was acquired: Electrospray</text></message></conversionDetails>",
                host.GetConversionDetails(reader).ToString(SaveOptions.DisableFormatting));
    }

    [Theory]
    [InlineData(":test_ionization_mode", ":instrument")]
    [InlineData(" Electrospray  ", "   ")]
    public void ConversionDetailsOfTheLatestReaderAreEmptyWithoutAnIonizationMode(string text, string replacement)
    {
        var host = Host;
        using (var earlier = host.CreateReader(NcFile(), new byte[0]))
        using (host.CreateReader(NcFile(text, replacement), new byte[0]))
            Assert.Equal("<conversionDetails />", host.GetConversionDetails(earlier).ToString());
    }

    [Theory]
    [InlineData("Negative Polarity", Polarity.NegativeScan)]
    [InlineData("Positive polarity", Polarity.AutoPos)]
    public void PolarityComesFromItsAttribute(string text, Polarity polarity)
    {
        var host = Host;
        using (var reader = host.CreateReader(NcFile("Positive Polarity", text), new byte[0]))
            Assert.Equal(polarity, host.ReadNextScan(reader)["Polarity"]);
    }

    [Fact]
    public void AFileThatIsNotNetCdfIsTheFormatError()
    {
        var path = Path.ChangeExtension(NcFile(), ".cdl");
        AssertFormatError(() => Host.CreateReader(path, new byte[0]));
    }

    [Theory]
    [InlineData("scan_number", "scans")]
    [InlineData("mass_values", "masses")]
    [InlineData(":test_ionization_polarity", ":polarity")]
    [InlineData("intensity_values(point_number)", "intensity_values(scan_number)", ", 7, 8, 9, 10 ;", " ;")]
    [InlineData("scan_index(scan_number)", "scan_index(point_number)")]
    public void EachFormatProblemIsTheFormatErrorOnOpening(params string[] edits)
    {
        var path = NcFile(edits);
        // Each problem fails in CreateReader itself, before any scan is read.
        AssertFormatError(() => Host.CreateReader(path, new byte[0]));
    }

    [Fact]
    public void AScanPastTheLastPointIsTheFormatErrorOnReading()
    {
        var host = Host;
        // Scan 4 now runs from point 5 to 12, past the 10 points. Scan 1 still reads, and scans 2
        // and 3 are skipped, so the second read reaches scan 4 and fails.
        using (var reader = host.CreateReader(NcFile("0, 3, 3, 5, 7, 9", "0, 3, 3, 5, 12, 9"), new byte[0]))
        {
            Assert.NotNull(host.ReadNextScan(reader));
            AssertFormatError(() => host.ReadNextScan(reader));
        }
    }
}
