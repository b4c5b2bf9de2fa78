namespace ScreenTransfer
{
    public enum CaptureMode
    {
        GDI = 0
    }
}
