// Formularios del menú que se guardan sin recargar la página (las preferencias responden 204).
(function () {
    document.querySelectorAll('form[data-dx-sin-recarga]').forEach(function (form) {
        form.addEventListener('submit', function (e) {
            e.preventDefault();
            fetch(form.action, { method: 'POST', body: new FormData(form), credentials: 'same-origin' })
                .then(function (r) {
                    if (!r.ok) return;
                    if (form.hasAttribute('data-dx-encoger')) {
                        var campo = form.querySelector('input[name="encogido"]');
                        var encogido = campo.value === 'true';
                        document.body.classList.toggle('dx-menu-encogido', encogido);
                        campo.value = encogido ? 'false' : 'true';
                        form.querySelector('button').textContent = encogido ? 'Expandir el menú' : 'Encoger el menú';
                    } else {
                        var badge = document.querySelector('.dx-campana')?.parentElement.querySelector('.badge');
                        if (badge) badge.remove();
                    }
                });
        });
    });
})();

// Cajas de lista (_ListaFiltro): todas marcadas no envía nada (todas), ninguna envía "-" (ninguna).
(function () {
    document.addEventListener('submit', function (e) {
        e.target.querySelectorAll('[data-lista-filtro]').forEach(function (caja) {
            var opciones = caja.querySelectorAll('[data-lista-opcion]');
            if (!opciones.length) return;
            var marcadas = caja.querySelectorAll('[data-lista-opcion]:checked').length;
            var todas = marcadas === opciones.length;
            opciones.forEach(function (o) { o.disabled = todas; });
            caja.querySelector('[data-lista-ninguna]').disabled = marcadas !== 0;
        });
    }, true);
})();

// El botón de filtros recuerda si el usuario deja el panel oculto.
(function () {
    var token = document.querySelector('input[name="__RequestVerificationToken"]');
    document.querySelectorAll('[data-dx-plegable]').forEach(function (boton) {
        boton.addEventListener('click', function () {
            if (!token) return;
            var datos = new FormData();
            datos.append('__RequestVerificationToken', token.value);
            datos.append('ocultos', boton.getAttribute('aria-expanded') === 'true' ? 'true' : 'false');
            fetch((document.body.dataset.base || '') + '/Preferencias?handler=FiltrosOcultos',
                { method: 'POST', body: datos, credentials: 'same-origin' });
        });
    });
})();

// Botones con data-confirmacion: piden confirmar antes de enviar.
document.addEventListener('click', function (e) {
    var boton = e.target.closest && e.target.closest('[data-confirmacion]');
    if (boton && !window.confirm(boton.getAttribute('data-confirmacion'))) {
        e.preventDefault();
        e.stopPropagation();
    }
}, true);
