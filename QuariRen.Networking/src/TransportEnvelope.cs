using System;
using System.Text;
using QuariRen.Core;

namespace QuariRen.Networking
{
    /// <summary>
    /// Text frames the match channel sends besides the ticket. A command travels as its
    /// CommandIngress frame in base64, so the server admits it through CommandIngress.TryDecode.
    /// </summary>
    public static class TransportEnvelope
    {
        /// <summary>
        /// Gives {"type":"command","frame":BASE64} as UTF-8, or null when CommandIngress refuses
        /// the request.
        /// </summary>
        public static byte[] EncodeCommand(CommandRequest request)
        {
            if (!CommandIngress.TryEncode(request, out var frame)) return null;
            return Encoding.UTF8.GetBytes("{\"type\":\"command\",\"frame\":\"" + Convert.ToBase64String(frame) + "\"}");
        }
    }
}
