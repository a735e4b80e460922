using System;
using DescargaXML.Core.Dominio;

namespace DescargaXML.Core.Facilidades
{
    /// <summary>
    /// Un "no me corresponde" que el contador deja por obligación y ejercicio.
    /// </summary>
    public class ExclusionObligacion
    {
        /// <summary>
        /// Primary key by EF Core convention.
        /// </summary>
        public int Id { get; set; }
        public int EmpresaId { get; set; }
        /// <summary>
        /// The null-forgiving initializer only quiets nullable warnings. The property stays null
        /// unless EF loads the company or code sets it.
        /// </summary>
        public Empresa Empresa { get; set; } = null!;

        /// <summary>Ejercicio de la decisión.</summary>
        public int Ejercicio { get; set; }

        /// <summary>Obligación de la pestaña Obligaciones que exime.</summary>
        public ObligacionEvaluada Obligacion { get; set; }

        /// <summary>Facilidad que la respalda, si la hay.</summary>
        public int? ReglaFacilidadId { get; set; }
        /// <summary>
        /// This is null whenever ReglaFacilidadId is null, meaning the exclusion rests on the
        /// accountant's decision alone. It is also null when the rule was not loaded.
        /// </summary>
        public ReglaFacilidad? Regla { get; set; }

        /// <summary>Nota del curador.</summary>
        public string? Nota { get; set; }

        /// <summary>Mes desde el que la exclusión quedó reactivada.</summary>
        public int? ReactivadaDesdeMes { get; set; }

        /// <summary>La reactivación la causó el tope de ingresos.</summary>
        public bool ReactivadaPorTope { get; set; }

        /// <summary>Usuario que quedó enterado del tope.</summary>
        public int? TopeEnteradoPorId { get; set; }

        /// <summary>Cuándo quedó enterado.</summary>
        public DateTime? TopeEnteradoUtc { get; set; }

        /// <summary>
        /// The creation fields are required, while the modification fields are nullable.
        /// </summary>
        public int CreadoPorId { get; set; }
        public DateTime CreadoUtc { get; set; }
        public int? ModificadoPorId { get; set; }
        public DateTime? ModificadoUtc { get; set; }
    }
}
