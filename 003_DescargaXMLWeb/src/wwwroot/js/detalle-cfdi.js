// Ventana del detalle de un CFDI (_VentanaDetalleCfdi): un [data-detalle-cfdi="id"] pide
// data-url-detalle + "&id=" + id; un [data-detalle-url] trae su propia dirección. La respuesta
// (HTML) va al cuerpo de la ventana.
(function () {
    var ventana = document.getElementById('dx-detalle-cfdi');
    if (!ventana) return;
    var cuerpo = ventana.querySelector('[data-detalle-cuerpo]');
    var modal = bootstrap.Modal.getOrCreateInstance(ventana);

    function abrir(url) {
        cuerpo.innerHTML = '<p class="text-muted mb-0">Cargando…</p>';
        modal.show();
        fetch(url, { credentials: 'same-origin', headers: { 'X-Requested-With': 'XMLHttpRequest' } })
            .then(function (r) {
                if (!r.ok) throw new Error('http ' + r.status);
                return r.text();
            })
            .then(function (html) { cuerpo.innerHTML = html; })
            .catch(function () {
                cuerpo.innerHTML = '<div class="alert alert-danger mb-0">No se pudo cargar el detalle. Vuelve a intentarlo.</div>';
            });
    }

    document.addEventListener('click', function (e) {
        var boton = e.target.closest('[data-detalle-cfdi], [data-detalle-url]');
        if (!boton) return;
        e.preventDefault();
        var url = boton.getAttribute('data-detalle-url');
        if (!url) {
            var base = (document.body.dataset.base || '') + ventana.getAttribute('data-url-detalle');
            url = base + (base.indexOf('?') < 0 ? '?' : '&') + 'id=' + encodeURIComponent(boton.getAttribute('data-detalle-cfdi'));
        }
        abrir(url);
    });
})();
