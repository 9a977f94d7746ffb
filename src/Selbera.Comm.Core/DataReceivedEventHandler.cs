namespace Selbera.Comm.Core
{
    /// <summary>
    /// 接收到数据时的回调
    /// </summary>
    public delegate void DataReceivedEventHandler(object sender, byte[] data);
}
