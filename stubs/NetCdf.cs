// Stand-in for the NetCDF library that the plug-in reads files through (namespaces ucar.nc2 and
// ucar.ma2), which is not to be had here: only the members that the plug-in calls, doing the
// reading through Debian's NetCDF C library (libnetcdf19).
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace ucar.nc2
{
    internal static class NativeMethods
    {
        private const string Library = "libnetcdf.so.19";
        private const int InvalidCoordinates = -40;
        private const int EdgeExceedsDimension = -57;

        [DllImport(Library)] public static extern int nc_open(string path, int mode, out int ncid);
        [DllImport(Library)] public static extern int nc_close(int ncid);
        [DllImport(Library)] public static extern int nc_inq_dimid(int ncid, string name, out int dimid);
        [DllImport(Library)] public static extern int nc_inq_dimlen(int ncid, int dimid, out UIntPtr length);
        [DllImport(Library)] public static extern int nc_inq_varid(int ncid, string name, out int varid);
        [DllImport(Library)] public static extern int nc_inq_varndims(int ncid, int varid, out int ndims);
        [DllImport(Library)] public static extern int nc_inq_vardimid(int ncid, int varid, [Out] int[] dimids);
        [DllImport(Library)] public static extern int nc_get_var_double(int ncid, int varid, [Out] double[] values);
        [DllImport(Library)] public static extern int nc_get_vara_double(int ncid, int varid, UIntPtr[] start, UIntPtr[] count, [Out] double[] values);
        [DllImport(Library)] public static extern int nc_inq_attlen(int ncid, int varid, string name, out UIntPtr length);
        [DllImport(Library)] public static extern int nc_get_att_text(int ncid, int varid, string name, [Out] byte[] text);
        [DllImport(Library)] private static extern IntPtr nc_strerror(int status);

        /// <summary>
        /// A section outside the variable is an IndexOutOfRangeException; every other failure an
        /// IOException.
        /// </summary>
        public static void Check(int status)
        {
            // The two out-of-range codes become IndexOutOfRangeException here, where NetCDF-Java's
            // read of a section outside a variable throws its own InvalidRangeException.
            if (status == InvalidCoordinates || status == EdgeExceedsDimension)
                throw new IndexOutOfRangeException(Marshal.PtrToStringAnsi(nc_strerror(status)));
            if (status != 0)
                throw new IOException(Marshal.PtrToStringAnsi(nc_strerror(status)));
        }
    }

    public class NetcdfFile
    {
        private const int GlobalAttributes = -1;
        private readonly int ncid;

        public NetcdfFile(string path, bool readOnly)
        {
            NativeMethods.Check(NativeMethods.nc_open(path, readOnly ? 0 : 1, out ncid));
        }

        public NetcdfFile ncfile
        {
            get { return this; }
        }

        public Dimensions getDimensions()
        {
            return new Dimensions(ncid);
        }

        public Variable findVariable(string name)
        {
            return NativeMethods.nc_inq_varid(ncid, name, out var varid) == 0 ? new Variable(ncid, varid) : null;
        }

        public Attribute findGlobalAttribute(string name)
        {
            return NativeMethods.nc_inq_attlen(ncid, GlobalAttributes, name, out var length) == 0
                ? new Attribute(ncid, GlobalAttributes, name, (int)length)
                : null;
        }

        /// <summary>
        /// Closing twice throws an IOException here, because the C library no longer knows the id;
        /// NetCDF-Java's close does nothing on a file already closed.
        /// </summary>
        public void close()
        {
            NativeMethods.Check(NativeMethods.nc_close(ncid));
        }
    }

    public class Dimensions
    {
        private readonly int ncid;

        internal Dimensions(int ncid)
        {
            this.ncid = ncid;
        }

        public Dimension get(string name)
        {
            if (NativeMethods.nc_inq_dimid(ncid, name, out var dimid) != 0)
                return null;
            NativeMethods.Check(NativeMethods.nc_inq_dimlen(ncid, dimid, out var length));
            return new Dimension((int)length);
        }
    }

    public class Dimension
    {
        public readonly int length;

        internal Dimension(int length)
        {
            this.length = length;
        }
    }

    public class Variable : ucar.ma2.MultiArray
    {
        private readonly int ncid;
        private readonly int varid;

        internal Variable(int ncid, int varid)
        {
            this.ncid = ncid;
            this.varid = varid;
        }

        /// <summary>The number of values: the product of the variable's dimension lengths.</summary>
        public long getSize()
        {
            NativeMethods.Check(NativeMethods.nc_inq_varndims(ncid, varid, out var ndims));
            var dimids = new int[ndims];
            NativeMethods.Check(NativeMethods.nc_inq_vardimid(ncid, varid, dimids));
            long size = 1;
            foreach (var dimid in dimids)
            {
                NativeMethods.Check(NativeMethods.nc_inq_dimlen(ncid, dimid, out var length));
                size *= (long)length;
            }
            return size;
        }

        public ucar.ma2.Array read()
        {
            // Every variable is read as doubles, so a character variable fails with an IOException
            // here, where NetCDF-Java reads it as chars; the Array also keeps no shape.
            var values = new double[getSize()];
            NativeMethods.Check(NativeMethods.nc_get_var_double(ncid, varid, values));
            return new ucar.ma2.Array(values);
        }

        public ucar.ma2.Array read(int[] origin, int[] shape)
        {
            var values = new double[shape.Aggregate(1L, (size, length) => size * length)];
            NativeMethods.Check(NativeMethods.nc_get_vara_double(ncid, varid,
                origin.Select(i => (UIntPtr)(ulong)i).ToArray(), shape.Select(i => (UIntPtr)(ulong)i).ToArray(), values));
            return new ucar.ma2.Array(values);
        }
    }

    public class Attribute
    {
        private readonly int ncid;
        private readonly int varid;
        private readonly string name;
        private readonly int length;

        internal Attribute(int ncid, int varid, string name, int length)
        {
            this.ncid = ncid;
            this.varid = varid;
            this.name = name;
            this.length = length;
        }

        /// <summary>The text of a character attribute, without trailing NULs; null for any other type.</summary>
        public string getStringValue()
        {
            var text = new byte[length];
            if (NativeMethods.nc_get_att_text(ncid, varid, name, text) != 0)
                return null;
            return Encoding.UTF8.GetString(text).TrimEnd('\0');
        }
    }
}

namespace ucar.ma2
{
    public interface MultiArray
    {
        long getSize();
    }

    /// <summary>Values read from a variable, held as doubles and converted as they are taken.</summary>
    public class Array
    {
        private readonly double[] values;

        internal Array(double[] values)
        {
            this.values = values;
        }

        public long getSize()
        {
            return values.LongLength;
        }

        public IndexIterator getIndexIterator()
        {
            return new IndexIterator(values);
        }
    }

    public class IndexIterator
    {
        private readonly double[] values;
        private int next;

        internal IndexIterator(double[] values)
        {
            this.values = values;
        }

        public int getIntNext()
        {
            return (int)values[next++];
        }

        public float getFloatNext()
        {
            return (float)values[next++];
        }

        public double getDoubleNext()
        {
            return values[next++];
        }
    }
}
