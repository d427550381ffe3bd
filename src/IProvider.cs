/*
 * Provider contract: both calls write output into a caller-supplied StringBuilder, pass its length
 * by ref, and return an int.
 */
using System.Text;

namespace Resto.Front.Api.Spark130.FFD12.Plugin
{
    public interface IProvider
    {
        int Initialize(int id, int port, StringBuilder response, ref int responseLength);
        int Request(int id, string command, int code, StringBuilder response, ref int responseLength);
    }
}
