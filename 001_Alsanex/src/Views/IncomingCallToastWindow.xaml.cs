/*
 * Shows a small notification window in one of three states: an incoming call, or one of two states
 * of a consultation from the AI agent. Each state sets its own accent colours, texts, width and
 * button labels. ShowCall, ShowConsult and HideCall can be called from any thread because each one
 * runs its work on the window's dispatcher. Mode records the current state, and the two click
 * handlers read it to choose which of the four events to raise. The window is made non-activating
 * when its handle is created, is kept near the top-right corner of the work area, and its icon
 * pulses once it has loaded.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace Alsanex.Views
{
    public partial class IncomingCallToastWindow : Window
    {
        /// <summary>
        /// These are the Win32 index for the extended window style and the flag that stops the
        /// window from becoming active when clicked, so the toast does not take focus from the
        /// application in use.
        /// </summary>
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_NOACTIVATE = 0x08000000;

        /// <summary>
        /// Both widths are in device-independent pixels, and the consult width is larger so it can
        /// fit the summary box and the longer button labels.
        /// </summary>
        private const double ANCHO_LLAMADA = 320;
        private const double ANCHO_CONSULTA = 420;

        /// <summary>
        /// These are plain Colors because the drop shadow takes a Color rather than a Brush.
        /// </summary>
        private static readonly Color AcentoLlamada = (Color)ColorConverter.ConvertFromString("#7F1D1D");
        private static readonly Color AcentoConsulta = (Color)ColorConverter.ConvertFromString("#92400E");
        /// <summary>
        /// Each brush is frozen once and shared by every instance, which makes it read-only.
        /// </summary>
        private static readonly Brush BordeLlamada = Congelado("#7F1D1D");
        private static readonly Brush BordeConsulta = Congelado("#92400E");
        private static readonly Brush BadgeLlamada = Congelado("#EF4444");
        private static readonly Brush BadgeConsulta = Congelado("#F59E0B");
        private static readonly Brush TituloLlamada = Congelado("#F87171");
        private static readonly Brush TituloConsulta = Congelado("#FBBF24");

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(nint hWnd, int nIndex);

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern int SetWindowLong(nint hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// AnswerRequested and RejectRequested belong to the call state, and the Consult pair
        /// belongs to both consult states; all four are raised from click handlers on the UI
        /// thread.
        /// </summary>
        public event Action? AnswerRequested;
        public event Action? RejectRequested;
        public event Action? ConsultAcceptRequested;
        public event Action? ConsultRejectRequested;

        /// <summary>
        /// Because the default is a call, the buttons raise the call events until ShowConsult
        /// changes the mode.
        /// </summary>
        public CallToastMode Mode { get; private set; } = CallToastMode.Llamada;

        /// <summary>
        /// Parses a hex colour string of the form "#RRGGBB" into a brush and freezes it.
        /// </summary>
        private static Brush Congelado(string hex)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }

        public IncomingCallToastWindow()
        {
            InitializeComponent();

            // Reposiciona al cambiar de tamaño — entre otras cosas al pasar el aviso
            // de llamada a consulta, que cambia de ancho.
            SizeChanged += (_, _) => Reposition();
            // The pulse waits for Loaded, which first fires on the first Show, so the animation
            // begins once the window's content is loaded.
            Loaded += (_, _) => StartPulse();
        }

        // ── Estados ────────────────────────────────────────────────────

        public void ShowCall(string caller, string? subtitulo = null)
        {
            // Dispatcher.Invoke blocks the caller until the UI update has finished, so a
            // background thread sees the toast already changed when this returns.
            Dispatcher.Invoke(() =>
            {
                Mode = CallToastMode.Llamada;
                AplicarAcento(consulta: false);
                KindText.Text = "LLAMADA ENTRANTE";
                IconGlyph.Text = "📲";
                SummaryBox.Visibility = Visibility.Collapsed;
                HintText.Visibility = Visibility.Collapsed;
                // Changing Width raises SizeChanged, which moves the window so its right edge
                // stays 24 px from the work area's right edge.
                Width = ANCHO_LLAMADA;
                SetBotones("✓ Contestar", "✕ Rechazar", habilitados: true);
                PintarLlamante(caller, subtitulo, fallback: "Desconocido");
                Mostrar();
            });
        }

        /// <summary>Aviso de una consulta del agente IA.</summary>
        /// <param name="decision">
        /// false: la consulta está sonando en espera — ACEPTAR pasa al cliente.
        /// true : ya está resuelta pero no pudo pasarse — las acciones reintentan o la devuelven.
        /// </param>
        public void ShowConsult(string titulo, string? subtitulo, string? resumen, bool decision)
        {
            Dispatcher.Invoke(() =>
            {
                // decision chooses between the two consult modes, and that same choice picks the
                // hint text and the button labels below.
                Mode = decision ? CallToastMode.ConsultaDecision : CallToastMode.ConsultaSonando;
                AplicarAcento(consulta: true);
                KindText.Text = "CONSULTA DEL AGENTE IA";
                IconGlyph.Text = "🤖";

                // A null, empty or whitespace-only summary hides the box; any other summary is
                // trimmed and shown.
                if (!string.IsNullOrWhiteSpace(resumen))
                {
                    SummaryText.Text = resumen.Trim();
                    SummaryBox.Visibility = Visibility.Visible;
                }
                else
                {
                    SummaryBox.Visibility = Visibility.Collapsed;
                }

                HintText.Text = decision
                    ? "No se pudo completar el pase. Vuelva a intentarlo."
                    : "El cliente está en espera: al aceptar entrará en cuanto descuelgue.";
                HintText.Visibility = Visibility.Visible;

                Width = ANCHO_CONSULTA;
                SetBotones(
                    aceptar: decision ? "✓ Pasarme al cliente" : "✓ Aceptar",
                    rechazar: decision ? "✕ Devolver al asistente" : "✕ Rechazar",
                    habilitados: true);

                // A blank titulo shows "Asistente" in its place.
                PintarLlamante(titulo, subtitulo, fallback: "Asistente");
                Mostrar();
            });
        }

        /// <summary>
        /// Does nothing if the window is already hidden.
        /// </summary>
        public void HideCall()
        {
            Dispatcher.Invoke(() =>
            {
                if (IsVisible)
                    Hide();
            });
        }

        // ── Pintado ────────────────────────────────────────────────────

        private void PintarLlamante(string? principal, string? subtitulo, string fallback)
        {
            // A name made only of whitespace counts as missing, so "  " shows the fallback.
            CallerText.Text = string.IsNullOrWhiteSpace(principal) ? fallback : principal;

            if (!string.IsNullOrWhiteSpace(subtitulo))
            {
                SubText.Text = subtitulo;
                SubText.Visibility = Visibility.Visible;
            }
            else
            {
                SubText.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Both buttons share a single enabled flag.
        /// </summary>
        private void SetBotones(string aceptar, string rechazar, bool habilitados)
        {
            AnswerButton.Content = aceptar;
            RejectButton.Content = rechazar;
            AnswerButton.IsEnabled = habilitados;
            RejectButton.IsEnabled = habilitados;
        }

        private void AplicarAcento(bool consulta)
        {
            Container.BorderBrush = consulta ? BordeConsulta : BordeLlamada;
            ContainerShadow.Color = consulta ? AcentoConsulta : AcentoLlamada;
            IconBadge.Background = consulta ? BadgeConsulta : BadgeLlamada;
            KindText.Foreground = consulta ? TituloConsulta : TituloLlamada;
        }

        // ── Posición y animación ───────────────────────────────────────

        private void Mostrar()
        {
            // Showing the window before Reposition lets layout give ActualWidth a value; until
            // then Reposition uses the call width.
            if (!IsVisible)
                Show();

            Reposition();

            // Se reasigna Topmost para que el aviso vuelva a quedar por encima
            // de las ventanas de otras aplicaciones.
            Topmost = false;
            Topmost = true;
        }

        private void Reposition()
        {
            Rect work = SystemParameters.WorkArea;
            // For example, a work area with its right edge at 1920 and a width of 420 gives Left =
            // 1920 − 420 − 24 = 1476, and Top is 56 below the top of the work area.
            double ancho = ActualWidth > 0 ? ActualWidth : ANCHO_LLAMADA;
            Left = work.Right - ancho - 24;
            Top = work.Top + 56;
        }

        /// <summary>Pulso en el icono — mantiene la invitación a actuar.</summary>
        private void StartPulse()
        {
            // The scale goes from 1.0 to 1.18 in 700 ms and back again, forever, so each full
            // pulse takes 1.4 s.
            var anim = new DoubleAnimation
            {
                From = 1.0,
                To = 1.18,
                Duration = TimeSpan.FromMilliseconds(700),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
            };
            // One animation drives both axes so the icon grows evenly.
            PulseScale.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
            PulseScale.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
        }

        /// <summary>
        /// The window handle first exists here, so this is where the extended style is changed.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            int exStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
            // Combining the old value with OR keeps the existing extended flags and adds the
            // no-activate flag.
            SetWindowLong(hwnd, GWL_EXSTYLE, exStyle | WS_EX_NOACTIVATE);
        }

        // ── Botones ────────────────────────────────────────────────────

        private void AnswerButton_Click(object sender, RoutedEventArgs e)
        {
            switch (Mode)
            {
                // En las consultas el botón no cierra el aviso: la resolución llega por evento
                // (ShowConsult o HideCall) cuando el intento termina.
                case CallToastMode.ConsultaSonando:
                case CallToastMode.ConsultaDecision:
                    // Disabling both buttons stops a second click from raising
                    // ConsultAcceptRequested again while the attempt is still running.
                    SetBotones("Conectando…", "✕ Rechazar", habilitados: false);
                    ConsultAcceptRequested?.Invoke();
                    break;
                default:
                    // The window is hidden before AnswerRequested is raised, so it is already gone
                    // when subscribers run.
                    HideCall();
                    AnswerRequested?.Invoke();
                    break;
            }
        }

        private void RejectButton_Click(object sender, RoutedEventArgs e)
        {
            // Reject hides the window in every mode; the consult modes then raise
            // ConsultRejectRequested and the call mode raises RejectRequested.
            HideCall();
            if (Mode == CallToastMode.ConsultaSonando || Mode == CallToastMode.ConsultaDecision)
                ConsultRejectRequested?.Invoke();
            else
                RejectRequested?.Invoke();
        }
    }
}
