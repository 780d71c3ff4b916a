// The client's own browser functions, called from C# through IJSRuntime.
// The map is drawn with Leaflet (wwwroot/lib/leaflet, copied from npm by Leaflet.targets); it
// needs no WebGL.
(function () {
    'use strict';

    // ---------------------------------------------------------------- map problems

    let mapProblemRef = null;      // DotNetObjectReference of the Workspace page
    let keyProblemReported = false;
    let tileProbeRunning = false;

    // Workspace registers itself so that map problems can be shown to the user. Its receivers:
    // OnMapKeyProblem(int status) and OnMapGpuProblem(string renderer). Leaflet draws without
    // WebGL, so a browser without graphics acceleration is no map problem here and
    // OnMapGpuProblem is not called.
    window.sfmRegisterMapProblemHandler = function (dotNetRef) {
        mapProblemRef = dotNetRef || null;
    };

    function reportKeyProblem(status) {
        if (keyProblemReported || !mapProblemRef) return;
        keyProblemReported = true;
        mapProblemRef.invokeMethodAsync('OnMapKeyProblem', status | 0).catch(function (e) {
            console.warn('[map] OnMapKeyProblem failed:', e);
        });
    }

    // A tile <img> that fails says nothing about why: ask the tile server once more for the same
    // tile to learn its status (429 = quota reached). A tile that loads this time was a passing
    // glitch and is not reported.
    function onTileError(ev) {
        if (keyProblemReported || tileProbeRunning) return;
        const src = ev && ev.tile && ev.tile.src;
        if (!src) { reportKeyProblem(0); return; }
        tileProbeRunning = true;
        fetch(src, { cache: 'no-store' })
            .then(function (r) { if (!r.ok) reportKeyProblem(r.status); })
            .catch(function () { reportKeyProblem(0); })   // no answer at all
            .finally(function () { tileProbeRunning = false; });
    }

    // ---------------------------------------------------------------- the shared map

    let mapPromise = null;   // one map for the whole app
    let mapElement = null;   // Leaflet's own element, kept inside #mapContainer

    function whenElement(id) {
        return new Promise(function (resolve) {
            const found = document.getElementById(id);
            if (found) { resolve(found); return; }
            const observer = new MutationObserver(function () {
                const el = document.getElementById(id);
                if (el) { observer.disconnect(); resolve(el); }
            });
            observer.observe(document.documentElement, { childList: true, subtree: true });
        });
    }

    async function fetchTileConfig(provider) {
        const url = 'api/config/mapconfig' + (provider ? '?provider=' + encodeURIComponent(provider) : '');
        try {
            const r = await fetch(url, { cache: 'no-store' });
            if (!r.ok) return {};
            const cfg = await r.json();
            return cfg || {};
        } catch (e) {
            console.warn('[map] ' + url + ':', e);
            return {};
        }
    }

    async function createMap(key, provider) {
        const container = await whenElement('mapContainer');
        mapElement = document.createElement('div');
        mapElement.className = 'sfm-leaflet-map';
        container.appendChild(mapElement);

        const map = L.map(mapElement, { worldCopyJump: true, minZoom: 2 }).setView([30, 0], 2);
        window.sfmMap = map;

        const cfg = await fetchTileConfig(provider);
        const tileUrl = cfg.tileUrl || cfg.TileUrl || '';
        if (tileUrl) {
            // {key} in the URL template is filled from the map key the server handed out.
            const layer = L.tileLayer(tileUrl, {
                key: key || '',
                maxZoom: 19,
                attribution: cfg.attribution || cfg.Attribution || ''
            });
            layer.on('tileerror', onTileError);
            layer.addTo(map);
            window.sfmTileLayer = layer;
        }
        // With no tile server the map stays a plain dark background (see app.css).

        window.addEventListener('resize', function () { map.invalidateSize(); });
        return map;
    }

    // Runs then(map) once the Workspace has created the map, which may be after a page's first render.
    window.sfmWhenMap = function (then) {
        if (!window.sfmMapReady) { setTimeout(function () { window.sfmWhenMap(then); }, 200); return; }
        window.sfmMapReady.then(then);
    };

    // Called by Workspace (and FlightPlans) once the map key is known. Returns at once; the map
    // comes up when #mapContainer is in the page. Later code can await window.sfmMapReady.
    window.initializeMapWhenReady = function (key, provider) {
        if (!mapPromise) {
            mapPromise = createMap(key, provider);
            mapPromise.catch(function (e) { console.error('[map] not created:', e); });
            window.sfmMapReady = mapPromise;
            return;
        }
        // The page was rendered again (a new #mapContainer): move the one map into it.
        mapPromise.then(function (map) {
            return whenElement('mapContainer').then(function (container) {
                if (mapElement && mapElement.parentNode !== container) {
                    container.appendChild(mapElement);
                    map.invalidateSize();
                }
            });
        }).catch(function () { });
    };

    // Workspace tells which tab is showing; a map that was hidden has a stale size.
    window.setActiveMapTargetForTab = function (tab) {
        window.sfmActiveMapTab = tab == null ? null : String(tab);
        if (window.sfmMap) {
            window.sfmMap.invalidateSize();
            // Once more after the tab's layout has settled.
            requestAnimationFrame(function () { if (window.sfmMap) window.sfmMap.invalidateSize(); });
        }
    };

    // ---------------------------------------------------------------- licence token

    // The licence public key (SPKI), the same text as PublicKeyPem in
    // 002_brilaRen/src/CyvaNia/Shared/LicenseToken.cs. Verification only.
    const LICENSE_PUBLIC_KEY_PEM =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAp/m+FlyBmcm6P1wXDDCfqwJScRdKqKR5\n" +
        "gcknzKM9axbFU8imWf0S7Jb2+x2BksAJLmm9hIagBiK4YN2ObjjNCVCL5SROqb0jEKhNgDPbnnFZ\n" +
        "V9WamqpBe9JB+XdXo0A1hR8ws2KOiyDraVlucSnagFX26yy/pL/AQXQ0psVmNcebJVrH5EAWgRB8\n" +
        "oatInHOnJZiCwdiPWW5deReYiVWu2mc3Kv/JftuYVotKCVr1hMzF8KBlSKq8Je4Dfu8meP8WzWws\n" +
        "k788CkLDXUetkpjRYuGN63btAt1wlqc6FCHEag+rDp142h8431yZ4hke9M7gnZnSaVBFnNl3R3MQ\n" +
        "ZAEfwQIDAQAB\n" +
        "-----END PUBLIC KEY-----";

    const RSA_PKCS1_SHA256 = { name: 'RSASSA-PKCS1-v1_5', hash: 'SHA-256' };

    function base64UrlToBytes(s) {
        if (!/^[A-Za-z0-9_-]+={0,2}$/.test(s)) return null;
        let b64 = s.replace(/-/g, '+').replace(/_/g, '/').replace(/=+$/, '');
        if (b64.length % 4 === 1) return null;
        b64 += '==='.slice(0, (4 - b64.length % 4) % 4);
        return base64ToBytes(b64);
    }

    function base64ToBytes(b64) {
        return Uint8Array.from(atob(b64), function (c) { return c.charCodeAt(0); });
    }

    function pemToDer(pem) {
        return base64ToBytes(pem.replace(/-----(BEGIN|END) PUBLIC KEY-----/g, '').replace(/\s+/g, ''));
    }

    let publicKeyPromise = null;

    async function verifyToken(token, pem) {
        if (typeof token !== 'string') return null;
        const parts = token.trim().split('.');
        if (parts.length !== 2) return null;
        const payload = base64UrlToBytes(parts[0]);
        const signature = base64UrlToBytes(parts[1]);
        if (!payload || !signature || payload.length === 0 || signature.length === 0) return null;

        if (!publicKeyPromise) {
            publicKeyPromise = crypto.subtle.importKey('spki', pemToDer(pem), RSA_PKCS1_SHA256, false, ['verify']);
            publicKeyPromise.catch(function () { publicKeyPromise = null; });
        }
        const key = await publicKeyPromise;
        // The signature is over the raw payload bytes, as they came in the token.
        const ok = await crypto.subtle.verify(RSA_PKCS1_SHA256.name, key, signature, payload);
        if (!ok) return null;

        const json = new TextDecoder('utf-8', { fatal: true }).decode(payload);
        const parsed = JSON.parse(json);
        if (parsed === null || typeof parsed !== 'object' || Array.isArray(parsed)) return null;
        return json;
    }

    // Returns (a Promise of) the payload JSON text when the token's signature is good, else null.
    // Expiry and Hwid are the caller's business.
    window.sfmVerifyLicenseToken = async function (token) {
        try {
            return await verifyToken(token, LICENSE_PUBLIC_KEY_PEM);
        } catch (e) {
            return null;   // bad base64, no WebCrypto (not a secure context), bad UTF-8 or JSON…
        }
    };
})();

