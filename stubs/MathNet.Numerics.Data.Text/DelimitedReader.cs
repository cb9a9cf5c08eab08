// Stand-in for the MathNet.Numerics.Data.Text package, which NuGet does not serve here: reads a delimited text
// file into a MathNet.Numerics matrix.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;

namespace MathNet.Numerics.Data.Text
{
    public static class DelimitedReader
    {
        /// <summary>
        /// One row per non-empty line, its cells split on the delimiter and parsed with the current culture; the
        /// first line is skipped when it holds headers.
        /// </summary>
        public static Matrix<T> Read<T>(string filePath, bool sparse, string delimiter, bool hasHeaders)
            where T : struct, IEquatable<T>, IFormattable
        {
            var rows = File.ReadLines(filePath).Skip(hasHeaders ? 1 : 0).Where(line => line.Trim().Length > 0)
                .Select(line => line.Split(delimiter).Select(cell => (T)Convert.ChangeType(cell, typeof(T), CultureInfo.CurrentCulture)).ToArray())
                .ToArray();
            return sparse ? Matrix<T>.Build.SparseOfRowArrays(rows) : Matrix<T>.Build.DenseOfRowArrays(rows);
        }
    }
}
