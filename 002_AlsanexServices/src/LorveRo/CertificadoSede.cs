namespace Alsanex.Services.LorveRo;

/// <summary>
/// El certificado con el que se abre una sede: el PKCS#12 y su clave, la huella y el titular,
/// la dirección de inicio y si hay que registrar los dominios que se visitan.
/// </summary>
public sealed record CertificadoSede(int CertificadoId, byte[] Pkcs12, string Clave, string Huella, string Titular, string Url, bool Trazabilidad);

/// <summary>
/// Un hueco de favoritos; una Url vacía es un hueco libre.
/// </summary>
public sealed record FavoritoSede(int Id, string Nombre, string Url);
