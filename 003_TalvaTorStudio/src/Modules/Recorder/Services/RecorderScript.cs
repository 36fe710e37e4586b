namespace TalvaTor.Studio.Modules.Recorder.Services;

/// <summary>
/// Auto-capture and command panel script injected into the recorded page.
/// Captura eventos do usuário e os emite no console do browser como
/// "[norderen-event]{...}".
///
/// Design principles:
/// 1. klog() dispara diretamente via console.log.
/// 2. Event handlers diretos — sem queue mechanism.
/// 3. Anti-duplicate guard: __norderen_initialized
/// </summary>
internal static class RecorderScript
{
    /// <summary>
    /// The whole script is one self-invoking function guarded by window.__norderen_initialized, so
    /// injecting it again into the same document returns at once. Every listener and history
    /// wrapper is attached once per document. A new document, including each iframe, gets its own
    /// copy and state.
    /// </summary>
    public const string InjectionScript = """
(function() {
    if (window.__norderen_initialized) return;
    window.__norderen_initialized = true;

    function _saveSteps() {
        try { sessionStorage.setItem('__norderen_steps', JSON.stringify(window.__kp_steps_buf)); } catch(e) {}
    }

    // Detecta iframe — computa seletor uma vez por frame
    const _frameLocator = (function() {
        if (window === window.top) return null;
        try {
            const fe = window.frameElement;
            if (!fe) return null;
            if (fe.id)   return '#' + fe.id;
            if (fe.name) return 'iframe[name="' + fe.name + '"]';
            if (fe.src)  return 'iframe[src*="' + fe.src.split('/').pop().split('?')[0] + '"]';
            return 'iframe';
        } catch(e) { return null; }
    })();

    const _valueBuffer = new WeakMap();
    let _focusedEl = null;
    let _focusedInitialValue = '';

    // Smart hover: only emits a hover if the hovered element is an ancestor/parent
    // of the clicked element within 2s — captures navigation menus without "noise"
    let _pendingHover = null;
    let _pendingHoverTimer = null;

    function _isHoverRelated(hoverEl, clickEl) {
        if (hoverEl === clickEl) return false;
        if (hoverEl.contains(clickEl)) return true;
        // common pattern: <li><a>Menu</a><ul><li><a>Item</a></li></ul></li>
        const p = hoverEl.parentElement;
        if (p && p.contains(clickEl)) return true;
        const gp = p && p.parentElement;
        if (gp && gp.contains(clickEl)) return true;
        return false;
    }

    document.addEventListener('mouseenter', function(e) {
        if (!window.__norderen_auto_capture) return;
        const el = e.target;
        if (!el || !el.tagName) return;
        if (el.id === '__kp_host') return;
        const tag = el.tagName.toLowerCase();
        if (['html','body','script','style','input','textarea','select'].includes(tag)) return;
        // Don't overwrite if we're already inside the pending hover (entering the submenu)
        if (_pendingHover && _pendingHover.el.contains(el)) return;
        if (_pendingHoverTimer) clearTimeout(_pendingHoverTimer);
        _pendingHover = { el, info: getInfo(el), timestamp: Date.now() };
        _pendingHoverTimer = setTimeout(function() { _pendingHover = null; _pendingHoverTimer = null; }, 3000);
    }, true);

    function _emitPendingHover(clickEl) {
        if (_pendingHover && _isHoverRelated(_pendingHover.el, clickEl)) {
            klog({ type: 'hover', url: window.location.href, title: document.title, timestamp: _pendingHover.timestamp, element: _pendingHover.info });
        }
        _pendingHover = null;
        if (_pendingHoverTimer) { clearTimeout(_pendingHoverTimer); _pendingHoverTimer = null; }
    }

    function escapeAttr(str) {
        return (str || '').replace(/\\/g, '\\\\').replace(/"/g, '\\"');
    }

    function getXPath(el) {
        try {
            if (el.id) return '//*[@id="' + el.id + '"]';
            const parts = [];
            let cur = el;
            while (cur && cur.nodeType === 1) {
                const tag = cur.tagName.toLowerCase();
                let idx = 1, hasSib = false;
                let prev = cur.previousElementSibling;
                while (prev) { if (prev.tagName === cur.tagName) idx++; prev = prev.previousElementSibling; }
                let next = cur.nextElementSibling;
                while (next) { if (next.tagName === cur.tagName) { hasSib = true; break; } next = next.nextElementSibling; }
                parts.unshift((idx > 1 || hasSib) ? tag + '[' + idx + ']' : tag);
                cur = cur.parentElement;
            }
            return '/' + parts.join('/');
        } catch(e) { return ''; }
    }

    function getLabelText(el) {
        try {
            if (el.id) {
                const lbl = document.querySelector('label[for="' + el.id + '"]');
                if (lbl) return lbl.textContent.trim();
            }
            const parent = el.closest('label');
            if (parent) {
                const text = Array.from(parent.childNodes)
                    .filter(n => n.nodeType === 3).map(n => n.textContent.trim())
                    .filter(t => t).join(' ').trim();
                if (text) return text;
            }
            const labelledBy = el.getAttribute('aria-labelledby');
            if (labelledBy) {
                const lbl = document.getElementById(labelledBy);
                if (lbl) return lbl.textContent.trim();
            }
            if (el.getAttribute('aria-label')) return el.getAttribute('aria-label');
            if (el.placeholder) return el.placeholder;
            if (el.title) return el.title;
        } catch(e) {}
        return null;
    }

    function getAttribs(el) {
        const all = {}, counts = {};
        try {
            for (const attr of el.attributes) {
                if (!attr.name || attr.value.length > 400) continue;
                all[attr.name] = attr.value;
                try {
                    counts[attr.name] = document.querySelectorAll('[' + attr.name + '="' + escapeAttr(attr.value) + '"]').length;
                } catch(e) { counts[attr.name] = -1; }
                if (attr.name === 'class') {
                    const classes = (attr.value || '').trim().split(/\s+/).filter(Boolean);
                    if (classes.length > 1) {
                        for (const cls of classes) {
                            all['_cls_' + cls] = cls;
                            try {
                                const esc = cls.replace(/([!"#$%&'()*+,.\/:;<=>?@[\\\]^`{|}~])/g, '\\$1');
                                counts['_cls_' + cls] = document.querySelectorAll('.' + esc).length;
                            } catch(e) { counts['_cls_' + cls] = -1; }
                        }
                    }
                }
            }
            counts['_tag'] = document.querySelectorAll(el.tagName).length;
            const txt = (el.innerText || '').trim().substring(0, 100);
            if (txt) {
                all['_innerText'] = txt;
                try {
                    const sameTag = document.querySelectorAll(el.tagName);
                    let txtCount = 0;
                    for (const t of sameTag) {
                        if ((t.innerText || '').trim().substring(0, 100) === txt) txtCount++;
                    }
                    counts['_innerText'] = txtCount;
                } catch(e) { counts['_innerText'] = -1; }
            }
        } catch(e) {}
        return { all, counts };
    }

    function getInfo(el) {
        const { all, counts } = getAttribs(el);
        let bounding = null;
        try {
            const r = el.getBoundingClientRect();
            bounding = { x: Math.round(r.left), y: Math.round(r.top), w: Math.round(r.width), h: Math.round(r.height) };
        } catch(e) {}
        return {
            tag: el.tagName ? el.tagName.toLowerCase() : '',
            type: el.type || null,
            id: el.id || null,
            name: el.name || null,
            placeholder: el.placeholder || null,
            aria_label: el.getAttribute ? el.getAttribute('aria-label') : null,
            label_text: getLabelText(el),
            role: el.getAttribute ? el.getAttribute('role') : null,
            text: (el.innerText || '').trim().substring(0, 150),
            xpath: getXPath(el),
            all_attributes: all,
            match_counts: counts,
            bounding: bounding
        };
    }

    function klog(data) {
        if (_frameLocator) data.frame_locator = _frameLocator;
        try { console.log('[norderen-event]' + JSON.stringify(data)); } catch(e) {}
        // Updates the local panel immediately — without depending on the C# → EvaluateAsync round-trip
        try {
            if (window.__kp_steps_buf && data.type !== 'delete_step') {
                const _sid = data.timestamp || Date.now();
                if (!window.__kp_steps_buf.some(function(x) { return x.step_id === _sid; })) {
                    const _ei = data.element || null;
                    const _lbl = _ei ? (_ei.label_text || _ei.placeholder || _ei.aria_label || (_ei.text||'').substring(0,25) || null) : null;
                    let _sel = null;
                    if (_ei) {
                        if (_ei.id && _ei.match_counts && _ei.match_counts['id'] === 1)
                            _sel = '[id="' + (_ei.id||'').replace(/\\/g,'\\\\').replace(/"/g,'\\"') + '"]';
                        else if (_ei.xpath)
                            _sel = 'xpath=' + _ei.xpath;
                    }
                    window.__kp_steps_buf.push({
                        step_id: _sid, type: data.type, label: _lbl,
                        value: data.value || null, url: data.url || null,
                        key: data.key || null, scroll_y: data.scrollY || null,
                        selector: _sel
                    });
                    _saveSteps();
                    if (window.__kp_render_workflow) window.__kp_render_workflow();
                }
            }
        } catch(e2) {}
    }

    document.addEventListener('focusin', function(e) {
        if (!window.__norderen_auto_capture) return;
        const el = e.target;
        if (el.tagName !== 'INPUT' && el.tagName !== 'TEXTAREA') return;
        const ft = (el.type || '').toLowerCase();
        if (['submit','button','reset','checkbox','radio','file'].includes(ft)) return;
        _focusedEl = el;
        _focusedInitialValue = el.value || '';
        _valueBuffer.set(el, el.value || '');
    }, true);

    document.addEventListener('input', function(e) {
        if (!window.__norderen_auto_capture) return;
        const el = e.target;
        if (el === _focusedEl) _valueBuffer.set(el, el.value || '');
    }, true);

    function flushTypedValue(el) {
        if (!el) return false;
        const val = _valueBuffer.get(el) || el.value || '';
        if (val === _focusedInitialValue) return false;
        klog({
            type: 'type',
            url: window.location.href,
            title: document.title,
            timestamp: Date.now(),
            element: getInfo(el),
            value: el.type === 'password' ? '***PASSWORD***' : val,
            is_password: el.type === 'password'
        });
        _focusedInitialValue = val; // avoids a duplicate if focusout fires later
        return true;
    }

    document.addEventListener('focusout', function(e) {
        if (!window.__norderen_auto_capture) return;
        const el = e.target;
        if (el !== _focusedEl) return;
        flushTypedValue(el);
        _focusedEl = null;
    }, true);

    // Action keys and Ctrl combos — captured even during navigation
    const _ACTION_KEYS = new Set([
        'Enter','Tab','Escape',
        'F1','F2','F3','F4','F5','F6','F7','F8','F9','F10','F11','F12',
        'PageUp','PageDown','Home','End','Delete'
    ]);

    document.addEventListener('keydown', function(e) {
        if (!window.__norderen_auto_capture) return;
        if (e.target && e.target.id === '__kp_host') return;
        const isAction  = _ACTION_KEYS.has(e.key);
        const isCtrl    = (e.ctrlKey || e.metaKey) && e.key.length === 1;
        if (!isAction && !isCtrl) return;

        // If the user was typing and pressed Enter, ensure the type event fires
        // before the possible navigation (race condition)
        if (e.key === 'Enter' && _focusedEl) {
            flushTypedValue(_focusedEl);
        }

        const el = document.activeElement;
        const combo = (e.ctrlKey || e.metaKey ? 'Ctrl+' : '') +
                      (e.shiftKey ? 'Shift+' : '') + e.key;
        klog({
            type: 'key',
            key: combo,
            url: window.location.href,
            title: document.title,
            timestamp: Date.now(),
            element: (el && el !== document.body) ? getInfo(el) : null
        });
    }, true);

    document.addEventListener('click', function(e) {
        const el = e.target;
        if (!el || !el.tagName) return;
        if (el.id === '__kp_host') return;

        if (e.altKey) {
            e.preventDefault();
            e.stopPropagation();
            const _armed = window.__kp_armed;
            if (_armed === 'select_option') {
                const _opts = [];
                const _srcEl = el.tagName === 'SELECT' ? el : (el.querySelector && el.querySelector('select'));
                if (_srcEl && _srcEl.tagName === 'SELECT') {
                    for (var _oi = 0; _oi < _srcEl.options.length; _oi++) {
                        _opts.push({ index: _oi, text: (_srcEl.options[_oi].text || '').trim(), value: _srcEl.options[_oi].value });
                    }
                }
                if (window.__kp_show_options) window.__kp_show_options(_opts, getInfo(el));
                _pendingHover = null;
                if (_pendingHoverTimer) { clearTimeout(_pendingHoverTimer); _pendingHoverTimer = null; }
                return;
            } else if (_armed && _armed !== 'navigate') {
                const _tblEl = (_armed === 'extract_table' && el.closest) ? (el.closest('table') || el) : el;
                const _target = _armed === 'extract_table' ? _tblEl : el;
                const _evt = {
                    type: _armed,
                    url: window.location.href,
                    title: document.title,
                    timestamp: Date.now(),
                    element: getInfo(_target)
                };
                if (_frameLocator) _evt.frame_locator = _frameLocator;
                if (_armed === 'extract_table') {
                    _evt.variable_name = 'table';
                    let _ths = _tblEl.querySelectorAll('thead th,thead td');
                    if (!_ths.length) _ths = _tblEl.querySelectorAll('tr:first-child th,tr:first-child td');
                    const _hdrs = Array.from(_ths).map(function(h) { return (h.innerText||'').trim(); }).filter(Boolean);
                    if (_hdrs.length) _evt.table_headers = _hdrs;
                }
                if (_armed === 'extract') _evt.variable_name = 'extracted_value';
                if (_armed === 'type') {
                    const _inp = window.__kp_armed_input;
                    const _val = _inp ? _inp.value.trim() : '';
                    if (!_val) { _pendingHover = null; if (_pendingHoverTimer) { clearTimeout(_pendingHoverTimer); _pendingHoverTimer = null; } return; }
                    _evt.value = _val;
                }
                klog(_evt);
                window.__kp_armed = null;
                window.__kp_disarm && window.__kp_disarm();
            } else if (!_armed) {
                _emitPendingHover(el);
                klog({ type: 'click', url: window.location.href, title: document.title, timestamp: Date.now(), element: getInfo(el) });
            }
            _pendingHover = null;
            if (_pendingHoverTimer) { clearTimeout(_pendingHoverTimer); _pendingHoverTimer = null; }
            return;
        }

        if (!window.__norderen_auto_capture) return;
        const tag = el.tagName.toLowerCase();
        const t = (el.type || '').toLowerCase();
        if (tag === 'input' && ['checkbox','radio','file'].includes(t)) return;
        if (tag === 'textarea') return;
        if (el === _focusedEl) return;
        _emitPendingHover(el);
        klog({
            type: 'click',
            url: window.location.href,
            title: document.title,
            timestamp: Date.now(),
            element: getInfo(el)
        });
    }, true);

    document.addEventListener('change', function(e) {
        if (!window.__norderen_auto_capture) return;
        const el = e.target;
        if (!el) return;
        if (el.tagName === 'SELECT') {
            const opt = el.options[el.selectedIndex];
            klog({
                type: 'select',
                url: window.location.href,
                title: document.title,
                timestamp: Date.now(),
                element: getInfo(el),
                value: opt ? opt.text : el.value,
                option_value: el.value
            });
        } else if (el.tagName === 'INPUT' && el.type === 'checkbox') {
            klog({
                type: 'checkbox',
                url: window.location.href,
                title: document.title,
                timestamp: Date.now(),
                element: getInfo(el),
                checked: el.checked
            });
        } else if (el.tagName === 'INPUT' && el.type === 'file' && el.files && el.files.length > 0) {
            klog({
                type: 'file_upload',
                filename: el.files[0].name,
                url: window.location.href,
                title: document.title,
                timestamp: Date.now(),
                element: getInfo(el)
            });
        }
    }, true);

    // Scroll with debounce — captures the final position after scrolling stops
    let _scrollTimer = null;
    window.addEventListener('scroll', function() {
        if (!window.__norderen_auto_capture) return;
        if (_scrollTimer) clearTimeout(_scrollTimer);
        _scrollTimer = setTimeout(function() {
            _scrollTimer = null;
            klog({
                type: 'scroll',
                scrollX: Math.round(window.scrollX),
                scrollY: Math.round(window.scrollY),
                url: window.location.href,
                timestamp: Date.now()
            });
        }, 500);
    }, { passive: true });

    // URL change monitoring — captures same-document navigations
    // (SPA routing via pushState/replaceState, hash changes, back/forward button)
    let _lastNavUrl = window.location.href;
    function _emitNavIfChanged() {
        const url = window.location.href;
        if (url !== _lastNavUrl) {
            _lastNavUrl = url;
            klog({
                type: 'navigate',
                url: url,
                title: document.title,
                timestamp: Date.now()
            });
        }
    }
    const _origPushState = history.pushState;
    history.pushState = function() {
        _origPushState.apply(this, arguments);
        _emitNavIfChanged();
    };
    const _origReplaceState = history.replaceState;
    history.replaceState = function() {
        _origReplaceState.apply(this, arguments);
        _emitNavIfChanged();
    };
    window.addEventListener('popstate', _emitNavIfChanged);
    window.addEventListener('hashchange', _emitNavIfChanged);

    // ── TalvaTor Command Panel ─────────────────────────────────────────────
    (function _kp() {
        if (window.__kp_init) return;
        window.__kp_init = true;

        // Step buffer: restores from sessionStorage to survive form navigations
        window.__kp_steps_buf = window.__kp_steps_buf || (function() {
            try { var _s = sessionStorage.getItem('__norderen_steps'); return _s ? JSON.parse(_s) : []; } catch(_) { return []; }
        })();
        window.__kp_add_step = function(s) {
            if (window.__kp_steps_buf.some(function(x) { return x.step_id === s.step_id; })) return;
            window.__kp_steps_buf.push(s);
            _saveSteps();
            if (window.__kp_render_workflow) window.__kp_render_workflow();
        };

        function _run() {
            const host = document.createElement('div');
            host.id = '__kp_host';
            host.style.cssText = 'position:fixed;top:0;left:0;width:100%;height:100%;pointer-events:none;z-index:2147483646';
            (document.documentElement || document.body).appendChild(host);
            const sr = host.attachShadow({ mode: 'open' });

            const ov = document.createElement('div');
            ov.style.cssText = 'position:fixed;border:2px solid #3b82f6;background:rgba(59,130,246,.07);border-radius:3px;pointer-events:none;box-sizing:border-box;display:none';
            sr.appendChild(ov);

            const st = document.createElement('style');
            st.textContent =
                '#pnl{position:fixed;right:10px;top:50%;transform:translateY(-50%);background:#0f172a;border:1px solid #1e3a5f;border-radius:10px;padding:10px;width:210px;font:12px system-ui,sans-serif;color:#cbd5e1;box-shadow:0 8px 32px rgba(0,0,0,.5);pointer-events:all;user-select:none}' +
                '#hdr{font-size:10px;font-weight:700;color:#3b82f6;letter-spacing:.5px;margin-bottom:6px;padding-bottom:5px;border-bottom:1px solid #1e293b;display:flex;justify-content:center;align-items:center}' +
                '#toggle{background:none;border:none;cursor:pointer;color:#64748b;font-size:11px;line-height:1;padding:0 0 0 6px;margin-left:auto;flex-shrink:0}' +
                '#toggle:hover{color:#94a3b8}' +
                '.opt-item{display:block;width:100%;margin-bottom:2px;background:#1e293b;border:1px solid #334155;border-radius:5px;padding:4px 8px;cursor:pointer;color:#e2e8f0;font-size:11px;text-align:left;overflow:hidden;text-overflow:ellipsis;white-space:nowrap;box-sizing:border-box}' +
                '.opt-item:hover{background:#2d3f55;border-color:#3b82f6}' +
                '#opts-scroll{max-height:200px;overflow-y:auto;margin-bottom:3px}' +
                '#tabs{display:flex;gap:3px;margin-bottom:6px}' +
                '.tab{flex:1;padding:4px 2px;background:#0a1628;border:1px solid #1e293b;border-radius:5px;cursor:pointer;font-size:9px;text-align:center;color:#64748b;white-space:nowrap}' +
                '.tab.active{background:#1e3a5f;border-color:#3b82f6;color:#93c5fd}' +
                '.b{display:block;width:100%;margin-bottom:3px;background:#1e293b;border:1px solid #334155;border-radius:6px;padding:5px 8px;cursor:pointer;color:#e2e8f0;font-size:11px;text-align:left}' +
                '.b:hover{background:#2d3f55;border-color:#3b82f6}' +
                '.armed{background:#1e3a5f!important;border-color:#3b82f6!important;color:#93c5fd!important}' +
                '#hint{font-size:10px;color:#94a3b8;text-align:center;margin:4px 0 3px;padding:3px 5px;background:#0a1628;border-radius:5px}' +
                '#ok{font-size:10px;color:#22c55e;text-align:center;min-height:13px;margin-top:3px}' +
                '#inp{width:100%;box-sizing:border-box;background:#1e293b;border:1px solid #334155;border-radius:5px;padding:4px 6px;color:#e2e8f0;font-size:11px;margin-bottom:3px;outline:none}' +
                '#inp:focus{border-color:#3b82f6}' +
                '.cancel{border-color:#7f1d1d!important;color:#fca5a5!important;margin-top:2px}' +
                '.cancel:hover{background:#3f1111!important;border-color:#ef4444!important}' +
                '#wf{max-height:280px;overflow-y:auto}' +
                '.step{display:flex;align-items:center;gap:3px;padding:4px 5px;background:#1e293b;border-radius:5px;margin-bottom:3px;min-width:0}' +
                '.step-lbl{flex:1;overflow:hidden;text-overflow:ellipsis;white-space:nowrap;color:#cbd5e1;font-size:10px;min-width:0}' +
                '.sbt{background:none;border:none;cursor:pointer;padding:1px 4px;font-size:11px;border-radius:3px;line-height:1;flex-shrink:0}' +
                '.del{color:#ef4444}.del:hover{background:#3f1111}' +
                '.anc{color:#f59e0b}.anc:hover{background:#2d1d00}' +
                '.empty{color:#475569;font-size:10px;text-align:center;padding:8px 0}';
            sr.appendChild(st);

            const pnl = document.createElement('div');
            pnl.id = 'pnl';
            sr.appendChild(pnl);

            let activeTab = 'actions';
            let armedCmd = null;
            let collapsed = false;
            let selectOptions = null, selectElInfo = null;

            const ACTIONS = [
                { cmd: 'click',         label: '🖱️ Click'              },
                { cmd: 'double_click',  label: '🖱️ Double Click'       },
                { cmd: 'right_click',   label: '🖱️ Right Click'        },
                { cmd: 'hover',         label: '🔍 Hover'              },
                { cmd: 'wait_for',      label: '⏳ Wait for Element'   },
                { cmd: 'extract',       label: '📋 Extract Text'       },
                { cmd: 'extract_table', label: '📊 Extract Table'      },
                { cmd: 'type',          label: '⌨️ Type'                },
                { cmd: 'select_option', label: '▼ Select Dropdown'     },
                { cmd: 'navigate',      label: '🌐 Navigate'           },
            ];

            window.__kp_disarm = function() { disarm(); };
            window.__kp_show_options = function(opts, elInfo) {
                selectOptions = opts; selectElInfo = elInfo;
                activeTab = 'actions'; collapsed = false; render();
            };
            window.__kp_render_workflow = function() {
                if (activeTab === 'workflow') renderContent();
                updateBadge();
            };

            function flash(msg) {
                const ok = sr.querySelector('#ok');
                if (ok) { ok.textContent = msg; setTimeout(function() { const o = sr.querySelector('#ok'); if (o) o.textContent = ''; }, 2000); }
            }

            function updateOv(el) {
                if (!el) { ov.style.display = 'none'; return; }
                try {
                    const r = el.getBoundingClientRect();
                    if (!r.width && !r.height) { ov.style.display = 'none'; return; }
                    ov.style.cssText = 'position:fixed;border:2px solid #3b82f6;background:rgba(59,130,246,.07);border-radius:3px;pointer-events:none;box-sizing:border-box;display:block;' +
                        'top:' + r.top + 'px;left:' + r.left + 'px;width:' + r.width + 'px;height:' + r.height + 'px';
                } catch(_) { ov.style.display = 'none'; }
            }

            function mkBtn(label, cls, onClick) {
                const b = document.createElement('button');
                b.className = cls ? 'b ' + cls : 'b';
                b.textContent = label;
                b.addEventListener('click', function(e) { e.stopPropagation(); e.preventDefault(); onClick(); });
                return b;
            }

            function stepLabel(s) {
                const ICONS = { click:'🖱️', double_click:'🖱️', right_click:'🖱️', hover:'🔍', wait_for:'⏳', extract:'📋', extract_table:'📊', type:'⌨️', navigate:'🌐', select:'▼', checkbox:'☑️', key:'⌨️', scroll:'↕️', file_upload:'📎' };
                const icon = ICONS[s.type] || '•';
                const tgt = (s.label || s.selector || '').substring(0, 20);
                if (s.type === 'navigate') {
                    const path = (s.url || '').replace(/^https?:\/\/[^/]+/, '') || s.url || '';
                    return icon + ' ' + (path || s.url || '').substring(0, 28);
                }
                if (s.type === 'type') return icon + ' "' + (s.value || '').substring(0, 12) + '"' + (tgt ? ' → ' + tgt : '');
                if (s.type === 'key') return '⌨️ ' + (s.key || s.value || '');
                if (s.type === 'scroll') return '↕️ scroll Y=' + (s.scroll_y || 0);
                if (s.type === 'select') return '▼ "' + (s.value || '').substring(0, 12) + '"' + (tgt ? ' → ' + tgt : '');
                if (s.type === 'checkbox') return '☑️ ' + (s.value ? 'check' : 'uncheck') + (tgt ? ' ' + tgt : '');
                return icon + ' ' + tgt;
            }

            function testAnchor(selector) {
                if (!selector) { flash('⚠️ No selector'); return; }
                try {
                    let el;
                    if (selector.startsWith('xpath=')) {
                        const res = document.evaluate(selector.replace(/^xpath=/, ''), document, null, XPathResult.FIRST_ORDERED_NODE_TYPE, null);
                        el = res.singleNodeValue;
                    } else {
                        el = document.querySelector(selector);
                    }
                    if (!el) { flash('⚠️ Not found'); return; }
                    el.scrollIntoView({ behavior: 'smooth', block: 'center' });
                    const prevOutline = el.style.outline;
                    const prevOffset = el.style.outlineOffset;
                    el.style.outline = '3px solid #f59e0b';
                    el.style.outlineOffset = '2px';
                    setTimeout(function() { el.style.outline = prevOutline; el.style.outlineOffset = prevOffset; }, 2000);
                    flash('✓ Found!');
                } catch(e) { flash('⚠️ Error'); }
            }

            function updateBadge() {
                const btn = sr.querySelector('[data-tab="workflow"]');
                if (btn) {
                    const n = (window.__kp_steps_buf || []).length;
                    btn.textContent = n > 0 ? 'Workflow (' + n + ')' : 'Workflow';
                }
            }

            function renderContent() {
                const content = sr.querySelector('#tab-content');
                if (!content) return;
                content.innerHTML = '';

                if (activeTab === 'workflow') {
                    const steps = window.__kp_steps_buf || [];
                    if (!steps.length) {
                        const empty = document.createElement('div');
                        empty.className = 'empty';
                        empty.textContent = 'No actions recorded yet';
                        content.appendChild(empty);
                    } else {
                        const wf = document.createElement('div'); wf.id = 'wf';
                        steps.forEach(function(s, idx) {
                            const row = document.createElement('div'); row.className = 'step';

                            const num = document.createElement('span');
                            num.style.cssText = 'color:#475569;font-size:9px;flex-shrink:0;min-width:14px';
                            num.textContent = (idx + 1) + '.';
                            row.appendChild(num);

                            const lbl = document.createElement('span');
                            lbl.className = 'step-lbl';
                            lbl.title = s.selector || s.url || '';
                            lbl.textContent = stepLabel(s);
                            row.appendChild(lbl);

                            if (s.selector) {
                                const anc = document.createElement('button');
                                anc.className = 'sbt anc'; anc.title = 'Test anchor'; anc.textContent = '🎯';
                                anc.addEventListener('click', function(e) { e.stopPropagation(); e.preventDefault(); testAnchor(s.selector); });
                                row.appendChild(anc);
                            }

                            const del = document.createElement('button');
                            del.className = 'sbt del'; del.title = 'Delete step'; del.textContent = '✕';
                            del.addEventListener('click', function(e) {
                                e.stopPropagation(); e.preventDefault();
                                klog({ type: 'delete_step', step_id: s.step_id });
                                window.__kp_steps_buf.splice(idx, 1);
                                _saveSteps();
                                renderContent(); updateBadge();
                            });
                            row.appendChild(del);
                            wf.appendChild(row);
                        });
                        content.appendChild(wf);
                    }
                    return;
                }

                // ── Actions tab ──
                if (armedCmd === 'navigate') {
                    const lbl = document.createElement('div'); lbl.id = 'hint'; lbl.textContent = '🌐 Destination URL:'; content.appendChild(lbl);
                    const inp = document.createElement('input'); inp.id = 'inp'; inp.type = 'text'; inp.placeholder = 'https://...'; content.appendChild(inp);
                    setTimeout(function() { inp.focus(); }, 30);
                    content.appendChild(mkBtn('→ Register', '', function() {
                        const url = inp.value.trim(); if (!url) return;
                        klog({ type: 'navigate', url: url, title: document.title, timestamp: Date.now(), element: null });
                        flash('✓ Navigation registered!'); disarm();
                    }));
                    content.appendChild(mkBtn('✕ Cancel', 'cancel', disarm));

                } else if (armedCmd === 'type') {
                    const lbl = document.createElement('div'); lbl.id = 'hint'; lbl.textContent = '⌨️ Value to type:'; content.appendChild(lbl);
                    const inp = document.createElement('input'); inp.id = 'inp'; inp.type = 'text'; inp.placeholder = 'value...'; content.appendChild(inp);
                    setTimeout(function() { inp.focus(); }, 30);
                    window.__kp_armed_input = inp;
                    const alt = document.createElement('div'); alt.id = 'hint'; alt.textContent = 'then alt+click on the field'; content.appendChild(alt);
                    content.appendChild(mkBtn('✕ Cancel', 'cancel', disarm));

                } else if (armedCmd === 'select_option' && selectOptions !== null) {
                    const lbl = document.createElement('div'); lbl.id = 'hint';
                    lbl.textContent = selectOptions.length ? '▼ Choose the option:' : '⚠️ No option found';
                    content.appendChild(lbl);
                    if (selectOptions.length) {
                        const scroll = document.createElement('div'); scroll.id = 'opts-scroll';
                        selectOptions.forEach(function(opt) {
                            const btn = document.createElement('button');
                            btn.className = 'opt-item';
                            btn.title = 'value="' + opt.value + '"';
                            btn.textContent = '[' + opt.index + '] ' + opt.text;
                            btn.addEventListener('click', function(e) {
                                e.stopPropagation(); e.preventDefault();
                                klog({ type: 'select', url: window.location.href, title: document.title,
                                    timestamp: Date.now(), element: selectElInfo,
                                    value: opt.text, option_value: opt.value });
                                selectOptions = null; selectElInfo = null;
                                flash('✓ Option registered!'); disarm();
                            });
                            scroll.appendChild(btn);
                        });
                        content.appendChild(scroll);
                    }
                    content.appendChild(mkBtn('✕ Cancel', 'cancel', function() {
                        selectOptions = null; selectElInfo = null; disarm();
                    }));
                } else if (armedCmd) {
                    const hint = document.createElement('div'); hint.id = 'hint'; hint.textContent = 'alt+click on the target element'; content.appendChild(hint);
                    ACTIONS.forEach(function(a) {
                        if (a.cmd === 'navigate') return;
                        const isA = a.cmd === armedCmd;
                        content.appendChild(mkBtn(isA ? a.label + ' ✓' : a.label, isA ? 'armed' : '', function() {
                            if (isA) disarm(); else setArmed(a.cmd);
                        }));
                    });
                    content.appendChild(mkBtn('✕ Cancel (Esc)', 'cancel', disarm));

                } else {
                    ACTIONS.forEach(function(a) {
                        content.appendChild(mkBtn(a.label, '', function() { setArmed(a.cmd); }));
                    });
                }
            }

            function render() {
                pnl.innerHTML = '';
                const hdr = document.createElement('div'); hdr.id = 'hdr'; pnl.appendChild(hdr);
                const hdrTxt = document.createElement('span'); hdrTxt.textContent = 'TALVATOR'; hdr.appendChild(hdrTxt);
                const tog = document.createElement('button'); tog.id = 'toggle';
                tog.textContent = collapsed ? '▼' : '▲'; tog.title = collapsed ? 'Expand' : 'Minimize';
                tog.addEventListener('click', function(e) { e.stopPropagation(); e.preventDefault(); collapsed = !collapsed; render(); });
                hdr.appendChild(tog);
                if (collapsed) return;

                const tabs = document.createElement('div'); tabs.id = 'tabs'; pnl.appendChild(tabs);
                ['actions', 'workflow'].forEach(function(t) {
                    const btn = document.createElement('button');
                    btn.className = 'tab' + (activeTab === t ? ' active' : '');
                    btn.setAttribute('data-tab', t);
                    btn.textContent = t === 'actions' ? 'Actions' : 'Workflow';
                    btn.addEventListener('click', function(e) { e.stopPropagation(); e.preventDefault(); activeTab = t; render(); });
                    tabs.appendChild(btn);
                });

                const content = document.createElement('div'); content.id = 'tab-content'; pnl.appendChild(content);
                renderContent();

                const ok = document.createElement('div'); ok.id = 'ok'; pnl.appendChild(ok);
                updateBadge();
            }

            function setArmed(cmd) {
                armedCmd = cmd; window.__kp_armed = cmd; window.__kp_armed_input = null; render();
            }

            function disarm() {
                armedCmd = null; window.__kp_armed = null; window.__kp_armed_input = null;
                selectOptions = null; selectElInfo = null; render();
            }

            render();

            document.addEventListener('mouseover', function(e) {
                const el = e.target;
                if (!el || !el.tagName || el.id === '__kp_host') return;
                updateOv(el);
            }, true);

            document.documentElement.addEventListener('mouseleave', function() {
                ov.style.display = 'none';
            });

            document.addEventListener('keydown', function(e) {
                if (e.key === 'Escape' && armedCmd) { e.stopPropagation(); disarm(); }
            }, true);
        }

        if (document.readyState === 'loading') {
            document.addEventListener('DOMContentLoaded', _run);
        } else {
            _run();
        }
    })();

    console.log('[norderen] Recorder initialized at: ' + window.location.href);
})();
""";
}
