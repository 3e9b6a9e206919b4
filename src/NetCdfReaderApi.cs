/*
 * Adapts NetCdfDataReader to the host's generic reader interface. Files are picked by dialog or
 * path list and described with empty parameters. CreateReader opens a reader and remembers its
 * trimmed ionization mode, ReadNextScan pulls formatted scans until it returns null, and
 * GetConversionDetails turns the remembered mode into an info message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using NetCdfMSDataReader.Properties;
using WcfRawDataReaderClient;

namespace NetCdfMSDataReader
{
    public class NetCdfReaderApi : IGenericDataReader
    {
        /// <summary>
        /// Shared by every reader this instance creates; each CreateReader call overwrites it, so
        /// GetConversionDetails reports the most recently created reader, whatever reader it is
        /// passed.
        /// </summary>
        private string ionizationMode = string.Empty;

        public IEnumerable<IDictionary<string, object>> OpenFiles(IWin32Window parent)
        {
            var dialog = new OpenFileDialog
            {
                Title = Resources.SelectFilesDialogTitle,
                Multiselect = true,
                SupportMultiDottedExtensions = true,
                Filter = Resources.SelectFilesDialogFilter
            };
            using (dialog)
            {
                // Cancelling yields an empty sequence rather than null.
                if (dialog.ShowDialog(parent) == DialogResult.OK)
                    return dialog.FileNames.Select(f => (IDictionary<string, object>)ImportExportHelper.ImportedFile(f, string.Empty, new byte[0], null));
                return new Dictionary<string, object>[0];
            }
        }

        public IEnumerable<IDictionary<string, object>> ChooseSamples(IEnumerable<string> paths)
        {
            return paths.Select(f => (IDictionary<string, object>)ImportExportHelper.ImportedFile(f, string.Empty, new byte[0], null));
        }

        public IDisposable CreateReader(string fileName, byte[] parameters)
        {
            // Format failures throw here from the constructor, before any reader is returned.
            var reader = new NetCdfDataReader(new System.IO.FileInfo(fileName));

            // The IonizationMode global attribute may have trailing space characters depending on
            // which piece of software generated them, so, trim it beforehand, just in case.
            ionizationMode = (reader.IonizationMode ?? string.Empty).Trim();

            return reader;
        }

        public IDictionary<string, object> ReadNextScan(IDisposable reader)
        {
            IDictionary<string, object> output = null;

            // The reader must be one returned by CreateReader; null output tells the caller that
            // no scans remain.
            var netCdf = (NetCdfDataReader)reader;
            if (netCdf.MoveNext())
                output = ImportExportHelper.FormatForOutput(netCdf.Current);

            return output;
        }

        public IDictionary<string, object> PostProcessMSMethods(IDisposable reader, IDictionary<string, object> data)
        {
            // No post-processing is done; the data is returned unchanged.
            return data;
        }

        public IDictionary<string, object> PostProcessMsmsMethods(IDisposable reader, IDictionary<string, object> data)
        {
            return data;
        }

        /// <summary>
        /// Returns conversion warning message with IonizationMode, or empty element.
        /// </summary>
        public XElement GetConversionDetails(IDisposable reader)
        {
            // An empty element is returned when the file had no ionization mode or the mode was
            // only spaces.
            if (string.IsNullOrEmpty(ionizationMode))
                return new XElement("conversionDetails");

            var message = string.Format(CultureInfo.CurrentCulture, Resources.IonizationModeMessageFormat, ionizationMode);
            var messageElement = new XElement("message",
                new XAttribute("level", "info"),
                new XElement("text", message));
            return new XElement("conversionDetails", messageElement);
        }
    }
}
