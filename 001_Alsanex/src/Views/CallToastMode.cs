/*
 * Lists three modes, Llamada, ConsultaSonando and ConsultaDecision, with fixed values 0 to 2.
 */
namespace Alsanex.Views;

public enum CallToastMode
{
    Llamada = 0,
    ConsultaSonando = 1,
    ConsultaDecision = 2,
}
