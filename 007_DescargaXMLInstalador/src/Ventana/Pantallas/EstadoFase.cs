/*
 * Three states, Pendiente, EnCurso and Hecha, with Pendiente as the default value.
 */
namespace DescargaXML.Instalador.Ventana.Pantallas;

public enum EstadoFase{Pendiente,EnCurso,Hecha}
