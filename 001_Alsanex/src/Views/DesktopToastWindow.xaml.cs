using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Alsanex.Services;

namespace Alsanex.Views;

/// <summary>
/// Toast de un mensaje en la esquina del escritorio. Pulsarlo lo devuelve a la web
/// (<see cref="Activado"/>); se cierra solo pasado un rato. Cerrar solo lo oculta: el apilador lo
/// reutiliza para el siguiente aviso.
/// </summary>
public partial class DesktopToastWindow : Window, IToastApilable
{
    private static readonly TimeSpan Duracion = TimeSpan.FromSeconds(8);

    private readonly DispatcherTimer _cierre;
    private NotificacionEscritorio? _actual;

    public event Action<NotificacionEscritorio>? Activado;
    public event Action<IToastApilable>? DescartadoToast;

    public DesktopToastWindow()
    {
        InitializeComponent();
        _cierre = new DispatcherTimer { Interval = Duracion };
        _cierre.Tick += (_, _) => Descartar();
    }

    public double AnchoToast => ActualWidth > 0 ? ActualWidth : Width;
    public double AltoToast => ActualHeight;
    public bool EsDesalojable => true;

    public void Mostrar(NotificacionEscritorio n)
    {
        _actual = n;
        OrigenText.Text = n.IsUnassigned
            ? n.Source.ToUpperInvariant() + " · SIN ASIGNAR"
            : n.Source.ToUpperInvariant();
        RemitenteText.Text = string.IsNullOrWhiteSpace(n.SenderName) ? "Nuevo mensaje" : n.SenderName;
        MensajeText.Text = n.MessagePreview;
        MensajeText.Visibility = string.IsNullOrWhiteSpace(n.MessagePreview) ? Visibility.Collapsed : Visibility.Visible;

        if (!IsVisible)
            Show();
        _cierre.Stop();
        _cierre.Start();
    }

    public void Colocar(double left, double top)
    {
        Left = left;
        Top = top;
    }

    public void Descartar()
    {
        _cierre.Stop();
        if (IsVisible)
            Hide();
        DescartadoToast?.Invoke(this);
    }

    private void Toast_Click(object sender, MouseButtonEventArgs e)
    {
        var n = _actual;
        Descartar();
        if (n != null)
            Activado?.Invoke(n);
    }

    private void Cerrar_Click(object sender, RoutedEventArgs e)
    {
        // El botón se queda con su MouseLeftButtonUp: el clic en la ✕ no activa el toast.
        Descartar();
    }
}
