/*
 * Forwards IProvider calls to the native SparkLib.dll entry points initialize_id and request_id
 * using cdecl. The caller supplies a StringBuilder for the reply and passes responseLength by
 * reference, so the native side can update it; the integer result comes back unchanged.
 */
using System.Text;
using System.Runtime.InteropServices;

#pragma warning disable 169
#pragma warning disable 618

namespace Resto.Front.Api.Spark130.FFD12.Plugin
{
    public class SparkProvider : IProvider
    {
        [DllImport(@".\SparkLib.dll", EntryPoint = "initialize_id", CallingConvention = CallingConvention.Cdecl)]
        public static extern int LibInitialize(int id, int port, StringBuilder response, ref int responseLength);

        [DllImport(@".\SparkLib.dll", EntryPoint = "request_id", CallingConvention = CallingConvention.Cdecl)]
        public static extern int LibRequest(int id, string command, int code, StringBuilder response, ref int responseLength);

        public int Initialize(int id, int port, StringBuilder response, ref int responseLength) => LibInitialize(id, port, response, ref responseLength);

        public int Request(int id, string command, int code, StringBuilder response, ref int responseLength) => LibRequest(id, command, code, response, ref responseLength);
    }
}
