using System;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Facilidades
{
    /// <summary>
    /// La facilidad aplicable en un ejercicio: qué obligaciones compromete, si hay tope y
    /// cómo se reactiva.
    /// </summary>
    public class ReglaFacilidad
    {
        /// <summary>
        /// By EF Core convention, a property named Id is the primary key, and
        /// ExclusionObligacion.ReglaFacilidadId points to it. This number belongs to one database.
        /// Code that must find a rule across databases or in seed data should match on Clave.
        /// </summary>
        public int Id { get; set; }

        /// <summary>Clave estable del renglón.</summary>
        public string Clave { get; set; } = "";

        /// <summary>Nombre de la fracción, texto del curador.</summary>
        public string Nombre { get; set; } = "";

        /// <summary>Ejercicio al que aplica.</summary>
        public int Ejercicio { get; set; }

        /// <summary>Sujeto que califica.</summary>
        public PersonaRegla Persona { get; set; }

        /// <summary>Las obligaciones que la facilidad exime.</summary>
        public ObligacionesRegla Obligaciones { get; set; }

        /// <summary>Tope en pesos; null donde no aplica.</summary>
        public decimal? Tope { get; set; }

        /// <summary>Sobre qué suma mide el SAT el tope.</summary>
        public BaseTope BaseTope { get; set; }

        /// <summary>Cómo se rompe la facilidad al rebasar el tope.</summary>
        public ReactivacionTope Reactivacion { get; set; }

        /// <summary>El curador que fijó el tope (null en semilla).</summary>
        public int? ModificadoPorId { get; set; }

        /// <summary>Cuándo lo fijó (null en semilla).</summary>
        public DateTime? ModificadoUtc { get; set; }

        /// <summary>Las facilidades se pueden retirar para la evaluación de un ejercicio.</summary>
        public bool Activa { get; set; } = true;
    }
}
