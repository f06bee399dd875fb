/*
 * Yes/no confirmation window. Each button sets IsConfirmed and then closes the window, so the
 * caller reads IsConfirmed once the window has closed.
 */
using System.Windows;

namespace Alsanex;

public partial class ExitDialog : Window
{
    /// <summary>
    /// Stays false unless Yes was clicked, including when the window is closed some other way.
    /// </summary>
    public bool IsConfirmed { get; private set; }

    public ExitDialog()
    {
        InitializeComponent();
    }

    private void BtnYes_Click(object sender, RoutedEventArgs e)
    {
        IsConfirmed = true;
        Close();
    }

    private void BtnNo_Click(object sender, RoutedEventArgs e)
    {
        IsConfirmed = false;
        Close();
    }
}
