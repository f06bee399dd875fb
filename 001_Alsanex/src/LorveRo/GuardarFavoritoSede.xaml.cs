using System.Windows;
using Alsanex.Services.Dictado;
using Alsanex.Services.LorveRo;

namespace Alsanex.LorveRo;

/// <summary>
/// Guarda la página actual como favorito en uno de los huecos. Preselecciona el
/// primer hueco libre (o el último si no queda ninguno) y propone el título y la
/// dirección de la página.
/// </summary>
public partial class GuardarFavoritoSede : Window
{
    public FavoritoSede? Guardado { get; private set; }

    public GuardarFavoritoSede(IReadOnlyList<FavoritoSede> favoritos, string titulo, string url)
    {
        InitializeComponent();

        foreach (var f in favoritos)
        {
            var limpia = LorveRoCliente.Normalizar(f.Url);
            // A slot whose address normalises to an empty string counts as free.
            var texto = limpia.Length == 0 ? "Hueco libre (vacío)" : f.Nombre + "  —  " + Host(limpia);
            Hueco.Items.Add(new System.Windows.Controls.ComboBoxItem
            {
                Content = new System.Windows.Controls.TextBlock { Text = texto },
                Tag = f.Id,
                ToolTip = limpia.Length == 0 ? null : limpia,
            });
        }

        // The first free slot is chosen; when none is free the last one is, so saving overwrites
        // it.
        var libre = favoritos.ToList().FindIndex(
            f => LorveRoCliente.Normalizar(f.Url).Length == 0);
        // With no slots at all the index is -1, which leaves nothing selected, and Guardar then
        // does nothing.
        Hueco.SelectedIndex = libre >= 0 ? libre : favoritos.Count - 1;

        var actual = (titulo ?? "").Trim();
        // The title is cut to 50 characters, trimmed again so the cut does not end in a space.
        Nombre.Text = actual.Length > 50 ? actual[..50].TrimEnd() : actual;
        Direccion.Text = url ?? "";

        Loaded += (_, _) =>
        {
            Nombre.Focus();
            Nombre.SelectAll();
        };
    }

    private async void Guardar_Click(object sender, RoutedEventArgs e)
    {
        // The slot id is read from the item's Tag set in the constructor; with no selection the
        // click is ignored.
        if (Hueco.SelectedItem is not System.Windows.Controls.ComboBoxItem { Tag: int id })
            return;

        // Disabled while saving so a second click cannot send the save twice; it is always
        // re-enabled in finally.
        BotonGuardar.IsEnabled = false;
        TextoError.Visibility = Visibility.Collapsed;
        try
        {
            Guardado = await LorveRoCliente.GuardarFavoritoAsync(
                App.BaseUrl,
                id,
                Nombre.Text.Trim(),
                LorveRoCliente.Normalizar(Direccion.Text));
            DialogResult = true;
        }
        catch (LorveRoException ex)
        {
            // LorveRoException messages are shown as they come; any other error gets a generic
            // text and is logged.
            Error(ex.Message);
        }
        catch (Exception ex)
        {
            DictadoLogger.LogException("[LorveRo] guardando un favorito", ex);
            Error("No se ha podido guardar el favorito.");
        }
        finally
        {
            BotonGuardar.IsEnabled = true;
        }
    }

    private void Error(string texto)
    {
        TextoError.Text = texto;
        TextoError.Visibility = Visibility.Visible;
    }

    private static string Host(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : url;
}
