/*
 * Serves a phone's barcode-scanner page and the three endpoints its script uses. A phone opens
 * /scan, its camera decodes codes through either BarcodeDetector or the zxing script served from
 * /scan/zxing.js, and each code is posted to /scan/code. That endpoint passes the code to the
 * PhoneScans service only for a phone whose IsScanner is true, and it answers with the result and
 * a formatted total. The page also polls /scan/total every five seconds, so the total stays
 * current when the sale changes elsewhere. The phone is read from HttpContext.Items under
 * "nsox_phone".
 */
using System.Net;
using Microsoft.AspNetCore.Mvc;
using ZalmeVex.Core.Application;

namespace ZalmeVex.Web;

/// <summary>
/// The barcode scanner your phone becomes.
///
/// A browser that ships the BarcodeDetector API decodes natively; any other browser loads
/// the zxing library to decode from the camera. Every decoded or typed code is posted to
/// /scan/code, and the sale's running total is polled from /scan/total.
/// </summary>
internal static class ScannerPage
{
	/// <summary>
	/// Name of the embedded resource streamed by /scan/zxing.js; it must match the assembly's
	/// manifest resource name exactly, case included.
	/// </summary>
	public const string ZxingResource = "zalmevex.web.zxing-browser.min.js";

	/// <summary>
	/// Money is formatted with the Macedonian culture, so with "N2" a price of 1234.5 shows as
	/// "1.234,50".
	/// </summary>
	private static readonly System.Globalization.CultureInfo Mk
		= new("mk-MK");

	/// <summary>
	/// Shared CSS variables and base rules, spliced into the page's style block by Html before the
	/// scanner-specific rules, which can override them.
	/// </summary>
	private const string BaseStyle = """
		:root { --topbar:#1f2a36; --muted:#5b6b7b; --bg:#e9edf1; --panel:#fff; --border:#c3ccd6; --text:#1d2733;
		        --primary:#2e7d32; --accent:#1565c0; --danger:#c62828; --brand:#ff5a00; }
		* { box-sizing:border-box; }
		html, body { margin:0; min-height:100%; background:var(--bg); color:var(--text);
		             font:16px/1.4 "Segoe UI", Roboto, Arial, sans-serif; -webkit-tap-highlight-color:transparent; }
		.mark { font-weight:700; font-size:30px; } .mark i { color:var(--brand); font-style:normal; }
		.centre { min-height:100vh; display:flex; flex-direction:column; align-items:center; justify-content:center;
		          padding:24px; text-align:center; gap:12px; }
		.muted { color:var(--muted); }
		input[type=text] { width:100%; max-width:320px; font:inherit; padding:12px; border:1px solid var(--border);
		                   border-radius:10px; background:#fff; }
		button, .btn { font:600 16px/1 inherit; font-family:inherit; border:none; border-radius:10px; padding:15px 22px;
		               background:var(--primary); color:#fff; width:100%; max-width:320px; }
		""";

	/// <summary>A decoded code.</summary>
	internal sealed record ScanRequest(string Code);

	/// <summary>
	/// Registers the page, the code-posting endpoint, the total poll and the zxing script; call it
	/// once while building the app.
	/// </summary>
	public static void Map(WebApplication app)
	{
		// A request with no phone in Items still gets the page, with an empty name in the top bar;
		// posting codes from it is refused later.
		app.MapGet("/scan", (HttpContext context) => Results.Content(
			Html(Phone(context)?.Name ?? string.Empty),
			"text/html; charset=utf-8"));

		// Posted by the page's own script, which carries no anti-forgery token.
		app.MapPost("/scan/code", async (
				HttpContext context,
				[FromBody] ScanRequest request) =>
			{
				// Read again on every post rather than trusted from the page, so a phone that
				// stops being a scanner gets 403, and the script then reloads the page.
				var phone = Phone(context);

				// Only a phone registered as a scanner may post codes.
				if (phone is not { IsScanner: true } ||
					context.RequestServices.GetService<PhoneScans>() is not { } scans)
					return Results.StatusCode(StatusCodes.Status403Forbidden);

				// A missing code is sent as an empty string, and the request's abort token lets a
				// dropped connection cancel the submission.
				var answer = await scans.SubmitAsync(
					phone.Id,
					request.Code ?? string.Empty,
					context.RequestAborted);

				// Enum state goes out as its name, and the script checks for "Added", "Repeated"
				// and "Busy" by those exact strings. The price is sent only for Added, and a null
				// total stays null, so the script keeps the total it last showed.
				return Results.Json(new
				{
					state = answer.State.ToString(),
					message = answer.Message,
					product = answer.Product,
					price = answer.State == PhoneScanState.Added
						? answer.Price.ToString("N2", Mk)
						: null,
					total = answer.Total?.ToString("N2", Mk),
				});
			})
			.DisableAntiforgery();

		// Polled by the page every five seconds, so the total also changes for sales made without
		// this phone.
		app.MapGet("/scan/total", (HttpContext context) =>
		{
			// With no PhoneScans registered, total comes out as null and the page shows a dash.
			var scans = context.RequestServices.GetService<PhoneScans>();

			// This endpoint does not check the phone, unlike /scan/code.
			return Results.Json(new
			{
				total = (scans?.Total())?.ToString("N2", Mk),
			});
		});

		// Requested only by browsers without BarcodeDetector. The script's onerror shows a
		// type-it-in note if loading fails.
		app.MapGet("/scan/zxing.js", () => Results.Stream(
			typeof(ScannerPage).Assembly.GetManifestResourceStream(ZxingResource)!,
			"text/javascript"));
	}

