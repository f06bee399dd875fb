using Alsanex.Services.Dictado;

namespace Alsanex.Costuras;

/// <summary>
/// Atajos de teclado globales del sistema: los orquestadores se suscriben a sus eventos y la
/// capa nativa instala el gancho de teclado.
/// </summary>
public interface IHotkeysGlobales
{
    /// <summary>Se pulsó el atajo de un modo; el id de asistente sólo viene en Preguntar.</summary>
    event Action<DictadoModo, string?> HotkeyPressed;

    /// <summary>Se pulsó Esc con el gancho instalado.</summary>
    event Action EscapePressed;

    /// <summary>Sustituye todos los atajos registrados.</summary>
    void SetHotkeys(IEnumerable<HotkeyRegistration> registros);

    void Install();

    void Uninstall();

    bool IsInstalled { get; }

    /// <summary>True cuando algún registro tiene Config.</summary>
    bool HasAnyHotkey { get; }

    /// <summary>Lanza HotkeyPressed como si se hubiera pulsado el atajo.</summary>
    void TriggerHotkey(DictadoModo modo, string? asistenteId);
}

/// <summary>
/// Un atajo: el modo que dispara, su combinación (null: sin tecla) y el asistente de Preguntar.
/// </summary>
public record HotkeyRegistration(DictadoModo Modo, HotkeyConfig? Config, string? AsistenteId = null);
