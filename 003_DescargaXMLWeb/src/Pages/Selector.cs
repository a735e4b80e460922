/*
 * Records that feed the table selector. SelectorVistaModel carries the catalog, visible and
 * available columns, and return URLs, with optional sort data and a separate reset return URL.
 * OrdenSelectorModel carries the sort key, direction, saved flag, columns and an optional URL
 * function.
 */
using DescargaXML.Web.Pages;
using System;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.Extensions.Logging;

namespace DescargaXML.Web.Pages;

public sealed record SelectorVistaModel(
    CatalogoTabla Catalogo,
    ColumnasVisibles Visibles,
    IReadOnlyList<string> Disponibles,
    string VolverA,
    OrdenSelectorModel? Orden = null,
    string? VolverARestablecer = null);

public sealed record OrdenSelectorModel(
    string Clave,
    bool Desc,
    bool Guardado,
    IReadOnlyList<ColumnaTabla> Columnas,
    Func<string, bool, string>? Url);
