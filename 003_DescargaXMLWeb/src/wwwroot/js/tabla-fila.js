// Filas [data-fila-detalle="true"]: un clic (o Enter) en la fila, fuera de sus botones y ligas,
// hace lo mismo que el botón de detalle de la fila o, si no trae, que su primera liga.
(function () {
    var interactivos = 'a, button, input, select, textarea, label, summary, [data-bs-toggle]';

    function abrir(fila) {
        var destino = fila.querySelector('[data-detalle-cfdi], [data-detalle-url], [data-pend-atender]')
            || fila.querySelector('a[href]');
        if (destino) destino.click();
    }

    document.addEventListener('click', function (e) {
        var fila = e.target.closest('[data-fila-detalle="true"]');
        if (!fila || e.target.closest(interactivos)) return;
        if (window.getSelection && String(window.getSelection()).length > 0) return;
        abrir(fila);
    });

    document.addEventListener('keydown', function (e) {
        if (e.key !== 'Enter' && e.key !== ' ') return;
        var fila = e.target.closest && e.target.closest('[data-fila-detalle="true"]');
        if (!fila || e.target !== fila) return;
        e.preventDefault();
        abrir(fila);
    });
})();
