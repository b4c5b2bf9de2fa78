/*
 * Builds and inverts matrices over a finite field of ushort values, with GFArithmetics supplying
 * multiply, divide and power, and XOR serving as both addition and subtraction.
 * GetVandermondeMatrix makes an (n + m) by n matrix of powers, GetInformationDispersalMatrix turns
 * its top n rows into the identity, and CheckMatrix rejects any matrix with an all-zero row.
 * GetInverse and GetInverseMatrixByGaussJordanElimination are separate inverse routines: each
 * works on an augmented copy whose right half starts as the identity.
 */
using System;

namespace ScreenTransfer
{
    public class Matrix
    {
        public ushort[][] mMatrix;
        /// <summary>
        /// Row width recorded at construction; it does not follow later changes to mMatrix.
        /// </summary>
        public int mColumns;

        /// <summary>
        /// Allocates n + m zero-filled rows of n entries, so n = 4, m = 2 gives six rows of four.
        /// </summary>
        public Matrix(int n, int m)
        {
            mColumns = n;
            mMatrix = new ushort[n + m][];
            for (int i = 0; i < n + m; i++)
            {
                mMatrix[i] = new ushort[n];
            }
        }

        /// <summary>
        /// Keeps the given array rather than copying it, so changes through either are shared; the
        /// width comes from row 0, so at least one row is required.
        /// </summary>
        public Matrix(ushort[][] matrix)
        {
            mColumns = matrix[0].Length;
            mMatrix = matrix;
        }

        /// <summary>
        /// 检查 生成矩阵是否可用
        /// 生成矩阵的每一行都不全为0
        /// </summary>
        public static bool CheckMatrix(ushort[][] m)
        {
            return CheckMatrix(new Matrix(m));
        }

