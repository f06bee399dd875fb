using System;

namespace Alsanex.Services;

/// <summary>
/// Lo que un toast nativo expone al apilador flotante: su tamaño y posición en píxeles WPF
/// lógicos y qué hacer al descartarlo.
/// </summary>
public interface IToastApilable
{
    /// <summary>Ancho del toast en píxeles WPF lógicos.</summary>
    double AnchoToast { get; }

    /// <summary>Alto del toast en píxeles WPF lógicos.</summary>
    double AltoToast { get; }

    /// <summary>
    /// true si el apilador puede cerrar este toast para dejar hueco a otro más importante.
    /// </summary>
    bool EsDesalojable { get; }

    /// <summary>Sitúa la esquina superior izquierda del toast en las coordenadas indicadas.</summary>
    void Colocar(double left, double top);

    /// <summary>Descarta este toast.</summary>
    void Descartar();

    /// <summary>Se dispara cuando este toast se descarta.</summary>
    event Action<IToastApilable>? DescartadoToast;
}
