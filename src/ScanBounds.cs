/*
 * Holds the point offsets of consecutive scans; scan i spans from entry i up to, but not
 * including, entry i+1.
 */
using System.Diagnostics.CodeAnalysis;

namespace NetCdfMSDataReader
{
    public class ScanBounds
    {
        private readonly int[] scanBounds;

        public ScanBounds(int[] scanBounds)
        {
            // The array is copied, so later changes by the caller don't alter the bounds.
            this.scanBounds = new int[scanBounds.Length];
            scanBounds.CopyTo(this.scanBounds, 0);
        }

        public int NumberOfScans
        {
            // One more offset than scans: {0, 120, 250, 400} gives 3.
            get { return scanBounds.Length - 1; }
        }

        public int GetScanStart(int scan)
        {
            return scanBounds[scan];
        }

        [SuppressMessage("Microsoft.Usage", "CA2233:OperationsShouldNotOverflow", MessageId = "scan+1", Justification = "Wont ever get that big")]
        public int GetScanEnd(int scan)
        {
            return scanBounds[scan + 1];
        }
    }
}
