/*
 * Exposes the shared NetCDF reader as the metabolomics data import method through MEF, adding no
 * behaviour beyond NetCdfReaderApi.
 */
using System.ComponentModel.Composition;

namespace NetCdfMSDataReader
{
    [Export("Nonlinear.Rothbury.Metabolomics.MsDataImportCreateJobMethod6")]
    [ExportMetadata("Name", "NetCDF files")]
    [ExportMetadata("MethodIdentifier", "33BB36CC-1C97-4A9E-8183-33B6E8AD05DE")]
    public class NetCdfMetabolomicsReader : NetCdfReaderApi, WcfRawDataReaderClient.IMetabolomicsDataReader
    {
    }
}
