// Stand-in for the host application's reader contract, which is not to be had here: only the
// members that the plug-in uses, so that it builds and runs under the example host and the tests.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml.Linq;
using Nonlinear.RawDataReader.Interfaces;

namespace Nonlinear.RawDataReader.Interfaces
{
    public enum Polarity { PositiveScan, NegativeScan, AutoPos }

    public enum ProfiledOrCentroided { Profiled }

    public enum EnergyLevel { Ramp }
}

namespace WcfRawDataReaderClient
{
    /// <summary>
    /// What the host calls on an import plug-in. A reader is the IDisposable that CreateReader
    /// returns.
    /// </summary>
    public interface IGenericDataReader
    {
        IEnumerable<IDictionary<string, object>> OpenFiles(IWin32Window parent);
        IEnumerable<IDictionary<string, object>> ChooseSamples(IEnumerable<string> paths);
        IDisposable CreateReader(string fileName, byte[] parameters);
        IDictionary<string, object> ReadNextScan(IDisposable reader);
        IDictionary<string, object> PostProcessMSMethods(IDisposable reader, IDictionary<string, object> data);
        IDictionary<string, object> PostProcessMsmsMethods(IDisposable reader, IDictionary<string, object> data);
        XElement GetConversionDetails(IDisposable reader);
    }

    public interface ILcmsDataReader : IGenericDataReader
    {
    }

    public interface IMetabolomicsDataReader : IGenericDataReader
    {
    }

    public interface ISingleBinScanData
    {
        float[] Masses { get; }
        float[] Intensities { get; }
        bool[] Saturation { get; }
        ScanDescription Description { get; }
    }

    public class SingleBinScanData : ISingleBinScanData
    {
        public SingleBinScanData(float[] masses, float[] intensities, bool[] saturation, ScanDescription description)
        {
            Masses = masses;
            Intensities = intensities;
            Saturation = saturation;
            Description = description;
        }

        public float[] Masses { get; }
        public float[] Intensities { get; }
        public bool[] Saturation { get; }
        public ScanDescription Description { get; }
    }

    public class ScanDescription
    {
        public ScanDescription(TimeSpan time, int scanNumber, int progress, double precursorMass,
            ProfiledOrCentroided profiledOrCentroided, Polarity polarity, EnergyLevel energyLevel, int precursorScanNumber)
        {
            Time = time;
            ScanNumber = scanNumber;
            Progress = progress;
            PrecursorMass = precursorMass;
            ProfiledOrCentroided = profiledOrCentroided;
            Polarity = polarity;
            EnergyLevel = energyLevel;
            PrecursorScanNumber = precursorScanNumber;
        }

        public TimeSpan Time { get; }
        public int ScanNumber { get; }
        public int Progress { get; }
        public double PrecursorMass { get; }
        public ProfiledOrCentroided ProfiledOrCentroided { get; }
        public Polarity Polarity { get; }
        public EnergyLevel EnergyLevel { get; }
        public int PrecursorScanNumber { get; }
    }

    /// <summary>
    /// The dictionaries that pass between the host and a plug-in.
    /// </summary>
    public static class ImportExportHelper
    {
        /// <summary>
        /// Describes one file the user chose; the host hands FileName and Parameters back to
        /// CreateReader.
        /// </summary>
        public static Dictionary<string, object> ImportedFile(string fileName, string sampleName, byte[] parameters, object tag)
        {
            return new Dictionary<string, object>
            {
                { "FileName", fileName },
                { "SampleName", sampleName },
                { "Parameters", parameters },
                { "Tag", tag }
            };
        }

        public static Dictionary<string, object> FormatForOutput(ISingleBinScanData scan)
        {
            var description = scan.Description;
            return new Dictionary<string, object>
            {
                { "Masses", scan.Masses },
                { "Intensities", scan.Intensities },
                { "Saturation", scan.Saturation },
                { "Time", description.Time },
                { "ScanNumber", description.ScanNumber },
                { "Progress", description.Progress },
                { "PrecursorMass", description.PrecursorMass },
                { "ProfiledOrCentroided", description.ProfiledOrCentroided },
                { "Polarity", description.Polarity },
                { "EnergyLevel", description.EnergyLevel },
                { "PrecursorScanNumber", description.PrecursorScanNumber }
            };
        }
    }
}
