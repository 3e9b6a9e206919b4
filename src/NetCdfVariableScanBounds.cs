/*
 * Turns the scan_index variable into the N+1 offsets that ScanBounds expects: the N scan start
 * offsets followed by the total point count.
 */
using ucar.nc2;

namespace NetCdfMSDataReader
{
    internal class NetCdfVariableScanBounds : ScanBounds
    {
        public NetCdfVariableScanBounds(Variable scanIndex, int numberOfPoints)
            : base(CreateScanBoundsArray(scanIndex, numberOfPoints))
        {
        }

        /// <summary>
        /// For example, scan_index {0, 120, 250} with 400 points gives {0, 120, 250, 400}, which is
        /// three scans.
        /// </summary>
        private static int[] CreateScanBoundsArray(Variable scanIndex, int numberOfPoints)
        {
            var index = scanIndex.read();
            var reader = index.getIndexIterator();

            var scanBounds = new int[index.getSize() + 1];
            for (var i = 0; i < scanBounds.Length - 1; ++i)
                scanBounds[i] = reader.getIntNext();
            scanBounds[index.getSize()] = numberOfPoints;

            return scanBounds;
        }
    }
}
