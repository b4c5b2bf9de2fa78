using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace ScreenTransfer.Tests
{
    public class NativeTests
    {
        [Fact]
        public void CaptureCursorReportsThePointerPosition()
        {
            Cursor.Position = new Point(123, 45);
            int x = -1, y = -1;
            GDINative.Capture.CaptureCursor(ref x, ref y);
            Assert.Equal(123, x);
            Assert.Equal(45, y);
        }

        [Fact]
        public void ProcedureExistsAnswersForARealLibrary()
        {
            Assert.True(Kernel32.ProcedureExists("libc.so.6", "memcmp"));
            Assert.False(Kernel32.ProcedureExists("libc.so.6", "NoSuchProcedure"));
            Assert.False(Kernel32.ProcedureExists("NoSuchLibrary.so", "memcmp"));
        }
    }
}
