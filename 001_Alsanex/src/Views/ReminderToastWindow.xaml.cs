using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Alsanex.Services;

namespace Alsanex.Views;

/// <summary>
/// Toast de un recordatorio de agenda. Se queda hasta que el agente elige: Ver o Video devuelven
/// la acción a la web (<see cref="AccionSolicitada"/>), Posponer lo oculta y lo vuelve a sacar
/// pasado un rato (<see cref="Reaparecido"/>), Cerrar lo descarta. El apilador no lo desaloja.
/// </summary>
public partial class ReminderToastWindow : Window, IToastApilable
{
    private static readonly TimeSpan Aplazamiento = TimeSpan.FromMinutes(5);

    private readonly DispatcherTimer _reaparecer;
    private RecordatorioEscritorio? _actual;

    public event Action<RecordatorioEscritorio, AccionRecordatorio>? AccionSolicitada;
    public event Action<IToastApilable>? Reaparecido;
    public event Action<IToastApilable>? DescartadoToast;

    /// <summary>true mientras está oculto por Posponer, a la espera de reaparecer.</summary>
    public bool EstaAplazado { get; private set; }

    public ReminderToastWindow()
    {
        InitializeComponent();
        _reaparecer = new DispatcherTimer { Interval = Aplazamiento };
        _reaparecer.Tick += (_, _) =>
        {
            _reaparecer.Stop();
            EstaAplazado = false;
            Show();
            Reaparecido?.Invoke(this);
        };
    }

    public double AnchoToast => ActualWidth > 0 ? ActualWidth : Width;
    public double AltoToast => ActualHeight;
    public bool EsDesalojable => false;

    public void Mostrar(RecordatorioEscritorio r)
    {
        _actual = r;
        EncabezadoText.Text = r.Encabezado;
        TituloText.Text = r.Titulo;
        Texto(CuandoText, r.Cuando);
        Texto(UbicacionText, string.IsNullOrWhiteSpace(r.Ubicacion) ? null : "📍 " + r.Ubicacion);
        Texto(DescripcionText, r.Descripcion);
        VideoButton.Visibility = r.TieneVideo ? Visibility.Visible : Visibility.Collapsed;

        var acento = Acento(r.Color);
        Marco.BorderBrush = acento;
        EncabezadoText.Foreground = acento;

        if (!IsVisible)
            Show();
    }

    public void Colocar(double left, double top)
    {
        Left = left;
        Top = top;
    }

    public void Descartar()
    {
        if (IsVisible)
            Hide();
        DescartadoToast?.Invoke(this);
    }

    private void Ver_Click(object sender, RoutedEventArgs e) => Accionar(AccionRecordatorio.Ver);

    private void Video_Click(object sender, RoutedEventArgs e) => Accionar(AccionRecordatorio.Video);

    private void Posponer_Click(object sender, RoutedEventArgs e)
    {
        // EstaAplazado va antes de descartar: el apilador lo mira para no reutilizar esta ventana.
        EstaAplazado = true;
        Descartar();
        _reaparecer.Start();
    }

    private void Cerrar_Click(object sender, RoutedEventArgs e) => Descartar();

    private void Accionar(AccionRecordatorio accion)
    {
        var r = _actual;
        Descartar();
        if (r != null)
            AccionSolicitada?.Invoke(r, accion);
    }

    private static void Texto(System.Windows.Controls.TextBlock bloque, string? texto)
    {
        bloque.Text = texto ?? "";
        bloque.Visibility = string.IsNullOrWhiteSpace(texto) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>El color del recordatorio; uno que no se entienda deja el violeta de siempre.</summary>
    private static Brush Acento(string color)
    {
        try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)); }
        catch (Exception) { return new SolidColorBrush(Color.FromRgb(0x8B, 0x5C, 0xF6)); }
    }
}
