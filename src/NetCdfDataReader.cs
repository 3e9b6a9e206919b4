/*
 * Reads a NetCDF mass-spectrometry file one scan at a time. Opening checks the file's dimensions,
 * the scan_index offsets and the lengths of the mass, intensity and acquisition-time variables,
 * and reads the polarity and optional ionization-mode attributes; these failures become
 * InvalidOperationException. The scan offsets are held in a ScanBounds built from scan_index.
 * MoveNext walks those offsets in order, slicing each scan's points out of mass_values and
 * intensity_values and pairing them with the scan's time, number and progress. The NetcdfFile
 * stays open until Dispose closes it.
 */
using System;
using System.IO;
using Nonlinear.RawDataReader.Interfaces;
using ucar.ma2;
using ucar.nc2;
using Attribute = ucar.nc2.Attribute;
using IOException = System.IO.IOException;

namespace NetCdfMSDataReader
{
    public class NetCdfDataReader : IDisposable
    {
        private readonly FileInfo fileName;
        /// <summary>
        /// Point offsets of every scan; scan i covers points from GetScanStart(i) up to but not
        /// including GetScanEnd(i).
        /// </summary>
        private ScanBounds scanBounds;
        private NetcdfFile file;
        private int numberOfScans;
        private int numberOfPoints;
        /// <summary>
        /// Index of the next scan ReadNext will examine; it only increases, so a reader can be
        /// walked through once.
        /// </summary>
        private int nextScan;
        /// <summary>
        /// Read once from a global attribute and stamped on every scan description.
        /// </summary>
        private Polarity polarity;
        /// <summary>
        /// Acquisition time in seconds for each scan, indexed by scan; CheckVariableLengths ensures
        /// it has at least numberOfScans entries.
        /// </summary>
        private double[] scanTimes;

        /// <summary>
        /// Any format problem surfaces here as InvalidOperationException, before the first scan is
        /// read, and the file is closed again.
        /// </summary>
        public NetCdfDataReader(FileInfo path)
        {
            fileName = path;
            // If opening fails partway, the file opened so far is closed before the exception is
            // passed on; CloseFile tolerates a null file.
            try
            {
                OpenFile();
            }
            catch
            {
                CloseFile();
                throw;
            }
        }

        /// <summary>
        /// Dispose(false) closes nothing, so the NetCDF file is released only through Dispose().
        /// </summary>
        ~NetCdfDataReader()
        {
            Dispose(false);
        }

        /// <summary>
        /// Advances to the next scan that has points and a rising mass range; it returns false and
        /// sets Current to null once every scan is used.
        /// </summary>
        public bool MoveNext()
        {
            Current = ReadNext();
            return Current != null;
        }

        public WcfRawDataReaderClient.ISingleBinScanData Current { get; private set; }

        public string IonizationMode { get; private set; }

        private void OpenFile()
        {
            // The order matters: ReadScanBounds needs numberOfPoints from ReadDimensions, the
            // checks compare the dimensions with the scan bounds, and scan times are read only
            // after their length is known to cover every scan.
            try
            {
                file = new NetcdfFile(fileName.FullName, true);
                ReadDimensions();
                ReadScanBounds();
                ReadIonizationDetails();
                CheckDimensions();
                CheckVariableLengths();
                CheckVariableValues();
                scanTimes = ReadDoubleArray("scan_acquisition_time");
            }
            catch (IOException exception)
            {
                throw new InvalidOperationException("The file is incorrectly formatted.", exception);
            }
            catch (UnauthorizedAccessException exception)
            {
                throw new InvalidOperationException("The file is incorrectly formatted.", exception);
            }
            catch (System.Security.SecurityException exception)
            {
                throw new InvalidOperationException("The file is incorrectly formatted.", exception);
            }
            catch (ArgumentException exception)
            {
                throw new InvalidOperationException("The file is incorrectly formatted.", exception);
            }
        }

        private void ReadIonizationDetails()
        {
            // The polarity attribute is required; any text other than the two exact strings,
            // including different spacing or case, maps to AutoPos.
            var polarityText = GetGlobalAttribute("test_ionization_polarity", true).getStringValue();
            if (polarityText == "Positive Polarity")
                polarity = Polarity.PositiveScan;
            else if (polarityText == "Negative Polarity")
                polarity = Polarity.NegativeScan;
            else
                polarity = Polarity.AutoPos;

            // The ionization mode is optional; when it is absent IonizationMode stays null.
            var ionizationMode = GetGlobalAttribute("test_ionization_mode", false);
            if (ionizationMode != null)
                IonizationMode = ionizationMode.getStringValue();
        }

        private void ReadDimensions()
        {
            numberOfScans = GetDimension("scan_number");
            numberOfPoints = GetDimension("point_number");
        }

        private int GetDimension(string dimensionName)
        {
            // A missing dimension is a format error; otherwise its declared length is returned.
            var dimension = file.ncfile.getDimensions().get(dimensionName);
            if (dimension == null)
                throw new InvalidOperationException("The file is incorrectly formatted.");
            return dimension.length;
        }

        private void CloseFile()
        {
            if (file != null)
                file.close();
        }

        /// <summary>
        /// True only when the last mass is strictly greater than the first, so a single-point scan,
        /// whose first and last mass are equal, is rejected.
        /// </summary>
        private static bool ValidMassRange(float massStart, float massEnd)
        {
            return (massEnd > massStart);
        }

