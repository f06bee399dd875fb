/*
 * Recognises sede pages by URL and supplies a JavaScript snippet that clicks their entry button.
 * Each PuertaSede pairs a Uri predicate with a self-invoking script that returns true after
 * clicking and false when the element is absent, so the caller can tell whether the click
 * happened. Puerta returns the first entry in Puertas that accepts the URL, while EsClave and
 * ScriptCertificadoClave handle clave.gob.es pages on their own.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alsanex.Services.LorveRo;

/// <summary>
/// Es decides on an already parsed Uri, Script is the JavaScript to evaluate, and PorClave is
/// carried as given.
/// </summary>
public sealed record PuertaSede(
    string Nombre,
    Func<Uri, bool> Es,
    string Script,
    bool PorClave);

/// <summary>
/// PorTexto uses a $$ raw string so single braces stay literal for JavaScript and only {{texto}} is
/// substituted; its script clicks the first visible element (offsetParent not null) in document
/// order whose textContent, or value for inputs, contains the text.
/// </summary>
public static class EntradaAutomatica
{
    // El botón trae texto y atributos generados, pero la raíz es estable: se busca
    // por el texto y se pulsa. El script se usa por más de un sitio, de ahí la
    // función con nombre en vez de un string suelto.
    private static string PorTexto(string texto) => $$"""
        (() => {
          const b = Array.from(document.querySelectorAll("a, button, [role='button'], input[type='submit'], input[type='button']"))
            .find(x => ((x.textContent || x.value || '')).includes('{{texto}}') && x.offsetParent !== null);
          if (!b) return false;
          b.click();
          return true;
        })()
        """;

    /// <summary>
    /// Compared with AbsolutePath exactly, ignoring case; the query string is not part of it, so
    /// ?id=3 still matches, but a trailing slash does not.
    /// </summary>
    private static readonly string[] HistoricosBoe =
    [
        "/notificaciones/notificaciones_historico.php",
        "/edictos_judiciales/edictos_judiciales_historico.php",
    ];

    /// <summary>
    /// Order matters because Puerta takes the first match. The BOE entry needs both the host suffix
    /// and a HistoricosBoe path, and the DEHú script clicks the shadow root's inner button when
    /// there is one, otherwise the host element.
    /// </summary>
    public static readonly IReadOnlyList<PuertaSede> Puertas =
    [
        new(
            "«Acceder a DEHú»",
            u => u.Host.Equals("dehu.redsara.es", StringComparison.OrdinalIgnoreCase),
            // El botón está dentro de <dnt-button>, y el centro no lo ve. Pulsar el
            // host no vale, que Playwright no atraviesa la sombra: se baja un nivel.
            """
            (() => {
              const b = document.querySelector("dnt-button[aria-label='Acceder a DEHú']");
              if (!b) return false;
              (b.shadowRoot && b.shadowRoot.querySelector('button') || b).click();
              return true;
            })()
            """,
            PorClave: true),

        new(
            "«Inicie sesión con cl@ve» del BOE",
            u => u.Host.EndsWith("boe.es", StringComparison.OrdinalIgnoreCase)
                 && HistoricosBoe.Any(r => u.AbsolutePath.Equals(r, StringComparison.OrdinalIgnoreCase)),
            """
            (() => {
              const b = document.querySelector("a.boton[title='Inicie sesión con cl@ve']")
                     || document.querySelector("a[href*='auth=clave']");
              if (!b) return false;
              b.click();
              return true;
            })()
            """,
            PorClave: true),

        new(
            "«Acceso mediante certificado digital» de la DGT",
            u => u.Host.Equals("sedeweb.dgt.gob.es", StringComparison.OrdinalIgnoreCase),
            """
            (() => {
              const b = document.querySelector("a[href*='auth-sedeweb.dgt.gob.es']");
              if (!b) return false;
              b.click();
              return true;
            })()
            """,
            PorClave: false),

        new(
            "«Rechazar todo» en el aviso de cookies de Google",
            u => u.Host.StartsWith("www.google.", StringComparison.OrdinalIgnoreCase)
                 || u.Host.StartsWith("consent.google.", StringComparison.OrdinalIgnoreCase),
            """
            (() => {
              const b = Array.from(document.querySelectorAll('button'))
                .find(x => ['rechazar todo', 'reject all'].includes((x.textContent || '').trim().toLowerCase())
                           && x.offsetParent !== null);
              if (!b) return false;
              b.click();
              return true;
            })()
            """,
            PorClave: false),

        new(
            "«DNIe o certificado» de la Seguridad Social",
            u => u.Host.Equals("idp.seg-social.es", StringComparison.OrdinalIgnoreCase)
                 && u.AbsolutePath.StartsWith("/PGIS/Login", StringComparison.OrdinalIgnoreCase),
            PorTexto("DNIe o certificado"),
            PorClave: true),
    ];

    /// <summary>
    /// Not tied to any Puerta entry; it clicks the first visible element containing «Certificado
    /// electrónico».
    /// </summary>
    public static readonly string ScriptCertificadoClave = PorTexto("Certificado electrónico");

    /// <summary>
    /// False instead of an exception when the URL is not absolute.
    /// </summary>
    public static bool EsDe(PuertaSede puerta, string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u) && puerta.Es(u);

    public static bool EsClave(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Host.EndsWith("clave.gob.es", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null both for an unparsable URL and when no entry accepts it.
    /// </summary>
    public static PuertaSede? Puerta(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u)
            ? Puertas.FirstOrDefault(p => p.Es(u))
            : null;
}
