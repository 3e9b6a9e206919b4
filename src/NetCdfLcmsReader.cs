/*
 * Exposes the shared NetCDF reader as the LC-MS data import method through MEF exports, adding no
 * behaviour beyond NetCdfReaderApi.
 */
using System.ComponentModel.Composition;

namespace NetCdfMSDataReader
{
    [Export("Nonlinear.Rothbury.Lcms.MsDataImportCreateJobMethod6")]
    [ExportMetadata("Name", "NetCDF files")]
    [ExportMetadata("MethodIdentifier", "621679B6-7BC5-4A3C-9F82-14414B961B92")]
    [ExportMetadata("OverrideBuiltInMethod", "A52D800E-AFED-4752-A888-C72896FE9057")]
    public class NetCdfLcmsReader : NetCdfReaderApi, WcfRawDataReaderClient.ILcmsDataReader
    {
    }
}
