/*
 * Declares the client that carries bytes over an open link: its CommSettings, open state, buffer
 * sizes and timeouts, raw reads and writes, a DataReceived event for incoming bytes, and command
 * calls that answer with an iResult. The example gets one from
 * ConnectAndOpenDefaultCharacteristic, sends one command with Execute(command, policy), then
 * disposes it.
 */
using System;
using Selbera.Comm.Commander;

namespace Selbera.Comm.Core
{
    /// <summary>
    /// 通讯客户端
    /// </summary>
    public interface ICommClient : IDisposable
    {
        CommSettings Settings { get; }

        /// <summary>
        /// Settings has no setter, so new settings go in through this method.
        /// </summary>
        void SetCommSettings(CommSettings value);

        iPolicy Policy { get; set; }

        bool IsOpen { get; }

        int Available { get; }

        int ReadBufferSize { get; set; }

        int ReadTimeout { get; set; }

        int WriteBufferSize { get; set; }

        int WriteTimeout { get; set; }

        event DataReceivedEventHandler DataReceived;

        bool Connect();

        void Close();

        void ClearAllBuffer();

        void ClearInBuffer();

        void ClearOutBuffer();

        int Read(out byte[] data);

        int Read(out byte[] data, int count);

        void Write(byte[] data);

        void Write(byte[] data, int offset);

        void Write(byte[] data, int offset, int count);

        iResult Execute(iCommand command);

        iResult Execute(iCommand command, iPolicy policy);

        void ExetuteNonQuery(iCommand command);

        void ExetuteNonQuery(iCommand command, bool clearAllBuffer);

        iResult ExecuteScalar();

        iResult ExecuteScalar(iPolicy policy);
    }
}
