/*
 * Checks MarkdownStripper.Strip, which reduces Markdown to plain text. Headings, quotes, nested
 * quotes, list and task markers, emphasis, strike-through, inline code, links and images lose
 * their syntax but keep their words. Horizontal rules and code fences vanish, while the code
 * inside a fence is kept verbatim.
 */
using Alsanex.Services.Dictado;

namespace AlsanexServices.Tests.Dictado;

public class MarkdownStripperTests
{
    [Fact]
    public void Quita_el_formato_y_deja_el_texto()
    {
        var md = """
            # Resumen de la **reunión** #

            > Cita con *énfasis* y __negrita__
            > > anidada

            - primero con `código`
            * segundo con [un enlace](https://example.org/a_b) y ![el logo](logo.png)
            1. tercero ~~tachado~~
            2) cuarto
            - [x] hecho

            ---
            ```csharp
            var x = a * b * c; // **no se toca**
            ```
            Fin.
            """;

        // Inside the fence the asterisks and the "**" in the trailing comment survive, which shows
        // that emphasis stripping skips fenced code.
        Assert.Equal("""
            Resumen de la reunión

            Cita con énfasis y negrita
            anidada

            primero con código
            segundo con un enlace y el logo
            tercero tachado
            cuarto
            hecho

            var x = a * b * c; // **no se toca**
            Fin.
            """, MarkdownStripper.Strip(md));
    }

    /// <summary>
    /// Lone asterisks and underscores inside words or arithmetic are not treated as emphasis. CRLF
    /// becomes LF, a run of blank lines collapses to one, surrounding whitespace is trimmed, and
    /// empty input gives empty output.
    /// </summary>
    [Theory]
    [InlineData("mi_variable_larga y 2 * 3 * 4", "mi_variable_larga y 2 * 3 * 4")]
    [InlineData("usa `**literal**` aquí", "usa **literal** aquí")]
    [InlineData("***fuerte y cursiva***", "fuerte y cursiva")]
    [InlineData("  \r\n## Hola\r\n\r\n\r\n\r\nadiós  ", "Hola\n\nadiós")]
    [InlineData("", "")]
    public void Casos_sueltos(string md, string esperado)
        => Assert.Equal(esperado, MarkdownStripper.Strip(md));
}
