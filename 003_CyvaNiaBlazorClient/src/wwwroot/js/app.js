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
