/*
 * Gives one part of a partial EF Core migration class an explicit, empty parameterless
 * constructor.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DescargaXML.Core.Datos;
using Microsoft.EntityFrameworkCore;

namespace DescargaXML.Core.Migrations
{
    public partial class AgregarVisorSat : Migration
    {
        /// <summary>
        /// No other part of this partial class may declare another parameterless constructor.
        /// </summary>
        public AgregarVisorSat()
        { }
    }
}
