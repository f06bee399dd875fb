namespace Alsanex;

/// <summary>
/// Fuente única de los valores de la constante global <c>Alsanex.capacidades</c>.
/// </summary>
internal static class CapacidadesHost
{
    /// <summary>
    /// This is a JavaScript array literal, so each entry must stay a single-quoted string inside
    /// the brackets.
    /// </summary>
    public const string Js = "['softphoneNativo','avisos','badge','credenciales','autoarranque','dictado','ventanas','certificados','certificadosEquipo','tunelRobot','firmaLocal','dictadoMicrofono']";
}
