/*
 * Immutable record: certificate id, PKCS#12 bytes and three text fields.
 */
namespace Alsanex.Services.LorveRo;

public sealed record CertificadoParaInstalar(int CertificadoId, byte[] Pkcs12, string Clave, string Huella, string Titular);
