using System.Windows;
using Alsanex.Costuras;
using Alsanex.Views;

namespace Alsanex.Services;

/// <summary>
/// La UI del dictado en WPF: todo pasa por el Dispatcher de la aplicación y crea las cuatro ventanitas
/// (indicador, popup de texto, popup de traducción y menú radial).
/// </summary>
public sealed class UiVeltanoWpf : IUiVeltano
{
    /// <summary>Ejecuta en el hilo de la UI y espera; nada si la aplicación ya se está cerrando.</summary>
    public void Invocar(Action accion)
    {
        var d = Application.Current?.Dispatcher;
        if (d == null || d.CheckAccess()) { accion(); return; }
        if (!d.HasShutdownStarted) d.Invoke(accion);
    }

    public void Encolar(Action accion)
    {
        var d = Application.Current?.Dispatcher;
        if (d != null && !d.HasShutdownStarted) d.BeginInvoke(accion);
    }

    public IIndicadorVeltano CrearIndicador() => new IndicadorVeltanoWindow();

    public IPopupTextoVeltano CrearPopupTexto() => new PopupTextoVeltanoWindow();

    public IPopupTraduccion CrearPopupTraduccion() => new PopupTraduccionWindow();

    public IMenuVeltano CrearMenuVeltano() => new MenuVeltanoWindow();
}
