using Alsanex.Services.Dictado;

namespace Alsanex.Costuras;

/// <summary>
/// El hilo de la interfaz y las ventanas flotantes de Veltano. Las ventanas se crean y se tocan
/// sólo dentro de <see cref="Invocar"/> o <see cref="Encolar"/>.
/// </summary>
public interface IUiVeltano
{
    /// <summary>Ejecuta en el hilo de la interfaz y espera a que termine.</summary>
    void Invocar(Action accion);

    /// <summary>Encola en el hilo de la interfaz sin esperar.</summary>
    void Encolar(Action accion);

    IIndicadorVeltano CrearIndicador();

    IPopupTextoVeltano CrearPopupTexto();

    IPopupTraduccion CrearPopupTraduccion();

    IMenuVeltano CrearMenuVeltano();
}

public enum VeltanoFunction { Dictado, AsistenteVoz, Lector, Traductor }

/// <summary>
/// El indicador flotante del estado de cada función.
/// </summary>
public interface IIndicadorVeltano
{
    /// <summary>La función que muestra; <paramref name="detalle"/> es, p. ej., el nombre del asistente.</summary>
    void SetFunction(VeltanoFunction funcion, string? detalle = null);

    void ShowRecording();

    void ShowProcessing(string texto);

    void ShowStreaming(string texto);

    void ShowError(string texto);

    void HideIndicator();

    void Close();
}

/// <summary>
/// Ventana con el texto de una respuesta y un botón para pegarlo.
/// </summary>
public interface IPopupTextoVeltano
{
    /// <summary>El usuario pidió pegar este texto.</summary>
    event Action<string> PasteRequested;

    event EventHandler Closed;

    bool IsVisible { get; }

    void ShowTexto(string texto, string modulo);
}

/// <summary>
/// Ventana con una traducción y un botón para pegarla.
/// </summary>
public interface IPopupTraduccion
{
    event Action<string> PasteRequested;

    event EventHandler Closed;

    void ShowTraduccion(string texto, string? idioma);

    void Close();
}

/// <summary>
/// El menú radial: cada elemento dispara el atajo de su modo.
/// </summary>
public interface IMenuVeltano
{
    event Action<DictadoModo, string?> ActionSelected;

    event EventHandler Closed;

    bool IsVisible { get; }

    void SetItems(List<ItemMenuVeltano> items);

    /// <summary>Muestra el menú junto al cursor de texto.</summary>
    void ShowAtCaret();

    void Close();
}

public class ItemMenuVeltano
{
    public string Glyph { get; set; } = "";
    public string Label { get; set; } = "";
    public string Shortcut { get; set; } = "";
    public DictadoModo Modo { get; set; }
    public string? AsistenteId { get; set; }
}
