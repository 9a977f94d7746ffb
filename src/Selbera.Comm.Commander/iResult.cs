/*
 * Holds the outcome of a command run through an ICommClient: the client, command and policy used,
 * and the reply bytes. Every property is get-only, so the chosen constructor fixes them all.
 */
using Selbera.Comm.Core;

namespace Selbera.Comm.Commander
{
    /// <summary>
    /// 命令执行结果
    /// </summary>
    public class iResult
    {
        /// <summary>
        /// Leaves every property null.
        /// </summary>
        public iResult()
        {
        }

        public iResult(ICommClient client, iCommand command, iPolicy policy)
        {
            Client = client;
            Command = command;
            Policy = policy;
        }

        public iResult(ICommClient client, iCommand command, iPolicy policy, byte[] data)
            : this(client, command, policy)
        {
            Data = data;
        }

        /// <summary>
        /// For a reply read without a command; Command stays null.
        /// </summary>
        public iResult(ICommClient client, iPolicy policy, byte[] data)
            : this(client, null, policy, data)
        {
        }

        public ICommClient Client { get; }

        public iCommand Command { get; }

        public iPolicy Policy { get; }

        /// <summary>
        /// The reply bytes; null when no reply came.
        /// </summary>
        public byte[] Data { get; }
    }
}