// ---------------------------------------------------------------- Checklists: panel images and the checklist voice
(function () {
    'use strict';

    // A point of the page on an <img> (shown whole, scaled to fit), in the image's own pixels.
    function imagePoint(img, clientX, clientY) {
        const r = img.getBoundingClientRect();
        const scale = Math.min(r.width / img.naturalWidth, r.height / img.naturalHeight);
        const left = r.left + (r.width - img.naturalWidth * scale) / 2, top = r.top + (r.height - img.naturalHeight * scale) / 2;
        return { scaledX: (clientX - left) / scale, scaledY: (clientY - top) / scale };
    }

    window.getImageCoordinates = function (clientX, clientY, imageId) {
        return imagePoint(document.getElementById(imageId), clientX, clientY);
    };

    // Draws the image and its labels on the canvas and downloads the result as a PNG.
    window.drawAndSaveImage = function (imageId, canvasId, overlays, aircraft, panel) {
        const img = document.getElementById(imageId), canvas = document.getElementById(canvasId);
        canvas.width = img.naturalWidth;
        canvas.height = img.naturalHeight;
        const ctx = canvas.getContext('2d');
        ctx.drawImage(img, 0, 0);
        ctx.font = 'bold 16px sans-serif';
        ctx.textAlign = 'center';
        ctx.textBaseline = 'middle';
        ctx.fillStyle = 'white';
        ctx.shadowColor = 'black';
        ctx.shadowBlur = 2;
        (overlays || []).forEach(function (o) { ctx.fillText(o.text, o.x, o.y); });
        const a = document.createElement('a');
        a.href = canvas.toDataURL('image/png');
        a.download = (aircraft || 'aircraft') + '-' + (panel || 'panel') + '.png';
        a.click();
    };

    // A double-click on the panel overlay image (#panelOverlayImg) calls OnImageDoubleClicked(x, y)
    // with the point in image pixels.
    let overlay = null;
    window.initPanelImageOverlay = function (dotNetRef) {
        window.disposePanelImageOverlay();
        const img = document.getElementById('panelOverlayImg');
        if (!img) return;
        const handler = function (e) {
            const p = imagePoint(img, e.clientX, e.clientY);
            dotNetRef.invokeMethodAsync('OnImageDoubleClicked', p.scaledX, p.scaledY);
        };
        img.addEventListener('dblclick', handler);
        overlay = { img: img, handler: handler };
    };
    window.disposePanelImageOverlay = function () {
        if (overlay) overlay.img.removeEventListener('dblclick', overlay.handler);
        overlay = null;
    };

    // The captain's lines, with the browser's speech API; the reason is only logged.
    window.speakCaptain = function (text, reason) {
        if (!text || !window.speechSynthesis) return;
        const u = new SpeechSynthesisUtterance(String(text));
        u.pitch = 0.8;
        console.log('[CPT] ' + text + (reason ? ' (' + reason + ')' : ''));
        window.speechSynthesis.speak(u);
    };

    // Speech recognition for the checklist dialog: each phrase heard goes to OnVoiceHeard(text, word),
    // word "checked", "exec" or "" (no command); a refused microphone and repeated network errors
    // go to OnVoiceState.
    let recognition = null;
    window.checklistVoice = {
        supported: function () { return !!(window.SpeechRecognition || window.webkitSpeechRecognition); },
        start: function (dotNetRef) {
            window.checklistVoice.stop();
            const r = recognition = new (window.SpeechRecognition || window.webkitSpeechRecognition)();
            let networkErrors = 0;
            r.continuous = true;
            r.lang = 'en-US';
            r.onresult = function (e) {
                networkErrors = 0;
                const text = e.results[e.results.length - 1][0].transcript.trim();
                const word = /\bcheck(ed)?\b/i.test(text) ? 'checked' : /\bexec(ute)?\b/i.test(text) ? 'exec' : '';
                dotNetRef.invokeMethodAsync('OnVoiceHeard', text, word);
            };
            r.onerror = function (e) {
                if (e.error === 'not-allowed' || e.error === 'service-not-allowed') {
                    recognition = null;
                    dotNetRef.invokeMethodAsync('OnVoiceState', 'denied');
                } else if (e.error === 'network' && ++networkErrors === 3) {
                    dotNetRef.invokeMethodAsync('OnVoiceState', 'network');
                }
            };
            // The browser ends a session now and then: it listens again, a second later, until stopped.
            r.onend = function () {
                setTimeout(function () { if (recognition === r) try { r.start(); } catch (x) { } }, 1000);
            };
            r.start();
            return true;
        },
        stop: function () {
            const r = recognition;
            recognition = null;
            if (r) r.stop();
        }
    };
})();

