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

    let flightPlansRef = null;        // DotNetObjectReference of the Flight Plans page
    const endpointMarkers = [];       // departure/arrival markers (drawAirportMarker(..., endpoint=true))
    const airportMarkers = [];        // every other airport marker

    function map() { return window.sfmMap || null; }

    window.blazorSizing = {
        getWindowSize: function () { return { width: window.innerWidth, height: window.innerHeight }; }
    };

    // The page hands itself over for the map's call-backs (pins, lines, double-clicks).
    window.registerFlightPlansComponent = function (dotNetRef) { flightPlansRef = dotNetRef || null; };
    window.unregisterFlightPlansComponent = function () { flightPlansRef = null; };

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
        // The Workspace may create the map after this page's first render.
        (function attach() {
            if (!window.sfmMapReady) { setTimeout(attach, 200); return; }
            window.sfmMapReady.then(listen);
        })();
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