        /// <summary>
        /// Every row is checked, the n data rows and the m redundancy rows of an (n + m) by n
        /// matrix alike.
        /// </summary>
        public static bool CheckMatrix(Matrix m)
        {
            for (int i = 0; i < m.mMatrix.Length; i++)
            {
                int j = 0;
                for (; j < m.mMatrix[i].Length; j++)
                {
                    if (m.mMatrix[i][j] != 0)
                    {
                        break;
                    }
                }
                // The scan reached the end with no nonzero entry, so the row fails; a zero-length
                // row fails too, while a matrix with no rows passes.
                if (j == m.mMatrix[i].Length)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Entry (i, j) is Pow(i, j), so each row holds successive powers of its own row index.
        /// </summary>
        public static ushort[][] GetVandermondeMatrix(int n, int m)
        {
            ushort[][] matrix = new ushort[n + m][];
            for (int i = 0; i < n + m; i++)
            {
                matrix[i] = new ushort[n];
            }

            for (int j = 0; j < n; j++)
            {
                for (int i = 0; i < n + m; i++)
                {
                    matrix[i][j] = GFArithmetics.Pow((ushort)i, (ushort)j);
                }
            }

            return matrix;
        }

        /// <summary>
        /// Column operations are applied to all n + m rows until the top n rows form the identity,
        /// so the bottom m rows are transformed along with them.
        /// </summary>
        public static ushort[][] GetInformationDispersalMatrix(int n, int m)
        {
            ushort[][] gis = GetVandermondeMatrix(n, m);
            for (int i = 0; i < n; i++)
            {
                // A zero on the diagonal is replaced by swapping column i, in every row, with a
                // later column that is nonzero in row i.
                if (gis[i][i] == 0)
                {
                    for (int j = i + 1; j < n; j++)
                    {
                        if (gis[i][j] != 0)
                        {
                            for (int k = 0; k < n + m; k++)
                            {
                                ushort tmp = gis[k][i];
                                gis[k][i] = gis[k][j];
                                gis[k][j] = tmp;
                            }
                        }
                    }
                }
                if (gis[i][i] != 1)
                {
                    ushort tmp = GFArithmetics.Divide(1, gis[i][i]);
                    for (int k = 0; k < n + m; k++)
                    {
                        gis[k][i] = GFArithmetics.Multiply(tmp, gis[k][i]);
                    }
                }
                // Adding t times column i to column j clears row i there, since gis[i][i] is now 1
                // and t ^ t = 0.
                for (int j = 0; j < n; j++)
                {
                    ushort t = gis[i][j];
                    if (j != i && t != 0)
                    {
                        for (int k = 0; k < n + m; k++)
                        {
                            gis[k][j] = (ushort)(gis[k][j] ^ GFArithmetics.Multiply(t, gis[k][i]));
                        }
                    }
                }
            }
            return gis;
        }

        /// <summary>
        /// Only the first n rows are read, where n is the column count, so a tall matrix yields the
        /// inverse of its top square block; m itself is never written.
        /// </summary>
        public static ushort[][] GetInverse(ushort[][] m)
        {
            int n = m[0].Length;
            ushort[][] m1 = new ushort[n][];
            ushort[][] gm = new ushort[n][];
            for (int i = 0; i < n; i++)
            {
                m1[i] = new ushort[n + n];
                gm[i] = new ushort[n];
            }
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++)
                {
                    m1[j][i] = m[j][i];
                }
            }
            for (int i = n; i < n + n; i++)
            {
                for (int j = 0; j < n; j++)
                {
                    m1[j][i] = (ushort)((i - n) == j ? 1 : 0);
                }
            }

            for (int k = 0; k < n; k++)
            {
                // A selection pass sorts rows k onward by descending column-k value, so the pivot
                // row gets a nonzero entry whenever any row below has one.
                for (int i1 = k; i1 < n; i1++)
                {
                    int row = i1;
                    for (int j = i1; j < n; j++)
                    {
                        if (m1[j][k] > m1[row][k])
                        {
                            row = j;
                        }
                    }
                    for (int j = 0; j < n + n; j++)
                    {
                        ushort tmp = m1[i1][j];
                        m1[i1][j] = m1[row][j];
                        m1[row][j] = tmp;
                    }
                }

                // Forward elimination XORs t times the pivot row into each lower row, with t
                // chosen to zero its column-k entry; columns left of k are already 0 and are
                // skipped.
                for (int i1 = k; i1 < n - 1; i1++)
                {
                    ushort t = GFArithmetics.Divide(m1[i1 + 1][k], m1[k][k]);
                    for (int j = k; j < n + n; j++)
                    {
                        m1[i1 + 1][j] = (ushort)(m1[i1 + 1][j] ^ GFArithmetics.Multiply(t, m1[k][j]));
                    }
                }
                // A zero pivot after elimination means the matrix is singular; the loop runs to the
                // last pivot so that one is checked too.
                if (m1[k][k] == 0)
                {
                    throw new System.InvalidOperationException("There is no inverse matrix of this matrix.");
                }
            }

            // Back substitution clears the entries above each pivot, last column first, leaving
            // the left half diagonal.
            for (int i = n - 1; i >= 0; i--)
            {
                for (int i1 = i; i1 > 0; i1--)
                {
                    ushort t = GFArithmetics.Divide(m1[i1 - 1][i], m1[i][i]);
                    for (int j = i; j < n + n; j++)
                    {
                        m1[i1 - 1][j] = (ushort)(m1[i1 - 1][j] ^ GFArithmetics.Multiply(t, m1[i][j]));
                    }
                }
            }

            // Dividing each row by its diagonal entry turns the left half into the identity and
            // the right half into the inverse.
            for (int i = 0; i < n; i++)
            {
                ushort tmp = m1[i][i];
                for (int j = i; j < n + n; j++)
                {
                    m1[i][j] = GFArithmetics.Divide(m1[i][j], tmp);
                }
            }
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++)
                {
                    gm[i][j] = m1[i][j + n];
                }
            }
            return gm;
        }

        /// <summary>
        /// Adds k times row sr into row dr; zero entries and a zero k are skipped because their
        /// product is 0. Rows are assumed as wide as row 0.
        /// </summary>
        private static void SubMultipleRow(ushort[][] a, int sr, int dr, ushort k)
        {
            for (int i = 0; i < a[0].Length; i++)
            {
                if ((a[sr][i] == 0 || k == 0) == false)
                {
                    a[dr][i] = (ushort)(a[dr][i] ^ GFArithmetics.Multiply(a[sr][i], k));
                }
            }
        }

        private static void MultipleRow(ushort[][] a, int r, ushort k)
        {
            for (int i = 0; i < a[0].Length; i++)
            {
                if (a[r][i] != 0)
                {
                    a[r][i] = GFArithmetics.Multiply(a[r][i], k);
                }
            }
        }

        /// <summary>
        /// Exchanges the row arrays themselves, so the cost does not depend on row width.
        /// </summary>
        private static void SwapRow(ushort[][] a, int r1, int r2)
        {
            ushort[] t = a[r1];
            a[r1] = a[r2];
            a[r2] = t;
        }

        /// <summary>
        /// 高斯约当消元法（Gauss Jordan Elimination）
        /// 矩阵在经过消元后，系统的求解矩阵由输入矩阵变为对角形式
        /// 求解的矩阵是单位矩阵
        /// </summary>
        public static void GaussJordanElimination(ushort[][] matrix)
        {
            // The row count bounds the loop, so for an n by 2n augmented matrix only the left n
            // columns are pivoted and the right half is carried along.
            int m = matrix.Length;

            for (int i = 0; i < m; i++)
            {
                // The first lower row with a nonzero entry in this column becomes the pivot; with
                // none, the exception leaves the matrix partly reduced.
                if (matrix[i][i] == 0)
                {
                    bool hasNonZero = false;
                    for (int j = i + 1; j < m; j++)
                    {
                        if (matrix[j][i] != 0)
                        {
                            hasNonZero = true;
                            SwapRow(matrix, i, j);
                            break;
                        }
                    }
                    if (!hasNonZero)
                        throw new System.InvalidOperationException("There is no inverse matrix of this matrix.");
                }

                MultipleRow(matrix, i, GFArithmetics.Divide(1, matrix[i][i]));

                // Clears column i in every other row; with the pivot at 1 and row k holding 5
                // there, 5 ^ (5 · 1) = 0.
                for (int k = 0; k < m; k++)
                {
                    if (i != k)
                    {
                        ushort t = matrix[k][i];
                        SubMultipleRow(matrix, i, k, t);
                    }
                }
            }
        }

        /// <summary>
        /// Works on a new augmented copy, so the input is untouched, and throws
        /// InvalidOperationException when no inverse exists.
        /// </summary>
        public static ushort[][] GetInverseMatrixByGaussJordanElimination(ushort[][] matrix)
        {
            ushort[][] t = new ushort[matrix.Length][];
            for (int i = 0; i < matrix.Length; i++)
            {
                t[i] = new ushort[2 * matrix[0].Length];
                for (int j = 0; j < matrix[0].Length; j++)
                {
                    t[i][j] = matrix[i][j];
                }
            }

            for (int i = 0; i < matrix.Length; i++)
            {
                for (int j = 0; j < matrix[0].Length; j++)
                {
                    if (i == j)
                        t[i][matrix[0].Length + j] = 1;
                    else
                        t[i][matrix[0].Length + j] = 0;
                }
            }

            GaussJordanElimination(t);

            ushort[][] result = new ushort[matrix.Length][];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = new ushort[matrix[0].Length];
                for (int j = 0; j < result[i].Length; j++)
                {
                    result[i][j] = t[i][matrix[0].Length + j];
                }
            }
            return result;
        }
    }
}
