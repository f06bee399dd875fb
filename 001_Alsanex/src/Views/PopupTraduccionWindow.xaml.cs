using System.Windows;
using Alsanex.Costuras;

namespace Alsanex.Views;

/// <summary>
/// Popup del traductor: la traducción y su idioma; "Pegar en destino" la pide pegar en la ventana donde
/// estaba la selección y cierra el popup.
/// </summary>
public partial class PopupTraduccionWindow : Window, IPopupTraduccion
{
    public event Action<string>? PasteRequested;

    public PopupTraduccionWindow()
    {
        InitializeComponent();
        SizeChanged += (_, _) => VentanaVeltano.AbajoAlCentro(this, 80);
    }

    public void ShowTraduccion(string texto, string? idioma)
    {
        Idioma.Text = string.IsNullOrWhiteSpace(idioma) ? "Traducción" : $"Traducción · {idioma.ToUpperInvariant()}";
        Texto.Text = texto;
        if (!IsVisible) Show();
        VentanaVeltano.AbajoAlCentro(this, 80);
    }

    private void Pegar_Click(object sender, RoutedEventArgs e)
    {
        var texto = Texto.Text;
        Close();
        PasteRequested?.Invoke(texto);
    }

    private void Cerrar_Click(object sender, RoutedEventArgs e) => Close();
}