	/// <summary>
	/// Returns null when Items holds nothing, or something other than a PhoneDevice, under that
	/// key.
	/// </summary>
	private static PhoneDevice Phone(HttpContext context) =>
		context.Items["nsox_phone"] as PhoneDevice;

	/// <summary>
	/// A $$ raw string, so single braces in the CSS and script stay literal and only {{...}} are
	/// interpolated. The phone name is HTML-encoded, so it shows as text. In the script, send()
	/// drops a code while a post is in flight, and drops the same code seen again within 1500 ms. A
	/// typed code clears lastCode first, so retyping the same code always goes through. Only the
	/// five newest lines are kept in the log, and esc() builds markup from the server's text by way
	/// of textContent.
	/// </summary>
	private static string Html(string phoneName) => $$"""
		<!DOCTYPE html>
		<html lang="mk"><head><meta charset="utf-8">
		<meta name="viewport" content="width=device-width, initial-scale=1, viewport-fit=cover">
		<title>nsOxygen — скенер</title>
		<style>{{BaseStyle}}
		  body { background:#111; color:#fff; }
		  .bar { display:flex; align-items:center; justify-content:space-between; padding:10px 14px; background:var(--topbar); }
		  .bar .mark { font-size:22px; } .bar small { color:#c3ccd6; }
		  #view { position:relative; background:#000; }
		  video { width:100%; max-height:52vh; object-fit:cover; display:block; }
		  #frame { position:absolute; left:12%; right:12%; top:30%; bottom:30%; border:3px solid rgba(255,255,255,.75); border-radius:12px; }
		  #flash { position:absolute; inset:0; pointer-events:none; }
		  .tools { display:flex; gap:8px; padding:8px 12px; }
		  .tools button { max-width:none; padding:12px; background:#2c3a48; font-size:15px; }
		  #last { padding:10px 14px; background:var(--panel); color:var(--text); min-height:84px; }
		  #last .name { font-weight:700; font-size:19px; } #last .price { float:right; font-weight:700; font-size:19px; }
		  #last.bad { background:#fdecea; color:var(--danger); } #last.busy { background:#fff4e5; color:#8a5300; }
		  #total { padding:12px 14px; font-size:24px; font-weight:700; background:var(--primary); color:#fff; display:flex; justify-content:space-between; }
		  #log { list-style:none; margin:0; padding:6px 14px; color:#c3ccd6; font-size:14px; }
		  #log li { padding:3px 0; border-bottom:1px solid #2a2a2a; }
		  form { display:flex; gap:8px; padding:8px 12px 18px; }
		  form input { flex:1; max-width:none; } form button { width:auto; padding:12px 18px; }
		  #note { padding:4px 14px; color:#ffcc80; font-size:14px; }
		</style></head>
		<body>
		  <div class="bar"><div class="mark">ns<i>Oxygen</i></div><small>скенер · {{WebUtility.HtmlEncode(phoneName)}}</small></div>
		  <div id="view"><video id="video" playsinline muted></video><div id="frame"></div><div id="flash"></div></div>
		  <div class="tools"><button id="torch" type="button" hidden>Светло</button><button id="flip" type="button">Друга камера</button></div>
		  <div id="note"></div>
		  <div id="last"><span class="muted">Насочете ја камерата кон баркодот.</span></div>
		  <div id="total"><span>Вкупно</span><span id="sum">—</span></div>
		  <form id="typed"><input id="code" type="text" inputmode="numeric" autocomplete="off" placeholder="или внесете баркод"><button type="submit">Додај</button></form>
		  <ul id="log"></ul>
		<script>
		(function () {
		  const video = document.getElementById('video'), last = document.getElementById('last'), sum = document.getElementById('sum');
		  const log = document.getElementById('log'), note = document.getElementById('note'), flash = document.getElementById('flash');
		  const torch = document.getElementById('torch');
		  let facing = localStorage.getItem('nsox.facing') || 'environment', stream = null, lastCode = '', lastAt = 0, sending = false, torchOn = false;
		  const audio = window.AudioContext ? new AudioContext() : null;
		  function tone(freq, ms) {
		    if (!audio) return;
		    const o = audio.createOscillator(), g = audio.createGain();
		    o.frequency.value = freq; o.connect(g); g.connect(audio.destination); g.gain.value = 0.15;
		    o.start(); o.stop(audio.currentTime + ms / 1000);
		  }
		  function blink(colour) { flash.style.background = colour; setTimeout(() => flash.style.background = 'transparent', 180); }
		  function esc(t) { const d = document.createElement('div'); d.textContent = t || ''; return d.innerHTML; }
		  async function send(code) {
		    const now = Date.now();
		    if (!code || sending || (code === lastCode && now - lastAt < 1500)) return;
		    lastCode = code; lastAt = now; sending = true;
		    try {
		      const r = await fetch('/scan/code', { method: 'POST', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify({ code }) });
		      if (r.status === 403) { location.reload(); return; }
		      const a = await r.json();
		      if (a.total) sum.textContent = a.total;
		      if (a.state === 'Added') {
		        tone(1800, 90); if (navigator.vibrate) navigator.vibrate(60); blink('rgba(46,125,50,.35)');
		        last.className = ''; last.innerHTML = '<span class="price">' + esc(a.price) + '</span><span class="name">' + esc(a.product) + '</span>';
		        const li = document.createElement('li'); li.textContent = a.product + ' · ' + a.price; log.prepend(li);
		        while (log.children.length > 5) log.lastChild.remove();
		      } else if (a.state === 'Repeated') {
		        // the same can held under the camera: nothing to say
		      } else {
		        tone(300, 250); if (navigator.vibrate) navigator.vibrate([80, 60, 80]); blink('rgba(198,40,40,.35)');
		        last.className = a.state === 'Busy' ? 'busy' : 'bad';
		        last.innerHTML = '<span class="name">' + esc(a.message) + '</span><br><span class="muted">' + esc(code) + '</span>';
		      }
		    } catch (e) {
		      last.className = 'bad'; last.innerHTML = '<span class="name">Касата не е пронајдена — проверете ја Wi-Fi мрежата.</span>';
		    } finally { sending = false; }
		  }
		  async function start() {
		    if (stream) stream.getTracks().forEach(t => t.stop());
		    try {
		      stream = await navigator.mediaDevices.getUserMedia({ video: { facingMode: facing, width: { ideal: 1280 } }, audio: false });
		    } catch (e) { note.textContent = 'Камерата не е достапна: ' + e.message + ' — внесете го кодот рачно.'; return; }
		    video.srcObject = stream; await video.play();
		    const track = stream.getVideoTracks()[0], caps = track.getCapabilities ? track.getCapabilities() : {};
		    torch.hidden = !caps.torch;
		  }
		  torch.onclick = async () => {
		    const track = stream && stream.getVideoTracks()[0]; if (!track) return;
		    torchOn = !torchOn; try { await track.applyConstraints({ advanced: [{ torch: torchOn }] }); } catch (e) { }
		  };
		  document.getElementById('flip').onclick = async () => {
		    facing = facing === 'environment' ? 'user' : 'environment'; localStorage.setItem('nsox.facing', facing); await start();
		  };
		  document.getElementById('typed').onsubmit = ev => {
		    ev.preventDefault(); const box = document.getElementById('code'); const code = box.value.trim(); box.value = '';
		    lastCode = ''; send(code);
		  };
		  async function native() {
		    const wanted = ['ean_13', 'ean_8', 'upc_a', 'upc_e', 'code_128', 'code_39', 'itf', 'qr_code', 'data_matrix'];
		    const have = await BarcodeDetector.getSupportedFormats();
		    const detector = new BarcodeDetector({ formats: wanted.filter(f => have.includes(f)) });
		    async function look() {
		      if (video.readyState >= 2) {
		        try { const found = await detector.detect(video); if (found.length) await send(found[0].rawValue); } catch (e) { }
		      }
		      setTimeout(look, 200);
		    }
		    look();
		  }
		  function zxing() {
		    const s = document.createElement('script'); s.src = '/scan/zxing.js';
		    s.onload = () => {
		      const reader = new ZXingBrowser.BrowserMultiFormatReader();
		      reader.decodeFromVideoElement(video, (result) => { if (result) send(result.getText()); });
		    };
		    s.onerror = () => { note.textContent = 'Овој телефон уште не чита баркодови со камерата — внесете го кодот подолу.'; };
		    document.body.appendChild(s);
		  }
		  async function total() {
		    try { const r = await fetch('/scan/total'); if (r.ok) { const a = await r.json(); sum.textContent = a.total || '—'; } } catch (e) { }
		  }
		  start().then(() => { if ('BarcodeDetector' in window) native(); else zxing(); });
		  document.body.addEventListener('click', () => audio && audio.state === 'suspended' && audio.resume(), { once: true });
		  total(); setInterval(total, 5000);
		})();
		</script>
		</body></html>
		""";
}
