using System.Text;

namespace Selbera.Comm.Core
{
    /// <summary>
    /// 通讯设置
    /// </summary>
    public class CommSettings
    {
        /// <summary>
        /// Decodes replies when their end marker is looked for.
        /// </summary>
        public Encoding Encoding { get; set; } = Encoding.ASCII;

        public int ReadBufferSize { get; set; }

        public int ReadTimeout { get; set; }

        public int WriteBufferSize { get; set; }

        public int WriteTimeout { get; set; }

        public string ServiceUuid { get; set; }

        /// <summary>
        /// The characteristic that notifies replies.
        /// </summary>
        public string CharacteristicUuid { get; set; }

        public string WriteCharacteristicUuid { get; set; }
    }
}
