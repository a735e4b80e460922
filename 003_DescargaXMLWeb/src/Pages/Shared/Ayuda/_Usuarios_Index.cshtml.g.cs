#pragma warning disable 1591

namespace DescargaXML.Web.Pages.Shared.Ayuda
{
    #line default
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    #nullable restore
    #line (1,2)-(1,87) "/Pages/Shared/Ayuda/_Usuarios_Index.cshtml"
using Microsoft.AspNetCore.Mvc.TagHelpers;

    #line default
    #line hidden
    #line (2,2)-(2,81) "/Pages/Shared/Ayuda/_Usuarios_Index.cshtml"
using Microsoft.AspNetCore.Mvc.ViewFeatures;

    #line default
    #line hidden
#nullable disable
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Shared/Ayuda/_Usuarios_Index.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Shared_Ayuda__Usuarios_Index : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("<p>Aquí das de alta a las personas que entran a Control Agent, defines su rol" +
" y las agrupas en equipos. Solo administradores. Lo que cada quien ve y a quién" +
" le llegan los pendientes depende del rol, del equipo y de las asignaciones por " +
"empresa.</p>\r\n\r\n<h3 class=\"h6\">Qué ve cada rol</h3>\r\n<ul>\r\n    <li><strong>Admini" +
"strador:</strong> todas las empresas. Es el único que entra a Usuarios, Empresas" +
" y Configuración, y puede asignar a cualquier usuario activo. Recibe en su resu" +
"men por correo los pendientes sin responsable.</li>\r\n    <li><strong>Superviso" +
"r:</strong> las empresas donde es responsable o apoyo él o cualquier persona de " +
"su equipo. Puede asignar solo a sí mismo y a su equipo, y recibe en su resumen p" +
"or correo lo vencido o de severidad alta de su equipo.</li>\r\n    <li><strong>Con" +
"tador:</strong> solo las empresas donde es responsable o apoyo. No entra a Asign" +
"ación y en Despacho abre en «Mis pendientes».</li>\r\n    <li>Una persona sin empr" +
"esas asignadas no ve ninguna, aunque tenga cuenta; por eso un alta nu");
            WriteLiteral("eva también necesita su asignación.</li>\r\n</ul>\r\n\r\n<h3 class=\"h6\">Usuarios" +
"</h3>\r\n<ul>\r\n    <li><strong>Alta:</strong> el usuario (3 a 100 caracteres, sin espacio" +
"s, solo letras sin acento, números, punto, guion, guion bajo y @) y la contrase" +
"ña (mínimo 8) son para entrar; nombre y apellidos son obligatorios. El correo no" +
" puede repetirse. Sin correo, la persona no recibe avisos (la lista lo marca «Si" +
"n correo»).</li>\r\n    <li><strong>Cambiar y restablecer contraseñas:</strong> cada" +
" persona cambia la suya desde su cuenta (Mi cuenta), y al hacerlo se cierran sus" +
" otras sesiones abiertas. Un administrador también puede restablecer la contrase" +
"ña de otro usuario que la olvidó: lo haces en la sección «Restablecer contraseña»" +
" de la edición del usuario. El usuario tendrá que volver a iniciar sesión con la" +
" nueva.</li>\r\n    <li><strong>Protegido:</strong> es el usuario inicial; siempre e" +
"s administrador y no se puede eliminar. Tampoco puedes eliminarte a ti mismo, y");
            WriteLiteral(" siempre debe quedar al menos un administrador activo.</li>\r\n    <li><strong>Elimin" +
"ar a alguien con carga</strong> te pide el destino de lo que tiene: sus empresa" +
"s (como responsable) pasan a la persona que elijas; si supervisa un equipo, debe" +
"s nombrar a otro supervisor que no lleve otro equipo; sus apoyos en empresas se " +
"quitan; y sus pendientes abiertos pasan a quien elijas si esa persona ve la empr" +
"esa, o, si no (o si no eliges a nadie), al responsable de la empresa. Los pendie" +
"ntes cerrados dejan de tener responsable. La baja es definitiva y esa persona ya" +
" no puede entrar.</li>\r\n</ul>\r\n\r\n<h3 class=\"h6\">Equipos</h3>\r\n<ul>\r\n    <li>Un eq" +
"uipo tiene <strong>un supervisor</strong> (usuario con rol Supervisor, que además" +
" es miembro) y sus miembros. Cada persona está en un solo equipo, y un superviso" +
"r solo puede supervisar uno.</li>\r\n    <li>Para cambiar el rol de quien superv" +
"isa un equipo, o ponerlo en otro equipo, primero cambia el supervisor del equip" +
"o.</li>\r\n    <li>Eliminar un equipo deja a sus miembros «Sin equipo»; no borra usu" +
"arios ni asignaciones, pero el supervisor solo conserva las empresas suyas, porq" +
"ue deja de ver las de las personas que ya no son de su equipo.</li>\r\n    <li>El" +
" equipo también sirve para filtrar el reporte de horas y la pantalla de Asignaci" +
"ón.</li>\r\n</ul>\r\n");
        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IHtmlHelper<dynamic> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
