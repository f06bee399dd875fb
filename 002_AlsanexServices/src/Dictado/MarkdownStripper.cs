using System.Text;
using System.Text.RegularExpressions;

namespace Alsanex.Services.Dictado;

/// <summary>
/// Quita el formato Markdown de una respuesta y deja el texto: títulos, énfasis, código, enlaces
/// e imágenes (queda su texto), marcas de lista y de cita, y separadores.
/// </summary>
public static class MarkdownStripper
{
    private static readonly Regex Fence = new(@"^\s*(```|~~~)");
    private static readonly Regex Regla = new(@"^\s*([-*_])(\s*\1){2,}\s*$");
    private static readonly Regex Titulo = new(@"^\s*#{1,6}\s+(.*?)(\s+#+)?\s*$");
    private static readonly Regex Cita = new(@"^\s*(>\s?)+");
    private static readonly Regex Lista = new(@"^(\s*)([-*+]|\d+[.)])\s+(\[[ xX]\]\s+)?");
    private static readonly Regex CodigoEnLinea = new(@"(`+)(.+?)\1");
    private static readonly Regex Imagen = new(@"!\[([^\]]*)\]\([^)]*\)");
    private static readonly Regex Enlace = new(@"\[([^\]]+)\]\([^)]*\)");
    private static readonly Regex[] Enfasis =
    [
        new(@"\*\*(.+?)\*\*"),
        new(@"(?<!\w)__(.+?)__(?!\w)"),
        new(@"~~(.+?)~~"),
        new(@"\*(?!\s)(.+?)(?<!\s)\*"),
        new(@"(?<!\w)_(?!\s)(.+?)(?<!\s)_(?!\w)"),
    ];

    public static string Strip(string markdown)
    {
        if (string.IsNullOrEmpty(markdown)) return markdown ?? "";
        var sb = new StringBuilder();
        var enBloque = false;
        foreach (var linea in markdown.Replace("\r\n", "\n").Split('\n'))
        {
            if (Fence.IsMatch(linea)) { enBloque = !enBloque; continue; }
            // Code inside a fence is kept as written.
            sb.Append(enBloque ? linea : Linea(linea)).Append('\n');
        }
        var texto = Regex.Replace(sb.ToString(), @"\n{3,}", "\n\n");
        return texto.Trim();
    }

    private static string Linea(string linea)
    {
        if (Regla.IsMatch(linea)) return "";
        linea = Titulo.Replace(linea, "$1");
        linea = Cita.Replace(linea, "");
        linea = Lista.Replace(linea, "$1");

        // Inline code keeps its content untouched; the rest loses emphasis and link marks.
        var sb = new StringBuilder();
        var desde = 0;
        foreach (Match m in CodigoEnLinea.Matches(linea))
        {
            sb.Append(Inline(linea[desde..m.Index])).Append(m.Groups[2].Value.Trim());
            desde = m.Index + m.Length;
        }
        return sb.Append(Inline(linea[desde..])).ToString();
    }

    private static string Inline(string s)
    {
        s = Imagen.Replace(s, "$1");
        s = Enlace.Replace(s, "$1");
        foreach (var r in Enfasis) s = r.Replace(s, "$1");
        return s;
    }
}
