// Alta del segundo factor: copiar la clave o los códigos de recuperación, e imprimir estos.
(function () {
    document.querySelectorAll('[data-copiar]').forEach(function (boton) {
        boton.addEventListener('click', function () {
            var origen = document.querySelector(boton.getAttribute('data-copiar'));
            if (!origen || !navigator.clipboard) return;
            var texto = Array.prototype.map.call(origen.querySelectorAll('li'), function (li) { return li.textContent.trim(); }).join('\n')
                || origen.textContent.trim();
            navigator.clipboard.writeText(texto).then(function () {
                var antes = boton.textContent;
                boton.textContent = 'Copiado';
                setTimeout(function () { boton.textContent = antes; }, 1500);
            });
        });
    });
    document.querySelectorAll('[data-imprimir]').forEach(function (boton) {
        boton.addEventListener('click', function () { window.print(); });
    });
    // El código se escribe con o sin espacio: se quitan antes de enviarlo.
    var codigo = document.querySelector('input[name="Codigo"]');
    if (codigo && codigo.form) {
        codigo.form.addEventListener('submit', function () { codigo.value = codigo.value.replace(/\s+/g, ''); });
    }
})();
