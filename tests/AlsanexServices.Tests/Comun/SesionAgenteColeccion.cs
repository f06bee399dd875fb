namespace AlsanexServices.Tests.Orquestacion;

/// <summary>
/// Las pruebas que ponen el token de <c>SesionAgente</c> (estático) no corren a la vez que
/// ninguna otra.
/// </summary>
[CollectionDefinition("Token del agente", DisableParallelization = true)]
public sealed class SesionAgenteColeccion;
