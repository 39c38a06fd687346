// The page script that the BelreRex components call through GLOBAL.
window.GLOBAL = (() => {
    const dropdownRefs = {};
    let openDropdownId = null;
    let ollamaRef = null;

    function toast(kind, message, title) {
        let container = document.getElementById('toast-container');
        if (!container) {
            container = document.createElement('div');
            container.id = 'toast-container';
            document.body.appendChild(container);
        }
        const item = document.createElement('div');
        item.className = 'toast toast-' + kind;
        item.appendChild(document.createElement('strong')).textContent = title || '';
        item.appendChild(document.createElement('div')).textContent = message;
        item.onclick = () => item.remove();
        container.appendChild(item);
        setTimeout(() => item.remove(), 5000);
    }

    document.addEventListener('click', e => {
        // A click outside the open dropdown closes it.
        if (openDropdownId && dropdownRefs[openDropdownId] && !e.target.closest('#' + openDropdownId)) {
            dropdownRefs[openDropdownId].invokeMethodAsync('HandleOutsideClick', openDropdownId);
            openDropdownId = null;
        }
        // A version link in the download modal pulls that model.
        const link = e.target.closest('#ollama-import-modal [data-model]');
        if (link && ollamaRef) {
            e.preventDefault();
            ollamaRef.invokeMethodAsync('PullModelFromLink', link.dataset.model);
        }
    });

    // Enter sends the chat input's text; Shift+Enter starts a new line.
    document.addEventListener('keydown', e => {
        if (e.key === 'Enter' && !e.shiftKey && e.target.matches('.chat-input textarea')) {
            e.preventDefault();
            e.target.form.requestSubmit();
        }
    });

    return {
        toastrInterop: {
            info: (message, title) => toast('info', message, title),
            success: (message, title) => toast('success', message, title),
            error: (message, title) => toast('error', message, title)
        },
        SetDotnetReference: (id, ref) => { dropdownRefs[id] = ref; },
        RemoveDotnetReference: id => { delete dropdownRefs[id]; },
        SetOpenDropdownId: id => { openDropdownId = id; },
        SetOllamaRef: ref => { ollamaRef = ref; },
        HighlightAllPrism: () => { if (window.Prism) window.Prism.highlightAll(); }
    };
})();
