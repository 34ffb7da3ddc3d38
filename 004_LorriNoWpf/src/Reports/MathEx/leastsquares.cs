namespace LorriNo.Wpf.Reports.MathEx
{
    /// <summary>
    /// Least-squares fitting for chart trend lines.
    /// </summary>
    public static class leastsquares
    {
        /// <summary>
        /// Fits a polynomial with m coefficients, constant term first, to the first n points by
        /// solving the normal equations; c receives the coefficients.
        /// </summary>
        public static void buildpolynomialleastsquares(ref double[] x, ref double[] y, int n, int m, ref double[] c)
        {
            // Augmented normal equations: sum of x^(i+j) times c[j] equals sum of y x^i.
            double[,] a = new double[m, m + 1];
            for (int k = 0; k < n; k++)
            {
                double xi = 1;
                for (int i = 0; i < m; i++)
                {
                    double xij = xi;
                    for (int j = 0; j < m; j++)
                    {
                        a[i, j] += xij;
                        xij *= x[k];
                    }
                    a[i, m] += y[k] * xi;
                    xi *= x[k];
                }
            }
            // Gauss-Jordan elimination with partial pivoting; a singular system leaves its
            // coefficients at zero.
            for (int col = 0; col < m; col++)
            {
                int pivot = col;
                for (int row = col + 1; row < m; row++)
                {
                    if (System.Math.Abs(a[row, col]) > System.Math.Abs(a[pivot, col]))
                        pivot = row;
                }
                for (int j = 0; j <= m; j++)
                {
                    double t = a[col, j];
                    a[col, j] = a[pivot, j];
                    a[pivot, j] = t;
                }
                if (a[col, col] == 0)
                    continue;
                for (int row = 0; row < m; row++)
                {
                    if (row == col)
                        continue;
                    double factor = a[row, col] / a[col, col];
                    for (int j = col; j <= m; j++)
                        a[row, j] -= factor * a[col, j];
                }
            }
            for (int i = 0; i < m; i++)
                c[i] = a[i, i] == 0 ? 0 : a[i, m] / a[i, i];
        }
    }
}
