namespace Selbera.Comm.Commander
{
    /// <summary>
    /// 采集策略
    /// </summary>
    public class iPolicy
    {
        public int TryCount { get; set; }

        /// <summary>
        /// Milliseconds to wait for the first bytes of a reply.
        /// </summary>
        public int RequestTimeOut { get; set; }

        /// <summary>
        /// Milliseconds of silence that end a reply.
        /// </summary>
        public int ReceiveIdleTimeOut { get; set; }

        /// <summary>
        /// The characters that end a reply.
        /// </summary>
        public char[] Eof { get; set; }
    }
}
