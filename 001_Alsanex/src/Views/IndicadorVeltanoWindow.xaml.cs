using System.Windows;
using System.Windows.Media;
using Alsanex.Costuras;

namespace Alsanex.Views;

/// <summary>
/// Indicador del dictado, el lector y el traductor: una pastilla encima de todo, abajo en el centro, que
/// no se activa; dice la función y su estado.
/// </summary>
public partial class IndicadorVeltanoWindow : Window, IIndicadorVeltano
{
    private static readonly Brush Rojo = Congelado("#EF4444"), Ambar = Congelado("#F59E0B"), Verde = Congelado("#10B981");

    public IndicadorVeltanoWindow()
    {
        InitializeComponent();
        SourceInitialized += (_, _) => VentanaVeltano.SinActivar(this);
        SizeChanged += (_, _) => VentanaVeltano.AbajoAlCentro(this, 24);
    }

    private static Brush Congelado(string color)
    {
        var b = (Brush)new BrushConverter().ConvertFromString(color)!;
        b.Freeze();
        return b;
    }

    public void SetFunction(VeltanoFunction funcion, string? detalle = null)
    {
        var nombre = funcion switch
        {
            VeltanoFunction.AsistenteVoz => "Asistente",
            VeltanoFunction.Lector => "Lector",
            VeltanoFunction.Traductor => "Traductor",
            _ => "Dictado",
        };
        Funcion.Text = string.IsNullOrWhiteSpace(detalle) ? nombre : $"{nombre} · {detalle}";
    }

    public void ShowRecording() => Mostrar("Escuchando…", Rojo);

    public void ShowProcessing(string texto) => Mostrar(texto, Ambar);

    public void ShowStreaming(string texto) => Mostrar(texto, Verde);

    public void ShowError(string texto) => Mostrar("⚠ " + texto, Ambar);

    public void HideIndicator() => Hide();

    private void Mostrar(string texto, Brush color)
    {
        Estado.Text = texto;
        Punto.Fill = color;
        if (!IsVisible) Show();
        VentanaVeltano.AbajoAlCentro(this, 24);
    }
}
