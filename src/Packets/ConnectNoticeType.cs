namespace ScreenTransfer.Packets
{
    public enum ConnectNoticeType : byte
    {
        Connect = 0,
        Disconnect = 1
    }
}
