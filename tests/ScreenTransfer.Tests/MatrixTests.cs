using System;
using System.Linq;
using Xunit;

namespace ScreenTransfer.Tests
{
    public class MatrixTests
    {
        public MatrixTests()
        {
            GFArithmetics.InitTables(8);
        }

        [Fact]
        public void FieldMultiplyAndDivideUndoEachOtherAndPowRepeatsMultiply()
        {
            for (ushort a = 1; a < 256; a++)
            {
                for (ushort b = 1; b < 256; b++)
                {
                    Assert.Equal(a, GFArithmetics.Divide(GFArithmetics.Multiply(a, b), b));
                }
                ushort power = 1;
                for (ushort p = 0; p < 10; p++)
                {
                    Assert.Equal(power, GFArithmetics.Pow(a, p));
                    power = GFArithmetics.Multiply(power, a);
                }
            }
        }

        static ushort[] Times(ushort[][] matrix, ushort[] words)
        {
            ushort[] result = new ushort[matrix.Length];
            for (int r = 0; r < matrix.Length; r++)
            {
                for (int c = 0; c < words.Length; c++)
                {
                    result[r] ^= GFArithmetics.Multiply(matrix[r][c], words[c]);
                }
            }
            return result;
        }

        [Fact]
        public void AnyNRowsOfTheDispersalMatrixRecoverTheData()
        {
            int n = 4, m = 3;
            ushort[][] dispersal = Matrix.GetInformationDispersalMatrix(n, m);
            Assert.True(Matrix.CheckMatrix(dispersal));
            for (int r = 0; r < n; r++)
            {
                Assert.Equal(Enumerable.Range(0, n).Select(c => (ushort)(c == r ? 1 : 0)), dispersal[r]);
            }

            ushort[] data = { 200, 3, 77, 150 };
            ushort[] coded = Times(dispersal, data);
            // Rows 0, 2 and 5 are lost.
            int[] kept = { 1, 3, 4, 6 };
            ushort[][] rows = kept.Select(r => dispersal[r]).ToArray();
            ushort[] received = kept.Select(r => coded[r]).ToArray();

            Assert.Equal(data, Times(Matrix.GetInverse(rows), received));
            Assert.Equal(data, Times(Matrix.GetInverseMatrixByGaussJordanElimination(rows), received));
        }

        [Fact]
        public void SingularOrEmptyRowedMatricesAreRefused()
        {
            // A redundancy row of zeros fails the check.
            Assert.False(Matrix.CheckMatrix(new ushort[][] { new ushort[] { 1, 0 }, new ushort[] { 0, 1 }, new ushort[] { 0, 0 } }));
            // The zero shows only at the last pivot.
            Assert.Throws<InvalidOperationException>(() => Matrix.GetInverse(new ushort[][] { new ushort[] { 1, 0 }, new ushort[] { 0, 0 } }));
            Assert.Throws<InvalidOperationException>(() => Matrix.GaussJordanElimination(
                new ushort[][] { new ushort[] { 1, 2, 1, 0 }, new ushort[] { 2, 4, 0, 1 } }));
        }
    }
}
