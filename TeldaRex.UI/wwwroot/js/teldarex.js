// The page functions 003's components call through IJSRuntime ("teldaRex.*"), plus the file
// pick/open helpers a browser-hosted IAppPlatform uses. Choices are kept in localStorage and
// applied as data-* attributes (and --zoom / --safe-* variables) on the root element.
window.teldaRex = (() => {
    const root = document.documentElement;
    const load = key => localStorage.getItem(key);
    const save = (key, value) => value ? localStorage.setItem(key, value) : localStorage.removeItem(key);
    const mark = (name, value) => value ? root.setAttribute('data-' + name, value) : root.removeAttribute('data-' + name);
    const zoom = size => size ? root.style.setProperty('--zoom', size / 100) : root.style.removeProperty('--zoom');
    const layout = {};
    const ready = el => el && el.__teldaRex !== true && (el.__teldaRex = true);

    const api = {
        load, save,
        reload: () => location.reload(),

        initTheme() {
            mark('theme', load('ww-theme'));
            mark('look', load('ww-look'));
            for (const kind of ['accent', 'corners', 'paper']) mark(kind, load('ww-' + kind));
            mark('rail', load('ww-rail'));
            zoom(load('ww-size'));
            const theme = load('ww-theme');
            return theme ? theme === 'dark' : matchMedia('(prefers-color-scheme: dark)').matches;
        },
        setTheme(theme) { save('ww-theme', theme); mark('theme', theme); },
        getLook: () => load('ww-look') || 'aurora',
        setLook(look) { save('ww-look', look); mark('look', look); },
        getSize: () => load('ww-size') || '',
        setSize(size) { save('ww-size', size); zoom(size); },
        setAppearance(kind, value) { save('ww-' + kind, value); mark(kind, value); },
        setIntro(on) { save('ww-intro', on ? '' : 'off'); },
        endIntro() { document.querySelectorAll('.app-splash').forEach(el => el.remove()); root.setAttribute('data-first-screen', ''); },
        toggleRail() { const shut = load('ww-rail') ? '' : 'collapsed'; save('ww-rail', shut); mark('rail', shut); },

        setSafeArea(top, bottom) {
            root.style.setProperty('--safe-top', top + 'px');
            root.style.setProperty('--safe-bottom', bottom + 'px');
        },
        revealTab(selector) { document.querySelector(selector)?.scrollIntoView({ block: 'nearest', inline: 'center' }); },
        isPhone: () => matchMedia('(max-width: 760px)').matches,
        hasOpenDialog: () => !!document.querySelector('.modal[role=dialog], [role=dialog][aria-modal=true]'),

        // The layout is rebuilt after a sign-out and sign-in: the listeners are added once and
        // call whichever layout is current.
        initPullToRefresh(ref) {
            const first = !layout.pull;
            layout.pull = ref;
            if (!first) return;
            let startY = null;
            addEventListener('touchstart', e => { startY = scrollY === 0 ? e.touches[0].clientY : null; }, { passive: true });
            addEventListener('touchend', e => {
                if (startY !== null && e.changedTouches[0].clientY - startY > 80) layout.pull.invokeMethodAsync('OnPullRefresh');
                startY = null;
            }, { passive: true });
        },
        initShortcuts(ref) {
            const first = !layout.keys;
            layout.keys = ref;
            if (!first) return;
            addEventListener('keydown', e => {
                if (!(e.ctrlKey || e.metaKey) || e.altKey) return;
                const key = e.key.toLowerCase();
                if (key === 'n') { e.preventDefault(); layout.keys.invokeMethodAsync('OnAddShortcut'); }
                else if (key === '/') { e.preventDefault(); layout.keys.invokeMethodAsync('OnAssistantShortcut'); }
            });
        },

        initAssistantInput(textarea) {
            if (!ready(textarea)) return;
            const grow = () => { textarea.style.height = 'auto'; textarea.style.height = textarea.scrollHeight + 'px'; };
            textarea.addEventListener('input', grow);
            textarea.addEventListener('keydown', e => {
                if (e.key === 'Enter' && !e.shiftKey && !e.isComposing) { e.preventDefault(); textarea.form?.requestSubmit(); }
            });
            grow();
        },
        scrollToEnd(el) { if (el) el.scrollTop = el.scrollHeight; },

        // Resolves with the chosen files (none when the picker is dismissed), each readable once
        // from .NET as a stream.
        pickFiles(accept, multiple) {
            return new Promise(resolve => {
                const input = Object.assign(document.createElement('input'), { type: 'file', accept, multiple });
                input.style.display = 'none';
                const done = files => {
                    input.remove();
                    resolve(files.map(f => ({ name: f.name, type: f.type || 'application/octet-stream', data: DotNet.createJSStreamReference(f) })));
                };
                input.addEventListener('change', () => done([...input.files]));
                input.addEventListener('cancel', () => done([]));
                document.body.appendChild(input);
                input.click();
            });
        },
        openFile(url) { window.open(url, '_blank'); },
    };
    return api;
})();
