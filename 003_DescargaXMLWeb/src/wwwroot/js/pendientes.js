// Despacho: la ventana Atender (_Atender), la selección para la barra en lote (_BarraMasiva), el
// arrastre entre columnas, la edición de horas, la recarga mientras se actualiza y el alcance
// ("mis pendientes" o "todos") que el usuario eligió la última vez.
(function () {
    var ventana = document.getElementById('pend-atender');
    var modal = ventana ? bootstrap.Modal.getOrCreateInstance(ventana) : null;

    function dato(origen, nombre) {
        return origen.getAttribute('data-pend-' + nombre) || '';
    }

    function cargar(contenedor, pendienteId) {
        var url = contenedor.getAttribute('data-pend-url');
        contenedor.innerHTML = '<p class="small text-muted mb-0">Cargando…</p>';
        fetch(url + (url.indexOf('?') < 0 ? '?' : '&') + 'pendienteId=' + encodeURIComponent(pendienteId),
            { credentials: 'same-origin', headers: { 'X-Requested-With': 'XMLHttpRequest' } })
            .then(function (r) {
                if (!r.ok) throw new Error('http ' + r.status);
                return r.text();
            })
            .then(function (html) { contenedor.innerHTML = html; })
            .catch(function () { contenedor.innerHTML = '<p class="small text-danger mb-0">No se pudo cargar.</p>'; });
    }

    // Copia los data-pend-* del pendiente a la ventana y la abre; accion preelige la acción.
    function atender(origen, accion) {
        if (!modal || !origen) return;
        ventana.querySelectorAll('[data-pend-campo]').forEach(function (el) {
            el.textContent = dato(origen, el.getAttribute('data-pend-campo'));
        });
        ventana.querySelectorAll('[data-pend-valor]').forEach(function (el) {
            el.value = dato(origen, el.getAttribute('data-pend-valor'));
        });
        var enlace = ventana.querySelector('[data-pend-campo-enlace]');
        if (enlace) {
            var destino = dato(origen, 'enlace');
            enlace.hidden = !destino;
            if (destino) enlace.setAttribute('href', destino); else enlace.removeAttribute('href');
        }
        ventana.querySelectorAll('[data-pend-solo-manual]').forEach(function (el) {
            el.hidden = dato(origen, 'manual') !== 'true';
        });
        var selectAccion = ventana.querySelector('select[name="accion"]');
        if (selectAccion && accion) selectAccion.value = accion;
        var id = dato(origen, 'id');
        ventana.querySelectorAll('[data-pend-url]').forEach(function (c) { cargar(c, id); });
        modal.show();
    }

    document.addEventListener('click', function (e) {
        var boton = e.target.closest('[data-pend-atender]');
        if (boton) {
            e.preventDefault();
            atender(boton.closest('[data-pend-id]'));
            return;
        }

        // Editar una captura de horas: sus datos pasan a los campos de captura de la ventana.
        var editar = e.target.closest('[data-hora-editar]');
        if (editar) {
            var raiz = editar.closest('form') || ventana || document;
            var poner = function (nombre, valor) {
                var campo = raiz.querySelector('[name="' + nombre + '"]') || document.querySelector('[name="' + nombre + '"]');
                if (campo) campo.value = valor || '';
            };
            poner('horaEditarId', editar.getAttribute('data-hora-id'));
            poner('horaFecha', editar.getAttribute('data-hora-fecha'));
            poner('horaHoras', editar.getAttribute('data-hora-horas'));
            poner('horaNota', editar.getAttribute('data-hora-nota'));
            var foco = raiz.querySelector('[name="horaHoras"]');
            if (foco) foco.focus();
            return;
        }

        // El alcance elegido se recuerda para la próxima vez.
        var alcance = e.target.closest('[data-pend-alcance-op]');
        if (alcance) {
            try { localStorage.setItem('dx-pend-alcance', alcance.getAttribute('data-pend-alcance-op')); } catch (x) { }
        }
    });

    // Selección para la barra en lote, con su tope.
    var barra = document.getElementById('pend-masivo');
    if (barra) {
        var maximo = parseInt(barra.getAttribute('data-pend-maximo'), 10) || 0;
        var texto = barra.querySelector('[data-pend-seleccion]');
        var enviar = barra.querySelector('button[type="submit"]');
        var actualizar = function () {
            var marcadas = document.querySelectorAll('[data-pend-sel]:checked');
            var n = marcadas.length;
            if (texto) texto.textContent = n === 0 ? 'Elige pendientes de la lista' : n + ' elegido(s)';
            if (enviar) enviar.disabled = n === 0 || (maximo > 0 && n > maximo);
            // Las casillas fuera de la lista (tarjetas) se llevan al formulario al enviarlo.
            barra.querySelectorAll('input[data-pend-copia]').forEach(function (c) { c.remove(); });
            marcadas.forEach(function (c) {
                if (c.form === barra) return;
                var copia = document.createElement('input');
                copia.type = 'hidden';
                copia.name = 'seleccion';
                copia.value = c.value || (c.closest('[data-pend-id]') ? c.closest('[data-pend-id]').getAttribute('data-pend-id') : '');
                copia.setAttribute('data-pend-copia', '');
                barra.appendChild(copia);
            });
        };
        document.addEventListener('change', function (e) {
            if (e.target.matches('[data-pend-sel]')) actualizar();
        });
        actualizar();
    }

    // Arrastrar una tarjeta a otra columna abre Atender con la acción de esa columna.
    var accionDeColumna = { Pospuesto: 'Posponer', Resuelto: 'Resolver', PorAtender: 'Reabrir' };
    var arrastrada = null;
    document.addEventListener('dragstart', function (e) {
        arrastrada = e.target.closest && e.target.closest('[data-pend-origen]');
        if (arrastrada && e.dataTransfer) e.dataTransfer.setData('text/plain', dato(arrastrada, 'id'));
    });
    document.querySelectorAll('[data-pend-columna]').forEach(function (columna) {
        columna.addEventListener('dragover', function (e) { if (arrastrada) e.preventDefault(); });
        columna.addEventListener('drop', function (e) {
            if (!arrastrada) return;
            e.preventDefault();
            var destino = columna.getAttribute('data-pend-columna');
            var tarjeta = arrastrada;
            arrastrada = null;
            if (destino === tarjeta.getAttribute('data-pend-origen') || !accionDeColumna[destino]) return;
            atender(tarjeta, accionDeColumna[destino]);
        });
    });

    // Un pendiente pedido por la dirección (?Atender=id) se abre al cargar.
    var abrir = document.querySelector('[data-pend-abrir]');
    if (abrir) {
        var objetivo = document.querySelector('[data-pend-id="' + abrir.getAttribute('data-pend-abrir') + '"]');
        if (objetivo) atender(objetivo);
    }

    // Mientras se actualizan los pendientes, la página se recarga sola (si no hay una ventana abierta).
    var recargar = document.querySelector('[data-pend-recargar]');
    if (recargar) {
        setTimeout(function () {
            if (!document.querySelector('.modal.show')) location.reload();
        }, parseInt(recargar.getAttribute('data-pend-recargar'), 10) || 20000);
    }

    // Sin alcance explícito en la dirección, se vuelve al que el usuario eligió la última vez.
    var grupo = document.querySelector('[data-pend-alcance]');
    if (grupo && grupo.getAttribute('data-pend-alcance-explicito') !== 'true') {
        var guardado = null;
        try { guardado = localStorage.getItem('dx-pend-alcance'); } catch (x) { }
        if (guardado && guardado !== grupo.getAttribute('data-pend-alcance')) {
            var liga = grupo.querySelector('[data-pend-alcance-op="' + guardado + '"]');
            if (liga) location.replace(liga.href);
        }
    }
})();