// ---------------------------------------------------------------- voice and the lights bar
(function () {
    'use strict';

    let voiceVolume = 1;

    // The voice volume (0.1 to 1) for what the first officer says.
    window.setSfmVolume = function (volume) {
        voiceVolume = Number(volume) || 1;
    };

    // Speaks the text with the browser's speech API; the reason is only logged.
    window.speakFirstOfficer = function (text, reason) {
        if (!text || !window.speechSynthesis) return;
        const u = new SpeechSynthesisUtterance(String(text));
        u.volume = voiceVolume;
        console.log('[FO] ' + text + (reason ? ' (' + reason + ')' : ''));
        window.speechSynthesis.speak(u);
    };

    // Lets the element be dragged by its handle; its position is kept in localStorage.
    window.sfmMakeDraggable = function (id, handleId, storageKey) {
        const el = document.getElementById(id), handle = document.getElementById(handleId);
        if (!el || !handle) return;
        const saved = JSON.parse(localStorage.getItem(storageKey) || 'null');
        if (saved) { el.style.left = saved.left; el.style.top = saved.top; el.style.bottom = 'auto'; }
        handle.addEventListener('pointerdown', function (e) {
            const dx = e.clientX - el.offsetLeft, dy = e.clientY - el.offsetTop;
            function move(m) {
                el.style.left = (m.clientX - dx) + 'px'; el.style.top = (m.clientY - dy) + 'px'; el.style.bottom = 'auto';
            }
            function up() {
                document.removeEventListener('pointermove', move);
                document.removeEventListener('pointerup', up);
                localStorage.setItem(storageKey, JSON.stringify({ left: el.style.left, top: el.style.top }));
            }
            document.addEventListener('pointermove', move);
            document.addEventListener('pointerup', up);
        });
    };
})();

// ---------------------------------------------------------------- charts

// The size an element is drawn at, in CSS pixels (the chart georeference turns clicks back into
// the image's own pixels with it).
window.getElementRenderedSize = function (el) {
    const r = el.getBoundingClientRect();
    return { width: r.width, height: r.height };
};

// Opens the official AIS site in a new tab and copies the text to search for there; true when the
// tab opened.
window.openOfficialChartSite = function (url, searchText) {
    if (searchText && navigator.clipboard) navigator.clipboard.writeText(searchText).catch(function () { });
    const tab = window.open(url, '_blank');
    if (tab) tab.opener = null;
    return !!tab;
};
// ---------------------------------------------------------------- Flight Plans

