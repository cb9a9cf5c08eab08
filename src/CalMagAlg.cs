/*
 * Fits an ellipsoid to the magnetometer samples in Data and derives a hard-iron offset and a
 * soft-iron correction matrix. Run() writes the samples to a timestamped file under MagLog, reads
 * that file back as a matrix and does the fit, leaving the result in _diag, _offDiag and _oft and
 * writing a summary file next to the log. GetResult copies those values into a MagCalib object,
 * but only after a successful Run, so the expected order is: fill Data, call Run, then call
 * GetResult.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using MathNet.Numerics.Data.Text;
using MathNet.Numerics.LinearAlgebra;
using Component.UObject;

namespace Calibrator
{
    class CalMagAlg
    {
        float[] _diag; //对角线成份
        float[] _offDiag;  //交叉线成份
        /// <summary>
        /// Offset to add to raw readings, the negated centre of the fitted ellipsoid.
        /// </summary>
        float[] _oft;
        bool _isCalcSuccess;

        /// <summary>
        /// Each entry is one X, Y, Z sample.
        /// </summary>
        public List<float[]> Data = new List<float[]>();
        public ushort InstId { get; set; }

        public bool GetResult(UObjBase calc)
        {
            if (_isCalcSuccess == false)
            {
                return false;
            }

            // Any object whose type name contains "MagCalib" is accepted.
            if (!calc.Meta.TypeName.Contains("MagCalib"))
            {
                return false;
            }

            // Member is used as a string-keyed dictionary; other types give null here.
            var dic = calc.Member as Dictionary<string, object>;

            dic["OftX"] = _oft[0];
            dic["OftY"] = _oft[1];
            dic["OftZ"] = _oft[2];

            dic["DiagX"] = _diag[0];
            dic["DiagY"] = _diag[1];
            dic["DiagZ"] = _diag[2];

            // The off-diagonal keys map to the XY, XZ and YZ entries of the matrix, in that order.
            dic["OffdiagX"] = _offDiag[0];
            dic["OffdiagY"] = _offDiag[1];
            dic["OffdiagZ"] = _offDiag[2];

            return true;
        }

        public bool Run()
        {
            string dir, filename;

            dir = Path.Combine(AppContext.BaseDirectory, "MagLog");

            // The name has one-second resolution, and the writer below appends.
            filename = Path.Combine(dir, $"{DateTime.Now:yyyyMMddHHmmss}.txt");



            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            using (StreamWriter sw = new StreamWriter(filename, true))
            {
                foreach (var f in Data)
                {
                    // Samples are written to three decimals, so the fit runs on rounded values.
                    sw.WriteLine($"{f[0]:F3}\t{f[1]:F3}\t{f[2]:F3}");
                }
            }

            return Run(filename);
        }

        double GetLen(double a, double b, double c)
        {
            return Math.Sqrt(a * a + b * b + c * c);
        }

        /// <summary>
        /// Writes the ten quadratic terms of each sample into a column of D, so that a row of
        /// coefficients a satisfies a·D ≈ 0 on the ellipsoid surface. It then solves for those
        /// coefficients with the quadratic and linear parts handled separately, turns them into a
        /// centre and a symmetric matrix, and scales the result so that corrected samples have the
        /// mean sample length.
        /// </summary>
        bool Run(string filename)
        {
            double TotalRadius = 0.0;
            _isCalcSuccess = false;

            // With no samples the file is already written but no fit is tried, and the success
            // flag stays false.
            if (Data.Count == 0)
            {
                return false;
            }

            Matrix<double> X = DelimitedReader.Read<double>(filename, false, "\t", false);

            Matrix<double> D = Matrix<double>.Build.Dense(10, X.RowCount);
            for (int i = 0; i < X.RowCount; i++)
            {
                D[0, i] = X[i, 0] * X[i, 0];
                D[1, i] = X[i, 1] * X[i, 1];
                D[2, i] = X[i, 2] * X[i, 2];
                D[3, i] = 2 * X[i, 1] * X[i, 2];
                D[4, i] = 2 * X[i, 0] * X[i, 2];
                D[5, i] = 2 * X[i, 0] * X[i, 1];
                D[6, i] = 2 * X[i, 0];
                D[7, i] = 2 * X[i, 1];
                D[8, i] = 2 * X[i, 2];
                D[9, i] = 1;

                // The mean distance from the origin sets the radius of the sphere that corrected
                // samples are mapped onto.
                TotalRadius += GetLen(X[i, 0], X[i, 1], X[i, 2]);
            }
            TotalRadius = TotalRadius / X.RowCount;
            Trace.WriteLine($"mean radius : {TotalRadius:f3}");

            // S is the 10×10 scatter matrix, split into blocks: the six quadratic terms (S_11),
            // the four linear and constant terms (S_22), and the cross terms between them.
            Matrix<double> S = D * D.Transpose();
            Matrix<double> S_11 = Matrix<double>.Build.Dense(6, 6);
            S_11.SetSubMatrix(0, 0, 6, 0, 0, 6, S);

            Matrix<double> S_12 = Matrix<double>.Build.Dense(6, 4);
            S_12.SetSubMatrix(0, 0, 6, 0, 6, 4, S);

            Matrix<double> S_21 = Matrix<double>.Build.Dense(4, 6);
            S_21.SetSubMatrix(0, 6, 4, 0, 0, 6, S);

            Matrix<double> S_22 = Matrix<double>.Build.Dense(4, 4);
            S_22.SetSubMatrix(0, 6, 4, 0, 6, 4, S);

            Matrix<double> S_22_inverted = S_22.PseudoInverse();
            // Removes the linear terms so that only six quadratic coefficients remain to solve
            // for; the pseudo-inverse keeps this defined when S_22 is singular.
            Matrix<double> S_cc = S_11 - S_12 * S_22_inverted * S_21;
            // Constraint matrix on the six quadratic coefficients; the eigenproblem below is
            // solved against its inverse.
            Matrix<double> S_cc_inv = Matrix<double>.Build.DenseOfArray(new double[,] {
                { -1.0, 1.0, 1.0, 0, 0, 0 },
                { 1.0, -1.0, 1.0, 0, 0, 0 },
                { 1.0, 1.0, -1.0, 0, 0, 0 },
                { 0, 0, 0, -4, 0, 0 },
                { 0, 0, 0, 0, -4, 0 },
                { 0, 0, 0, 0, 0, -4 } });

            var eig = (S_cc_inv.Inverse() * S_cc).Evd();
            var eigenvalues = eig.EigenValues;
            var eigenvectors = eig.EigenVectors;

            // Picks the eigenvector whose eigenvalue has the largest real part.
            int ind = 0;
            double maxvalue = eigenvalues[0].Real;
            for (int i = 1; i < 6; i++)
            {
                if (eigenvalues[i].Real > maxvalue)
                {
                    maxvalue = eigenvalues[i].Real;
                    ind = i;
                }
            }

            var a = eigenvectors.Column(ind);

            // An eigenvector's sign is arbitrary; making the first coefficient positive fixes the
            // orientation.
            if (a[0] < 0)
            {
                a[0] = -a[0];
                a[1] = -a[1];
                a[2] = -a[2];
                a[3] = -a[3];
                a[4] = -a[4];
                a[5] = -a[5];
            }

            // Recovers the four linear and constant coefficients from the quadratic ones.
            var b = S_22_inverted * S_21 * a;
            var Aout = Vector<double>.Build.Dense(10);
            Aout[0] = a[0];
            Aout[1] = a[1];
            Aout[2] = a[2];
            Aout[3] = a[3];
            Aout[4] = a[4];
            Aout[5] = a[5];
            Aout[6] = -b[0];
            Aout[7] = -b[1];
            Aout[8] = -b[2];
            Aout[9] = -b[3];

            // Symmetric matrix of the quadratic form, built from the squared terms on the diagonal
            // and the cross terms off it.
            Matrix<double> Q = Matrix<double>.Build.Dense(3, 3);
            Q[0, 0] = Aout[0];
            Q[0, 1] = Aout[5];
            Q[0, 2] = Aout[4];
            Q[1, 0] = Aout[5];
            Q[1, 1] = Aout[1];
            Q[1, 2] = Aout[3];
            Q[2, 0] = Aout[4];
            Q[2, 1] = Aout[3];
            Q[2, 2] = Aout[2];

            Vector<double> u = Vector<double>.Build.Dense(3);
            u[0] = Aout[6];
            u[1] = Aout[7];
            u[2] = Aout[8];

            // Because the linear terms were built as 2x, 2y and 2z, the centre is -Q⁻¹u; after
            // this negation centerOft holds the centre itself.
            var centerOft = Q.Inverse() * u;
            centerOft[0] = -centerOft[0];
            centerOft[1] = -centerOft[1];
            centerOft[2] = -centerOft[2];

            Trace.WriteLine("Combined bias:");
            Trace.WriteLine(centerOft.ToString());

            // F is the right-hand side of (x − c)ᵀQ(x − c) = F, which describes the same ellipsoid
            // around its centre c.
            var a44 = centerOft * Q * centerOft;

            var F = a44 - Aout[9];

            var sqrtF = Math.Sqrt(F);

            var evdData = Q.Evd();
            eigenvalues = evdData.EigenValues;
            eigenvectors = evdData.EigenVectors;

            // Each row of the eigenvector matrix is scaled to unit length.
            var len1 = Math.Sqrt(eigenvectors[0, 0] * eigenvectors[0, 0] + eigenvectors[0, 1] * eigenvectors[0, 1] + eigenvectors[0, 2] * eigenvectors[0, 2]);
            eigenvectors[0, 0] /= len1;
            eigenvectors[0, 1] /= len1;
            eigenvectors[0, 2] /= len1;

            var len2 = Math.Sqrt(eigenvectors[1, 0] * eigenvectors[1, 0] + eigenvectors[1, 1] * eigenvectors[1, 1] + eigenvectors[1, 2] * eigenvectors[1, 2]);
            eigenvectors[1, 0] /= len2;
            eigenvectors[1, 1] /= len2;
            eigenvectors[1, 2] /= len2;

            var len3 = Math.Sqrt(eigenvectors[2, 0] * eigenvectors[2, 0] + eigenvectors[2, 1] * eigenvectors[2, 1] + eigenvectors[2, 2] * eigenvectors[2, 2]);
            eigenvectors[2, 0] /= len3;
            eigenvectors[2, 1] /= len3;
            eigenvectors[2, 2] /= len3;

            var Diag = Matrix<double>.Build.Dense(3, 3);
            Diag[0, 0] = Math.Sqrt(eigenvalues[0].Real);
            Diag[1, 1] = Math.Sqrt(eigenvalues[1].Real);
            Diag[2, 2] = Math.Sqrt(eigenvalues[2].Real);

            // A_1 = V·√Λ·Vᵀ·R/√F maps the fitted ellipsoid onto a sphere of the mean radius R.
            var A_1 = (eigenvectors * Diag * eigenvectors.Transpose()) * TotalRadius / sqrtF;

            Trace.WriteLine("A-1 matrix:");
            Trace.WriteLine(A_1.ToString());

            var A = A_1.Inverse();
            Trace.WriteLine("A matrix:");
            Trace.WriteLine(A.ToString());

            _diag = new float[]
            {
                (float)A_1[0, 0], (float)A_1[1, 1], (float)A_1[2, 2]
            };

            _offDiag = new float[]
            {
                (float)A_1[0, 1], (float)A_1[0, 2], (float)A_1[1, 2]
            };

            // Example: samples centred at (10, 0, 0) give a centre of (10, 0, 0) and an _oft of
            // (-10, 0, 0).
            _oft = new float[]
            {
                (float)-centerOft[0], (float)-centerOft[1], (float)-centerOft[2]
            };
            using (StreamWriter sw = new StreamWriter(filename + "-OUT.txt", true))
            {
                sw.WriteLine($"mean radius : {TotalRadius:f3}");
                sw.WriteLine("A_1 matrix:");
                sw.WriteLine(A_1.ToString());
                sw.WriteLine("Combined bias:");
                sw.WriteLine($"{_oft[0]} {_oft[1]} {_oft[2]}");
            }
            // GetResult only copies values after this flag is set, so a failed or thrown fit
            // leaves the target unchanged; a NaN from a square root above fails the fit.
            _isCalcSuccess = !A_1.Exists(double.IsNaN);
            return _isCalcSuccess;
        }
    }
}
