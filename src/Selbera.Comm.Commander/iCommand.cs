namespace Selbera.Comm.Commander
{
    /// <summary>
    /// 命令
    /// </summary>
    public class iCommand
    {
        public byte[] Data { get; set; }
    }
}
