/*
 * Declares four values, A0 to A3, numbered 0 to 3.
 */
using Newtonsoft.Json;
using System.Net.Sockets;

namespace DALTANO.Bean
{
    public enum Step
    {
        A0, A1, A2, A3
    }
}