        private Variable GetVariable(string variableName)
        {
            var variable = file.findVariable(variableName);
            if (variable == null)
                throw new InvalidOperationException("The file is incorrectly formatted.");
            return variable;
        }

        private Attribute GetGlobalAttribute(string attributeName, bool required)
        {
            var attribute = file.findGlobalAttribute(attributeName);
            if (attribute == null && required)
                throw new InvalidOperationException("The file is incorrectly formatted.");
            return attribute;
        }

        /// <summary>
        /// getSize is the total element count across all dimensions, narrowed to int.
        /// </summary>
        private static int GetVariableLength(MultiArray variable)
        {
            return (int)variable.getSize();
        }

        /// <summary>
        /// Reads a whole variable in storage order as doubles; running out of data surfaces as
        /// InvalidOperationException.
        /// </summary>
        private double[] ReadDoubleArray(string variableName)
        {
            try
            {
                var variable = GetVariable(variableName);
                var count = GetVariableLength(variable);
                var reader = variable.read().getIndexIterator();
                var data = new double[count];
                for (var i = 0; i < data.Length; ++i)
                    data[i] = reader.getDoubleNext();
                return data;
            }
            catch (IndexOutOfRangeException exception)
            {
                throw new InvalidOperationException("The file is incorrectly formatted.", exception);
            }
            catch (EndOfStreamException exception)
            {
                throw new InvalidOperationException("The file is incorrectly formatted.", exception);
            }
        }

        /// <summary>
        /// Reads count consecutive values starting at element start of a one-dimensional variable,
        /// converting each to float.
        /// </summary>
        private float[] ReadFloatArray(string variableName, int start, int count)
        {
            try
            {
                var data = new float[count];
                var reader = GetVariable(variableName).read(new[] { start }, new[] { count }).getIndexIterator();
                for (var i = 0; i < data.Length; ++i)
                    data[i] = reader.getFloatNext();
                return data;
            }
            catch (IndexOutOfRangeException exception)
            {
                throw new InvalidOperationException("The file is incorrectly formatted.", exception);
            }
            catch (EndOfStreamException exception)
            {
                throw new InvalidOperationException("The file is incorrectly formatted.", exception);
            }
        }

        /// <summary>
        /// scan_index holds each scan's first point offset; numberOfPoints is appended as the end
        /// of the last scan.
        /// </summary>
        private void ReadScanBounds()
        {
            var scanIndex = GetVariable("scan_index");
            scanBounds = new NetCdfVariableScanBounds(scanIndex, numberOfPoints);
        }

        /// <summary>
        /// scan_index must have exactly one entry for each scan_number.
        /// </summary>
        private void CheckDimensions()
        {
            if (numberOfScans != scanBounds.NumberOfScans)
                throw new InvalidOperationException("The file is incorrectly formatted.");
        }

        private void CheckVariableValues()
        {
            // The last scan must end exactly at the total point count.
            if (scanBounds.GetScanEnd(scanBounds.NumberOfScans - 1) != numberOfPoints)
                throw new InvalidOperationException("The file is incorrectly formatted.");
        }

        private void CheckVariableLengths()
        {
            // Mass and intensity must both hold one value per point, so any scan slice can be read
            // from both at the same offsets.
            var massValuesLength = GetVariableLength(GetVariable("mass_values"));
            var intensityValuesLength = GetVariableLength(GetVariable("intensity_values"));
            if (massValuesLength != intensityValuesLength || massValuesLength != numberOfPoints)
                throw new InvalidOperationException("The file is incorrectly formatted.");
            // Every scan needs its acquisition time.
            if (GetVariableLength(GetVariable("scan_acquisition_time")) < numberOfScans)
                throw new InvalidOperationException("The file is incorrectly formatted.");
        }

        private WcfRawDataReaderClient.ISingleBinScanData ReadNext()
        {
            WcfRawDataReaderClient.ISingleBinScanData item = null;
            // Scans with no points or without a rising mass range are skipped, so one call may
            // consume several scans; the loop stops at the first accepted scan or after the last
            // scan.
            while (item == null && nextScan < numberOfScans)
            {
                var i = nextScan++;
                var start = scanBounds.GetScanStart(i);
                var count = scanBounds.GetScanEnd(i) - start;
                if (count > 0)
                {
                    var mass = ReadFloatArray("mass_values", start, count);
                    var intensity = ReadFloatArray("intensity_values", start, count);
                    // No saturation data is read from the file, so every point is reported as
                    // unsaturated.
                    var saturation = new bool[count];
                    if (ValidMassRange(mass[0], mass[mass.Length - 1]))
                    {
                        // Scan numbers are one-based and the third argument is progress in
                        // percent: with 4 scans, index 0 gives round(1*100/4) = 25 and index 3
                        // gives 100.
                        var scanDescription = new WcfRawDataReaderClient.ScanDescription(TimeSpan.FromSeconds(scanTimes[i]),
                            i + 1, (int)Math.Round((i + 1) * 100.0 / numberOfScans), double.NaN, ProfiledOrCentroided.Profiled,
                            polarity, EnergyLevel.Ramp, -1);
                        item = new WcfRawDataReaderClient.SingleBinScanData(mass,
                            intensity,
                            saturation, scanDescription);
                    }
                }
            }

            return item;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the explicit Dispose path closes the file; the finalizer path touches nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                CloseFile();
        }
    }
}
