using System.Net.Http;
using Alsanex.Services.Dictado;

namespace Alsanex.Services
{
    /// <summary>
    /// Token del agente. Volatile: lo escriben y lo leen hilos distintos — sin lock.
    /// </summary>
    public static class SesionAgente
    {
        /// <summary>
        /// Accessed only through Volatile.Read/Write.
        /// </summary>
        private static string _token;

        public static void Actualizar(string token)
        {
            // Blank or whitespace input is stored as null, so it counts as cleared.
            System.Threading.Volatile.Write(ref _token, string.IsNullOrWhiteSpace(token) ? null : token);
            DictadoLogger.Log(_token == null ? "[Sesion] Token de agente borrado"
                                             : "[Sesion] Token de agente recibido y guardado");
        }

        public static string Token =>
            System.Threading.Volatile.Read(ref _token);

        /// <summary>Añade "Authorization: Bearer ..." si hay token (no-op si no hay).</summary>
        public static void Aplicar(HttpRequestMessage req)
        {
            // Read once into a local so the check and the header use the same value even if
            // another thread updates the token in between.
            var t = Token;
            if (!string.IsNullOrEmpty(t))
                req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + t);
        }
    }
}
