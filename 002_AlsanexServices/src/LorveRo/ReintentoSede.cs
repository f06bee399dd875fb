/*
 * Maps URLs to a short mailbox key (dehu, boe, dgt, ss) to track which mailbox a session is in.
 * Clave URLs have no key, so BuzonTrasCargar and BuzonDelCorte keep the key already held.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alsanex.Services.LorveRo;

public static class ReintentoSede
{
    // Mapea una URL al buzón de su entidad. La cl@ve no va en la lista: no dice
    // a qué buzón pertenece.
    public static string? Buzon(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u))
            return null;

        // Lowercased so the ordinal suffix tests ignore case; a bare seg-social.es host gives
        // null, since only subdomains match.
        var host = u.Host.ToLowerInvariant();
        return host switch
        {
            "dehu.redsara.es" => "dehu",
            "boe.es" => "boe",
            _ when host.EndsWith(".boe.es", StringComparison.Ordinal) => "boe",
            "dgt.gob.es" => "dgt",
            _ when host.EndsWith(".dgt.gob.es", StringComparison.Ordinal) => "dgt",
            _ => host.EndsWith(".seg-social.es", StringComparison.Ordinal) || host.EndsWith(".seg-social.gob.es", StringComparison.Ordinal)
                ? "ss"
                : null,
        };
    }

    public static string? BuzonTrasCargar(string? anterior, string url)
    {
        var visto = Buzon(url);
        if (visto == null && EntradaAutomatica.EsClave(url))
            visto = anterior;
        return visto;
    }

    public static string? BuzonDelCorte(string urlFallo, string? buzonActual)
    {
        var atorado = Buzon(urlFallo);
        if (atorado == null && EntradaAutomatica.EsClave(urlFallo))
            atorado = buzonActual;
        return atorado;
    }

    /// <summary>
    /// Uses urlInicio when it already belongs to the mailbox, else the first matching URL in
    /// urlsBuzones, and urlInicio again when none match or the list is null.
    /// </summary>
    public static string Destino(string buzon, string urlInicio, IEnumerable<string>? urlsBuzones)
        => Buzon(urlInicio) == buzon
            ? urlInicio
            : urlsBuzones?.FirstOrDefault(u => Buzon(u) == buzon) ?? urlInicio;
}
