using System.Text.Json.Serialization;
namespace Alsanex.Services.LorveRo;
/// <summary>
/// Buzón de una sede con su URL base de signup.
/// </summary>
public sealed record BuzonSede(
    string Clave,   // 'test server', etc.
    string Sigla,   // 'tpa', 'mia', ...
    string Nombre,  // texto visible en el combo
    string Url);    // base de signup
