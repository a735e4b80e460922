namespace DescargaXML.Core.Facilidades
{
    /// <summary>Vínculo entre los dos vocabularios: la obligación evaluada y las
    /// banderas de obligaciones de una regla.</summary>
    public static class ObligacionesReglaExt
    {
        /// <summary>La bandera de <see cref="ObligacionesRegla"/> que cubre una evaluación; la
        /// Opinión del IMSS no tiene bandera.</summary>
        public static ObligacionesRegla Bandera(this ObligacionEvaluada o) => o switch
        {
            ObligacionEvaluada.Mensual => ObligacionesRegla.Mensual,
            ObligacionEvaluada.Diot => ObligacionesRegla.Diot,
            ObligacionEvaluada.Anual => ObligacionesRegla.Anual,
            ObligacionEvaluada.ContabilidadElectronica => ObligacionesRegla.ContabilidadElectronica,
            ObligacionEvaluada.OpinionImss => ObligacionesRegla.Ninguna,
            _ => throw new System.ArgumentOutOfRangeException(nameof(o)),
        };

        /// <summary>Si la regla compromete esa obligación.</summary>
        public static bool Incluye(this ObligacionesRegla r, ObligacionEvaluada o) =>
            (r & o.Bandera()) != 0;

        /// <summary>Nombre de la obligación que se ve en la pestaña.</summary>
        public static string Nombre(this ObligacionEvaluada o) => o switch
        {
            ObligacionEvaluada.Mensual => "Declaraciones mensuales",
            ObligacionEvaluada.Diot => "DIOT",
            ObligacionEvaluada.Anual => "Declaración anual",
            ObligacionEvaluada.ContabilidadElectronica => "Contabilidad electrónica",
            ObligacionEvaluada.OpinionImss => "Opinión del IMSS",
            _ => o.ToString(),
        };
    }
}
