/*
 * Handles short TCP exchanges that drive a native VISCA library. Each connection is read once, and
 * then it is closed. A message with one underscore is stored as a pending set command and
 * acknowledged, while a message without one is run as a query whose result is sent back.
 * SendCommand later takes the stored command and executes it, and a static lock shared by all
 * handlers guards the pending slot.
 */
using DriverInterfaceWrapper;
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using VirtualCamera.Helpers.Extensions;
using VirtualCamera.Models;

namespace VirtualCamera.ViewModels
{
    public class CommunicationBase
    {
        public void SendMsg(string msg, TcpClient tmpTcpClient)
        {
            NetworkStream clientStream = tmpTcpClient.GetStream();
            if (clientStream.CanWrite)
            {
                // Uses the platform default encoding, matching ReceiveMsg.
                byte[] buffer = Encoding.Default.GetBytes(msg);
                clientStream.Write(buffer, 0, buffer.Length);
            }
        }

        public string ReceiveMsg(TcpClient tmpTcpClient)
        {
            string readstring = string.Empty;
            byte[] readBuffer = new byte[tmpTcpClient.ReceiveBufferSize];
            int numberOfBytesRead = 0;
            NetworkStream clientStream = tmpTcpClient.GetStream();

            if (clientStream.CanRead)
            {
                // Concatenates chunks while DataAvailable reports buffered bytes. The first Read
                // blocks until data arrives or the peer closes; on close it returns 0, which
                // yields an empty string.
                do
                {
                    numberOfBytesRead = clientStream.Read(readBuffer, 0, (tmpTcpClient.ReceiveBufferSize));
                    readstring += Encoding.Default.GetString(readBuffer, 0, numberOfBytesRead);
                }
                while (clientStream.DataAvailable);
            }

            return readstring;
        }

    }

    public class HandleClient
    {
        [DllImport("ViscaLib.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int ExecuteViscaCommand(StringBuilder visca_cmd, StringBuilder visca_value);

        [DllImport("ViscaLib.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int ExecuteViscaGetSetting(StringBuilder visca_cmd, ref CommandResult cmd_result);

        /// <summary>
        /// A single pending command shared by every handler instance; a newer stored message
        /// replaces one that has not yet been sent.
        /// </summary>
        static string mCommand = "";
        static readonly object mCommandLock = new object();
        TcpClient mTcpClient;

        public HandleClient(TcpClient _tmpTcpClient)
        {
            mTcpClient = _tmpTcpClient;
        }

        public void Communicate()
        {
            try
            {
                CommunicationBase mComm = new CommunicationBase();
                string str = mComm.ReceiveMsg(mTcpClient);
                string[] values = str.Split('_');

                // For example, "cmd_value" splits into two parts and is stored whole; SendCommand
                // splits it again.
                if (values.Length == 2)
                {
                    lock (mCommandLock)
                        mCommand = str;
                    mComm.SendMsg("AAA", mTcpClient);
                }
                else if (values.Length == 1)
                {
                    var str_cmd = values[0];

                    CommandResult pvalue = new CommandResult();
                    // The return code is ignored; the result field of the filled struct is what
                    // gets sent back.
                    ExecuteViscaGetSetting(new StringBuilder(str_cmd), ref pvalue);

                    mComm.SendMsg(pvalue.result, mTcpClient);
                }
                else
                {
                    Console.WriteLine("GetPropConfig: failed to parse command (line: '" + str + "')");
                }
                mTcpClient.Close();
            }

            catch (Exception ex)
            {
                // such as a client that closed the connection by force
                Console.WriteLine("Communicate: failed to handle the command (" + ex.Message + ")");
                mTcpClient.Close();
                return;
            }
        }

        public void SendCommand()
        {
            string str;
            lock (mCommandLock)
            {
                str = mCommand;
                // Clearing the slot under the lock means each stored command is executed at most
                // once.
                mCommand = "";
            }
            string[] values = str.Split('_');

            // An empty slot splits into one empty part and returns silently; only non-empty
            // malformed text is logged.
            if (values.Length < 2)
            {
                if (str.Length > 0)
                    Console.WriteLine("GetPropConfig: failed to parse command (line: '" + str + "')");
                return;
            }
            var str_cmd = values[0];
            var str_value = values[1];

            ExecuteViscaCommand(new StringBuilder(str_cmd), new StringBuilder(str_value));
        }
    }
}
