using System.Windows;
using Alsanex.Costuras;

namespace Alsanex.Views;

/// <summary>
/// Popup con el texto del dictado o la respuesta del asistente; "Pegar" lo pide pegar en la ventana de
/// destino y cierra el popup.
/// </summary>
public partial class PopupTextoVeltanoWindow : Window, IPopupTextoVeltano
{
    public event Action<string>? PasteRequested;

    public PopupTextoVeltanoWindow()
    {
        InitializeComponent();
        SizeChanged += (_, _) => VentanaVeltano.AbajoAlCentro(this, 80);
    }

    public void ShowTexto(string texto, string modulo)
    {
        Modulo.Text = modulo;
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