// The functions the Flight Plans tab calls when it opens and when it marks its departure and
// arrival airports, drawn on the shared Leaflet map.
(function () {
    'use strict';

    const endpointMarkers = [];       // departure/arrival markers (drawAirportMarker(..., endpoint=true))
    const airportMarkers = [];        // every other airport marker

    function map() { return window.sfmMap || null; }

    window.blazorSizing = {
        getWindowSize: function () { return { width: window.innerWidth, height: window.innerHeight }; }
    };

    // Called once the page is up. No part of the page draws a chart (no chart element, no other
    // chart call), so there is nothing to set up.
    window.initializeChart = function () { };

    function airportIcon(ident, heading) {
        const rot = 'transform: rotate(' + (Number(heading) || 0) + 'deg);';
        return L.divIcon({
            className: 'sfm-airport-marker',
            html: '<div class="sfm-airport-arrow" style="' + rot + '">&#x2191;</div>'
                + '<div class="sfm-airport-label">' + String(ident || '').replace(/[<>&"]/g, '') + '</div>',
            iconSize: [40, 40],
            iconAnchor: [20, 20]
        });
    }

    // An airport marker: an arrow along the runway heading (degrees) and the ident. Endpoint
    // markers (the plan's departure and arrival) are kept apart so they can be cleared alone.
    window.drawAirportMarker = function (lat, lon, ident, altitudeFt, length, country, kind, heading, selected, endpoint) {
        const m = map();
        if (!m) return;
        const marker = L.marker([lat, lon], { icon: airportIcon(ident, heading), keyboard: false })
            .bindTooltip(ident + ' ' + (altitudeFt | 0) + ' ft' + (country ? ' ' + country : '') + (length && length !== '0' ? ', runway ' + length : ''))
            .addTo(m);
        marker.sfmIdent = String(ident || '').toUpperCase();
        (endpoint ? endpointMarkers : airportMarkers).push(marker);
    };

    function clear(list) {
        const m = map();
        list.splice(0).forEach(function (mk) { if (m) m.removeLayer(mk); });
    }
    window.clearEndpointAirportMarkers = function () { clear(endpointMarkers); };
    window.clearAirportMarkers = function () { clear(airportMarkers); };

    // Turns the markers of one airport to a heading, moving them to the runway's centre when it
    // is given. Returns how many markers were turned.
    window.rotateAirportMarker = function (icao, heading, lat, lon) {
        const id = String(icao || '').toUpperCase();
        let n = 0;
        endpointMarkers.concat(airportMarkers).forEach(function (mk) {
            if (mk.sfmIdent !== id) return;
            mk.setIcon(airportIcon(id, heading));
            if (typeof lat === 'number' && typeof lon === 'number') mk.setLatLng([lat, lon]);
            n++;
        });
        return n;
    };

    // Fits the map to a box; false while the map is not there yet (the caller tries again).
    window.fitMapToBounds = function (swLat, swLon, neLat, neLon, padding) {
        const m = map();
        if (!m) return false;
        m.invalidateSize();
        m.fitBounds([[swLat, swLon], [neLat, neLon]], { padding: [padding | 0, padding | 0] });
        return true;
    };

    window.getMapZoom = function () { const m = map(); return m ? m.getZoom() : 0; };
    window.setMapZoom = function (zoom) { const m = map(); if (m) m.setZoom(zoom); };

    window.setMapMouseScrollEnabled = function (enabled) {
        const m = map();
        if (!m) return;
        if (enabled) m.scrollWheelZoom.enable(); else m.scrollWheelZoom.disable();
    };
})();

// ---------------------------------------------------------------- Flight Plans: drawing
// Procedures, routes, pins and the VFR plan on the shared Leaflet map, and the map's call-backs
// to the page (registerFlightPlansComponent).
(function () {
    'use strict';

    const lines = [];   // { name, layer, line, proc, trans, hidden }
    const pins = [];    // { tag, layer, name, marker, hidden, owner }
    const hiddenLayers = {};
    let vfrLayer = null, legsLayer = null, symbolsLayer = null, sectional = null;

    function map() { return window.sfmMap || null; }
    function ref() { return window.sfmFlightPlansRef || null; }
    function call(method) {
        const r = ref();
        if (!r) return;
        r.invokeMethodAsync.apply(r, arguments).catch(function (e) { console.warn('[map] ' + method + ':', e); });
    }
    function lc(s) { return String(s == null ? '' : s).toLowerCase(); }
    function esc(s) { return String(s == null ? '' : s).replace(/[<>&"]/g, function (c) { return '&#' + c.charCodeAt(0) + ';'; }); }
    // A point as [lat, lon] from any of the shapes the page sends.
    function ll(p) {
        if (Array.isArray(p)) return [+p[0], +p[1]];
        return [+(p.latitude ?? p.Latitude ?? p.lat ?? p.Lat), +(p.longitude ?? p.Longitude ?? p.lon ?? p.Lon ?? p.lng)];
    }
    function pts(list) { return (list || []).map(ll).filter(function (q) { return isFinite(q[0]) && isFinite(q[1]); }); }

    // "LPPT_sid_ESP1U_RW20_PT201…" names a procedure line: its procedure and transition.
    function procOf(name) {
        const m = /_(sid|star|iap)_([^_]+)_([^_]*)/i.exec(name || '');
        return m ? { proc: m[2], trans: m[3] } : { proc: '', trans: '' };
    }
    function shown(item, on) {
        const m = map();
        const layerOff = hiddenLayers[lc(item.layer)];
        const obj = item.line || item.marker;
        if (!m || !obj) return;
        if (on && !layerOff && !item.hidden) { if (!m.hasLayer(obj)) obj.addTo(m); } else m.removeLayer(obj);
    }
    function drop(list, test) {
        const m = map();
        for (let i = list.length - 1; i >= 0; i--)
            if (test(list[i])) { if (m) m.removeLayer(list[i].line || list[i].marker); list.splice(i, 1); }
    }

    // ---- lines
    function addLine(name, coords, style, layer, tooltip) {
        const m = map();
        if (!m) return;
        window.removePolyline(name);
        const line = L.polyline(pts(coords), style);
        if (tooltip) line.bindTooltip(esc(tooltip), { sticky: true });
        line.on('click', function () { call('PolylineClickedNear', name, layer || ''); });
        const p = procOf(name);
        const item = { name: name, layer: layer || 'default', line: line, proc: p.proc, trans: p.trans, hidden: false };
        lines.push(item);
        shown(item, true);
    }
    window.drawNamedPolyline = function (name, coords, color, width, dashed, opacity, layer) {
        addLine(name, coords, { color: color, weight: width || 3, opacity: opacity == null ? 0.8 : opacity, dashArray: dashed ? '8 6' : null }, layer, name);
    };
    window.drawPolyline = function (name, coords, color, width, tooltip, layer) {
        addLine(name, coords, { color: color, weight: width || 3, opacity: 0.9 }, layer, tooltip);
    };
    window.removePolyline = function (name) { drop(lines, function (l) { return l.name === name; }); };
    window.deletePolylinesPrefix = function (prefix) { drop(lines, function (l) { return l.name.indexOf(prefix) === 0; }); };
    window.removePolylinesByLayer = function (layer) { drop(lines, function (l) { return lc(l.layer) === lc(layer); }); };
    window.clearAllPolylines = function () { drop(lines, function () { return true; }); };

    // A line or pin names a runway as RWnn; one naming another runway than rw does not match.
    function otherRunway(text, rw) {
        const want = String(rw || '').toUpperCase().replace(/^RW/, '');
        const found = String(text || '').toUpperCase().match(/RW\d{2}[LCR]?/g);
        return !!found && want !== '' && found.every(function (f) { return f.slice(2) !== want; });
    }
    window.removePolylinesByLayerNotMatchingRunway = function (layer, rw) {
        drop(lines, function (l) { return lc(l.layer) === lc(layer) && otherRunway(l.name, rw); });
    };
    window.deletePinsNotMatchingRunway = function (layer, rw) {
        drop(pins, function (p) { return lc(p.tag).indexOf(lc(layer)) === 0 && otherRunway(p.tag, rw); });
    };

    // Shows only the lines (and labels) of one procedure of the layer; an empty procedure hides
    // them all. A transition keeps only that transition's lines.
    window.filterPolylinesByProc = function (layer, proc, transition, trunk) {
        const want = lc(proc);
        lines.forEach(function (l) {
            if (lc(l.layer) !== lc(layer)) return;
            l.hidden = want === '' || lc(l.proc) !== want || (transition != null && !trunk && lc(l.trans) !== lc(transition));
            shown(l, true);
        });
        pins.forEach(function (p) {
            const m = new RegExp('^' + lc(layer) + '_(?:[^_]*_)?([^:_]+):').exec(lc(p.tag));
            if (!m) return;
            p.hidden = want === '' || m[1] !== want;
            shown(p, true);
        });
    };
    // Shows every line of the layer again (for the runway, when given); returns how many.
    window.unfoldVisibleProcedures = function (layer, rw) {
        let n = 0;
        lines.concat(pins).forEach(function (l) {
            if (lc(l.layer) !== lc(layer) && lc(l.tag || '').indexOf(lc(layer)) !== 0) return;
            l.hidden = otherRunway(l.name || l.tag, rw);
            shown(l, true);
            if (l.line && !l.hidden) n++;
        });
        return n;
    };
    window.unfoldVisibleProcedure = window.unfoldVisibleProcedures;
    window.setIapAllApproaches = function (on) { window.sfmIapAll = !!on; };
    window.styleAllIapLines = function () {
        let n = 0;
        lines.forEach(function (l) { if (lc(l.layer) === 'iap' && !l.hidden) { l.line.setStyle({ weight: 3, opacity: 0.9 }); n++; } });
        return n;
    };
    // The procedure fixes labelled on visible lines, for "use as arrival".
    window.getUnfoldedProcedurePoints = function () {
        return pins.filter(function (p) { return !p.hidden && /^polywp_(star|iap)_/.test(p.tag); }).map(function (p) {
            const m = /^polywp_(star|iap)_([^:]*):([^_]*)_(.*)$/.exec(p.tag) || [];
            const at = p.marker.getLatLng();
            return { lat: at.lat, lon: at.lng, altitude: 0, layer: m[1] || '', ident: m[4] || p.name, proc: m[2] || '', transition: m[3] || '', tag: p.tag };
        });
    };
    // The drawn procedure lines are hidden under the coded legs (drawProcedureLegs) of the same procedures.
    window.hideProcedureLinesUnderLegs = function (starProc, appProc, starTrans, appTrans) {
        lines.forEach(function (l) {
            const proc = lc(l.layer) === 'star' ? starProc : lc(l.layer) === 'iap' ? appProc : '';
            if (proc && lc(l.proc) === lc(proc)) { l.hidden = true; shown(l, false); }
        });
    };

    // ---- pins
    function addPin(tag, layer, name, lat, lon, html, tooltip, anchor) {
        const m = map();
        if (!m || !isFinite(lat) || !isFinite(lon)) return;
        tag = String(tag || '');
        if (tag) drop(pins, function (p) { return p.tag === tag && p.name === name; });
        const marker = L.marker([lat, lon], { icon: L.divIcon({ className: 'sfm-pin', html: html, iconSize: null, iconAnchor: anchor || [0, 0] }), keyboard: false });
        if (tooltip) marker.bindTooltip(esc(tooltip).replace(/\n/g, '<br>'));
        marker.on('click', function () { call('PinClickedNear', name, lat, lon, tag); });
        const item = { tag: tag, layer: layer || 'default', name: name, marker: marker, hidden: false };
        pins.push(item);
        shown(item, true);
    }
    function box(text, bg, fg, extra) {
        return '<div style="display:inline-block;white-space:nowrap;padding:1px 4px;border-radius:3px;font:bold 11px sans-serif;background:'
            + esc(bg) + ';color:' + esc(fg) + ';' + (extra || '') + '">' + esc(text).replace(/\n/g, '<br>') + '</div>';
    }
    window.drawWaypointBadge = function (label, lat, lon, bg, layer, tooltip, tag, fg) {
        addPin(tag, layer, label, lat, lon, box(label, bg || '#FFD700', fg || '#000', 'border:1px solid #333;'), tooltip, [-6, 10]);
    };
    window.drawWaypointLabel = function (label, lat, lon, color, layer, tooltip, tag, bg, border, fontSize) {
        addPin(tag, layer, label, lat, lon, box(label, bg || 'rgba(0,0,0,0.6)', color || '#fff',
            'border:' + (border | 0 || 1) + 'px solid ' + esc(color || '#fff') + ';' + (fontSize ? 'font-size:' + (fontSize | 0) + 'px;' : '')), tooltip, [-6, 10]);
    };
    window.drawSegmentLabel = function (label, lat, lon, bearing, tooltip, tag, fg, bg) {
        const b = ((+bearing || 0) % 180 + 180) % 180 - 90;   // along the leg, never upside down
        addPin(tag, 'segment', label, lat, lon, box(label, bg || '#fff', fg || '#000', 'transform:rotate(' + b + 'deg);'), tooltip, [20, 8]);
    };
    window.drawDotMarker = function (name, lat, lon, color, layer, tag) {
        addPin(tag, layer, name, lat, lon, '<div style="width:10px;height:10px;border-radius:5px;background:' + esc(color) + ';border:1px solid #000"></div>'
            + '<div style="font:bold 11px sans-serif;color:' + esc(color) + '">' + esc(name) + '</div>', name, [5, 5]);
    };
    window.deletePinsbyTagPrefix = function (prefix) { drop(pins, function (p) { return p.tag.indexOf(prefix) === 0; }); };
    window.hasPinsWithTagPrefix = function (prefix) { return pins.some(function (p) { return p.tag.indexOf(prefix) === 0; }); };
    window.stampPinsOwner = function (prefix, owner) { pins.forEach(function (p) { if (p.tag.indexOf(prefix) === 0) p.owner = owner; }); };
    window.removeWaypointsByLayer = function (layer) { drop(pins, function (p) { return lc(p.layer) === lc(layer); }); };
    window.clearAllWaypointLabels = function () { drop(pins, function () { return true; }); };
    window.clearLayer = function (layer) {
        window.removePolylinesByLayer(layer);
        drop(pins, function (p) { return lc(p.layer) === lc(layer) || lc(p.tag).indexOf(lc(layer) + '_') === 0; });
    };
    window.toggleLayerVisibility = function (layer, visible) {
        hiddenLayers[lc(layer)] = !visible;
        lines.concat(pins).forEach(function (x) { if (lc(x.layer) === lc(layer)) shown(x, true); });
    };

    // ---- view
    window.centerMap = function (lat, lon, zoom) { const m = map(); if (m) m.setView([lat, lon], zoom || m.getZoom()); };
    window.fitMapToVisibleLayer = function (layer) {
        const m = map();
        const b = L.latLngBounds([]);
        lines.forEach(function (l) { if (lc(l.layer) === lc(layer) && !l.hidden) b.extend(l.line.getBounds()); });
        if (m && b.isValid()) m.fitBounds(b, { padding: [60, 60] });
    };

    // ---- the flown path, coded legs, airways, symbols
    window.drawFlightPath = function (points) {
        window.removePolylinesByLayer('flightPath');
        addLine('flight_path', points, { color: '#00E5FF', weight: 3, opacity: 0.9 }, 'flightPath', null);
    };
    window.drawProcedureLegs = function (segments) {
        const m = map();
        if (!m) return;
        window.clearProcedureLegs();
        legsLayer = L.layerGroup((segments || []).map(function (s) {
            return L.polyline(pts(s.coordinates), { color: s.kind === 'arc' ? '#00C853' : '#FFEB3B', weight: 3, dashArray: s.kind === 'vector' ? '6 6' : null })
                .bindTooltip(esc(s.tooltip || ''), { sticky: true });
        })).addTo(m);
    };
    window.clearProcedureLegs = function () { if (legsLayer && map()) map().removeLayer(legsLayer); legsLayer = null; };
    window.drawAirwayCorridorSegments = function (segs) {
        (segs || []).forEach(function (s, i) {
            addLine('awy_corridor_' + i, [[s.fromLat, s.fromLon], [s.toLat, s.toLon]], { color: '#FFA500', weight: 8, opacity: 0.35 }, 'airways', s.awy);
        });
    };
    window.drawApproachSymbols = function (markers) {
        const m = map();
        if (!m) return;
        window.clearApproachSymbols();
        symbolsLayer = L.layerGroup((markers || []).map(function (s) {
            const size = s.size || 12;
            const shape = s.shape === 'circle' ? 'border-radius:50%;' : s.shape === 'triangle' ? 'clip-path:polygon(50% 0,100% 100%,0 100%);' : '';
            return L.marker([s.lat, s.lon], { icon: L.divIcon({ className: 'sfm-pin', iconSize: [size, size], iconAnchor: [size / 2, size / 2],
                html: '<div style="width:' + size + 'px;height:' + size + 'px;background:' + esc(s.color) + ';' + shape + '"></div>'
                    + (s.label ? '<div style="font:bold 10px sans-serif;color:' + esc(s.color) + '">' + esc(s.label) + '</div>' : '') }) })
                .bindTooltip(esc(s.title || s.name || ''));
        })).addTo(m);
    };
    window.clearApproachSymbols = function () { if (symbolsLayer && map()) map().removeLayer(symbolsLayer); symbolsLayer = null; };

    // ---- the VFR plan: markers (draggable while editing), segment click/double-click
    window.setVfrEditPlan = function (waypoints, editable) {
        const m = map();
        if (!m) return;
        if (vfrLayer) m.removeLayer(vfrLayer);
        vfrLayer = L.layerGroup().addTo(m);
        if (!editable) return;
        const wps = waypoints || [];
        wps.forEach(function (w, i) {
            const mk = L.marker([w.latitude, w.longitude], { draggable: !w.locked, title: w.tooltip || w.name,
                icon: L.divIcon({ className: 'sfm-pin', iconAnchor: [-6, 10], iconSize: null, html: box(w.name, w.locked ? '#90CAF9' : '#FFEB3B', '#000') }) });
            mk.on('dragend', function () { const at = mk.getLatLng(); call('UpdateVfrWaypoint', i, at.lat, at.lng); });
            vfrLayer.addLayer(mk);
        });
        for (let i = 0; i + 1 < wps.length; i++) {
            const seg = L.polyline([[wps[i].latitude, wps[i].longitude], [wps[i + 1].latitude, wps[i + 1].longitude]], { color: '#000', opacity: 0.01, weight: 14 });
            seg.on('click', function (e) { L.DomEvent.stop(e); call('SetVfrSelectedSegment', i); });
            seg.on('dblclick', function (e) { L.DomEvent.stop(e); call('SetVfrSelectedSegment', i); call('InsertVfrWaypointAtSegment', e.latlng.lat, e.latlng.lng); });
            vfrLayer.addLayer(seg);
        }
    };

    // The page hands itself over for the map's call-backs (pins, lines, double-clicks); a
    // double-click on the map goes to the page (VFR waypoints), not to zooming.
    function onMapDblClick(e) { call('MyMapMouseDoubleClick', e.latlng.lat, e.latlng.lng); }
    window.registerFlightPlansComponent = function (dotNetRef) {
        window.sfmFlightPlansRef = dotNetRef || null;
        window.sfmWhenMap(function (m) {
            if (!m || !window.sfmFlightPlansRef) return;
            m.doubleClickZoom.disable();
            m.off('dblclick', onMapDblClick).on('dblclick', onMapDblClick);
        });
    };
    window.unregisterFlightPlansComponent = function () {
        window.sfmFlightPlansRef = null;
        const m = map();
        if (m) { m.off('dblclick', onMapDblClick); m.doubleClickZoom.enable(); }
    };

    // ---- the traced image over the map: double-clicks become map points; a dragged box on it
    let tracing = null;
    function imagePoint(img, e) {
        const r = img.getBoundingClientRect();
        return { x: (e.clientX - r.left) * img.naturalWidth / r.width, y: (e.clientY - r.top) * img.naturalHeight / r.height };
    }
    window.setupRouteTracingOverlay = function (imgId, dotNetRef) {
        window.disposeRouteTracingOverlay();
        const img = document.getElementById(imgId);
        const m = map();
        if (!img || !m) return;
        const onDbl = function (e) {
            e.preventDefault(); e.stopPropagation();
            const r = m.getContainer().getBoundingClientRect();
            const at = m.containerPointToLatLng([e.clientX - r.left, e.clientY - r.top]);
            dotNetRef.invokeMethodAsync('OnImageRouteDblClick', at.lat, at.lng);
        };
        img.addEventListener('dblclick', onDbl);
        tracing = { img: img, onDbl: onDbl };
    };
    window.disposeRouteTracingOverlay = function () {
        if (tracing) tracing.img.removeEventListener('dblclick', tracing.onDbl);
        tracing = null;
    };
    let rect = null;
    window.setupImageRectDraw = function (imgId, dotNetRef) {
        window.clearImageRectOverlay();
        const img = document.getElementById(imgId);
        if (!img || !img.parentNode) return;
        const box = document.createElement('div');
        box.style.cssText = 'position:absolute;border:2px dashed #FFEB3B;pointer-events:none;display:none';
        img.parentNode.appendChild(box);
        let start = null;
        const down = function (e) { e.preventDefault(); start = { e: e, p: imagePoint(img, e) }; };
        const move = function (e) {
            if (!start) return;
            const pr = img.parentNode.getBoundingClientRect();
            box.style.display = 'block';
            box.style.left = (Math.min(start.e.clientX, e.clientX) - pr.left) + 'px';
            box.style.top = (Math.min(start.e.clientY, e.clientY) - pr.top) + 'px';
            box.style.width = Math.abs(e.clientX - start.e.clientX) + 'px';
            box.style.height = Math.abs(e.clientY - start.e.clientY) + 'px';
        };
        const up = function (e) {
            if (!start) return;
            const a = start.p, b = imagePoint(img, e);
            start = null;
            dotNetRef.invokeMethodAsync('OnImageRectDefined', Math.min(a.x, b.x), Math.min(a.y, b.y), Math.max(a.x, b.x), Math.max(a.y, b.y));
        };
        img.addEventListener('mousedown', down);
        document.addEventListener('mousemove', move);
        document.addEventListener('mouseup', up);
        rect = { img: img, box: box, down: down, move: move, up: up };
    };
    window.clearImageRectOverlay = function () {
        if (!rect) return;
        rect.img.removeEventListener('mousedown', rect.down);
        document.removeEventListener('mousemove', rect.move);
        document.removeEventListener('mouseup', rect.up);
        rect.box.remove();
        rect = null;
    };
    // The part of the image inside the box (natural pixels), as a PNG data URL.
    window.cropImageToRect = function (imgId, x1, y1, x2, y2) {
        const img = document.getElementById(imgId);
        if (!img) return null;
        const c = document.createElement('canvas');
        c.width = Math.max(1, Math.round(x2 - x1)); c.height = Math.max(1, Math.round(y2 - y1));
        c.getContext('2d').drawImage(img, x1, y1, c.width, c.height, 0, 0, c.width, c.height);
        return c.toDataURL('image/png');
    };

    // ---- overlays: the sectional tiles come from the stand-in; radar is an outside service
    window.addSectionalLayer = function (url, bbox, opacity) {
        const m = map();
        if (!m) return false;
        window.removeSectionalLayer();
        const b = Array.isArray(bbox) && bbox.length === 2 ? L.latLngBounds([bbox[0][1], bbox[0][0]], [bbox[1][1], bbox[1][0]]) : undefined;
        sectional = L.tileLayer(url, { bounds: b, opacity: opacity == null ? 0.7 : opacity, maxZoom: 19 }).addTo(m);
        return true;
    };
    window.removeSectionalLayer = function () { if (sectional && map()) map().removeLayer(sectional); sectional = null; };
    window.setSectionalOpacity = function (o) { if (sectional) sectional.setOpacity(o); };
    window.addRainviewerLayer = function () { console.warn('[map] radar: the service is not here'); return null; };
    window.removeRainviewerLayer = function () { };
    window.setRainviewerOpacity = function () { };
    window.clearFr24Track = function () { window.removePolylinesByLayer('fr24'); };
    window.clearFr24WpMarkers = function () { window.removeWaypointsByLayer('fr24'); };

    // ---- files and windows
    window.triggerFilePicker = function (selector) { const el = document.querySelector(selector); if (el) el.click(); };
    function download(name, blob) {
        const a = document.createElement('a');
        a.href = URL.createObjectURL(blob);
        a.download = name;
        document.body.appendChild(a);
        a.click();
        setTimeout(function () { URL.revokeObjectURL(a.href); a.remove(); }, 0);
    }
    window.downloadTextFile = function (name, text) { download(name, new Blob([text], { type: 'text/plain' })); };
    window.downloadCsvFile = function (name, isBase64, data) {
        download(name, new Blob([isBase64 ? Uint8Array.from(atob(data), function (c) { return c.charCodeAt(0); }) : data], { type: 'text/csv' }));
    };
    window.openPopup = function (url, name, features) { const w = window.open(url, name, features); return !!w; };
})();

// The outbox's e-mail: the message goes on the clipboard as HTML (and text), then the mail draft
// opens. When the clipboard is refused, the draft opens with the text in its address instead.
// Answers whether the clipboard took it.
window.sfmOpenMailWithBody = async function (url, html, text, bodyParam) {
    let pasted = false;
    try {
        await navigator.clipboard.write([new ClipboardItem({
            'text/html': new Blob([html], { type: 'text/html' }),
            'text/plain': new Blob([text], { type: 'text/plain' })
        })]);
        pasted = true;
    } catch (e) {
        console.warn('[outbox] clipboard refused:', e);
    }
    window.open(pasted ? url : url + bodyParam, '_blank');
    return pasted;
};

// ---------------------------------------------------------------- the Moving Map and what was said
(function () {
    'use strict';

    function map() { return window.sfmMap || null; }
    let aircraft = null, centred = false, movingMapRef = null;
    const traffic = [], points = [];

    // The aircraft: an arrow turned to its heading, its altitude in the tooltip. The map centres on it
    // the first time, and follows it when it leaves the view.
    window.updateAircraftMarker = function (lat, lon, heading, altitudeFt) {
        const m = map();
        if (!m) return;
        const icon = L.divIcon({
            className: 'sfm-aircraft', iconSize: [28, 28], iconAnchor: [14, 14],
            html: '<svg viewBox="0 0 24 24" width="28" height="28" style="transform:rotate(' + (Number(heading) || 0) + 'deg)">' +
                '<path d="M12 2 L19 21 L12 17 L5 21 Z" fill="#ffd400" stroke="#000" stroke-width="1"/></svg>'
        });
        if (!aircraft) aircraft = L.marker([lat, lon], { icon: icon, zIndexOffset: 1000 }).bindTooltip('').addTo(m);
        else { aircraft.setLatLng([lat, lon]); aircraft.setIcon(icon); }
        aircraft.setTooltipContent(Math.round(altitudeFt) + ' ft');
        if (!centred) { centred = true; m.setView([lat, lon], 11); }
        else if (!m.getBounds().contains([lat, lon])) m.panTo([lat, lon]);
    };

    // A double-click on the map, while the Moving Map shows, goes to its MapDoubleClick(lat, lon).
    window.registerMovingMapComponent = function (dotNetRef) {
        movingMapRef = dotNetRef || null;
        window.sfmWhenMap(listen);
        function listen(m) {
            if (!m || m.sfmMovingMapClicks) return;
            m.sfmMovingMapClicks = true;
            m.on('dblclick', function (e) {
                const tab = window.sfmActiveMapTab;
                if (movingMapRef && (tab == null || tab === 'moving-map'))
                    movingMapRef.invokeMethodAsync('MapDoubleClick', e.latlng.lat, e.latlng.lng);
            });
        }
    };
    window.unregisterMovingMapComponent = function () { movingMapRef = null; };

    function clear(list) {
        const m = map();
        list.splice(0).forEach(function (layer) { if (m) m.removeLayer(layer); });
    }

    // The selected event's pilots, as Events hands them to the map.
    window.drawEventTraffic = function (pilots) {
        clear(traffic);
        const m = map();
        if (!m) return;
        (pilots || []).forEach(function (p) {
            traffic.push(L.circleMarker([p.latitude, p.longitude], { radius: 5, color: '#00e5ff', weight: 2, fillOpacity: 0.6 })
                .bindTooltip(p.callsign + ' ' + p.departure + '-' + p.arrival).addTo(m));
        });
    };

    // A point chosen with a double-click, labelled with its name and action.
    window.drawMovingMapPoint = function (name, lat, lon, action) {
        const m = map();
        if (!m) return;
        points.push(L.circleMarker([lat, lon], { radius: 6, color: action === 'TARGET' ? '#ff1744' : '#ffffff', weight: 2 })
            .bindTooltip((name ? name + ' ' : '') + action, { permanent: true }).addTo(m));
    };

    // Every spoken line is kept, with who said it and why, for the app bar's "What was said".
    const said = [];
    function keep(who, speak) {
        return function (text, reason) {
            if (text) said.push({ time: new Date().toLocaleTimeString(), who: who, text: String(text), why: reason ? String(reason) : '' });
            if (speak) return speak.apply(this, arguments);
        };
    }
    window.speakFirstOfficer = keep('FO', window.speakFirstOfficer);
    if (window.speakCaptain) window.speakCaptain = keep('CPT', window.speakCaptain);
    window.getSpeechHistory = function () { return said.slice(); };
    window.clearSpeechHistory = function () { said.length = 0; };
})();
