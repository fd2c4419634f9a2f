/*
 * Holds the phone UI's CSS, the kitchen screen's CSS and two browser scripts as string constants,
 * ready to be emitted into pages. The floor guard script keeps an extra history entry on the root
 * path. It pushes a state flagged nsoxGuard whenever the current entry lacks that flag, and it
 * re-checks after every popstate, deferred by setTimeout. That way a back press only consumes the
 * guard instead of leaving the page. The hold script shares a timer, a held flag and the start
 * point across its pointer listeners. A press kept 500 ms within 10 px on a [data-hold] element
 * dispatches a bubbling nsoxhold event, which Blazor sees as a custom 'hold' event. A capturing
 * click listener then swallows the click that follows the hold, and context menus on those
 * elements are suppressed. Both stylesheets use CSS custom properties such as --topbar, --accent
 * and --danger that these strings never declare, so those colours apply only where the variables
 * are set.
 */
namespace ZalmeVex.Web;

/// <summary>
/// The whole of the phone UI's presentation, the kitchen screen's styles, and the two small scripts the phone pages need.
/// </summary>
internal static class PhoneStyles
{
    /// <summary>
    /// The phone app's stylesheet. .wait stays hidden until Blazor adds one of the
    /// components-reconnect-show, -failed or -retrying classes, and then it covers the whole screen
    /// with the spinner. .body reserves 150px at the bottom so the fixed .bottom bar never hides
    /// the last rows. The .t table tiles take mine, other, printed and locked modifiers whose dot
    /// colours match the .legend swatches, which lines up with the TableState values. .p product
    /// buttons disable text selection and the touch callout so a long press for the hold script
    /// does not select text or open a menu. In .dash .bars, the grey i.last bar sits absolutely
    /// behind each column at z-index 0, while the current bars stack above it.
    /// </summary>
    public const string App = @".top { background:var(--topbar); color:#fff; padding:12px 16px; display:flex; align-items:center;
       justify-content:space-between; gap:8px; position:sticky; top:0; z-index:10; }
.top .title { font-weight:600; font-size:18px; } .top .sub { color:#aab6c3; font-size:14px; }
.top button.link { background:none; color:#aab6c3; width:auto; padding:6px 0; font-weight:400; }
.top button.link.back { color:#fff; font-weight:600; font-size:18px; text-align:left; }
.top .switch { color:#aab6c3; font-size:14px; display:flex; align-items:center; gap:6px; }
.dots { display:flex; gap:16px; justify-content:center; margin:18px 0 24px; }
.dots i { width:16px; height:16px; border-radius:50%; border:2px solid var(--topbar); }
.dots i.on { background:var(--topbar); }
.keys { display:grid; grid-template-columns:repeat(3, 80px); gap:12px; justify-content:center; }
.keys button { height:64px; border-radius:14px; background:#fff; color:var(--text); border:1px solid var(--border);
               font-size:26px; font-weight:500; padding:0; width:auto; }
.keys button.fn { font-size:15px; background:#f7f9fb; }
.keys button:active { background:#e3f2e4; }
.error { color:var(--danger); min-height:22px; margin-top:12px; text-align:center; }
.wait { display:none; position:fixed; inset:0; background:#fff; z-index:1000; flex-direction:column;
        align-items:center; justify-content:center; padding:28px; text-align:center; gap:12px; }
.wait.components-reconnect-show, .wait.components-reconnect-failed, .wait.components-reconnect-retrying { display:flex; }
.wait-title { font-size:20px; font-weight:600; }
.spinner { width:48px; height:48px; border-radius:50%; border:5px solid #cfd8dc; border-top-color:var(--accent);
           animation:spin 1s linear infinite; }
@keyframes spin { to { transform:rotate(360deg); } }
.hint { margin-top:12px; background:#fff; border:1px dashed var(--border); border-radius:10px; padding:10px 12px;
        font-size:14px; color:var(--muted); max-width:340px; }

.body { padding:12px; padding-bottom:150px; }
.tabs { display:flex; gap:8px; padding:8px 12px; background:var(--topbar); overflow-x:auto; }
.tabs .tab { width:auto; flex:none; padding:8px 14px; border-radius:18px; background:rgba(255,255,255,.12);
             color:#aab6c3; font-weight:500; font-size:15px; }
.tabs .tab.on { background:#fff; color:var(--topbar); font-weight:600; }
.motd { background:#fff8e1; border:1px solid #f3d27a; border-radius:8px; padding:8px 10px; font-size:14px; margin-bottom:10px; }

.tables { display:grid; grid-template-columns:repeat(auto-fill, minmax(104px, 1fr)); gap:8px; }
.t { position:relative; min-height:92px; border-radius:10px; background:#fafbfc; border:1px solid var(--border);
     padding:8px; display:flex; flex-direction:column; justify-content:space-between; align-items:flex-start;
     text-align:left; color:var(--text); width:auto; max-width:none; font-weight:400; }
.t .n { font-weight:600; font-size:15px; padding-right:16px; } .t .amt { font-size:14px; font-weight:600; }
.t .min, .t .who { font-size:12px; color:var(--muted); } .t .late { color:#b26a00; font-weight:600; }
.t .dot { position:absolute; top:8px; right:8px; width:12px; height:12px; border-radius:50%; border:2px solid #fff;
          box-shadow:0 0 0 1px rgba(0,0,0,.2); background:#fff; }
.t.mine { border:2px solid #1565c0; } .t.mine .dot { background:#1565c0; }
.t.other { background:#eef0f3; } .t.other .dot { background:#54606e; }
.t.printed .dot { background:#6a1b9a; }
.t.locked { background:#fff4e5; border:2px solid #f09614; } .t.locked .dot { background:#f09614; }
.t.dim { opacity:.45; }
.legend { display:flex; flex-wrap:wrap; gap:10px; margin-top:12px; font-size:12px; color:var(--muted); }
.legend i { display:inline-block; width:10px; height:10px; border-radius:50%; margin-right:4px; vertical-align:-1px;
            box-shadow:0 0 0 1px rgba(0,0,0,.2); }
.legend i.free { background:#fff; } .legend i.mine { background:#1565c0; } .legend i.other { background:#54606e; }
.legend i.printed { background:#6a1b9a; } .legend i.locked { background:#f09614; }

.toast { position:fixed; top:64px; left:12px; right:12px; background:#263238; color:#fff; border-radius:10px;
         padding:12px 14px; font-size:15px; box-shadow:0 6px 16px rgba(0,0,0,.3); display:flex; gap:10px; z-index:50; }
.toast .ok { color:#81c784; }

.bottom { position:fixed; left:0; right:0; bottom:0; padding:10px 12px calc(10px + env(safe-area-inset-bottom));
          background:#fff; border-top:1px solid var(--border); display:flex; gap:8px; z-index:20; }
.bottom.column { flex-direction:column; }
.bottom button, .sheet button { max-width:none; }
/* Side by side and a thumb's height (owner, 11.10.2026): the main action left, Откажи / Прескокни right. */
.bottom button, .sheet .row button { flex:1; min-height:56px; padding:16px 10px; font-size:16px; }
button.ghost { background:#f7f9fb; color:var(--text); border:1px solid var(--border); }
button.accent { background:var(--accent); } button.primary { background:var(--primary); }
button.danger { background:#fff; color:var(--danger); border:1px solid var(--danger); }
button:disabled { opacity:.5; }

.readonly { background:#eceff1; border:1px solid var(--border); border-radius:10px; padding:10px; margin-bottom:10px; font-size:14px; }
.note { background:#fdecea; border:1px solid #f5c2c0; color:#8e1d1d; border-radius:8px; padding:8px 10px; font-size:14px; margin-bottom:10px; }
.bill { background:#fff; border:1px solid var(--border); border-radius:10px; overflow:hidden; }
.round { padding:6px 10px; background:#f7f9fb; color:var(--muted); font-size:12px; display:flex; justify-content:space-between;
         border-top:1px solid var(--border); }
.round:first-child { border-top:none; } .round.new { background:#e3f2e4; color:var(--primary); }
.line { display:flex; align-items:center; gap:8px; padding:9px 10px; border-top:1px solid #edf0f3; }
.line .q { width:34px; color:var(--muted); } .line .nm { flex:1; } .line .pr { min-width:56px; text-align:right; }
.line.new { background:#f1f8f2; } .line.new .nm { font-weight:600; }
.line .comment { display:block; font-weight:400; font-size:13px; color:#8e1d1d; }
.step { display:flex; align-items:center; }
.step button { width:34px; height:34px; padding:0; border-radius:8px; background:#fff; color:var(--text);
               border:1px solid var(--border); font-size:18px; font-weight:500; }
.step span { width:30px; text-align:center; font-weight:600; }
.total { display:flex; justify-content:space-between; padding:10px; font-weight:700; font-size:17px; border-top:2px solid var(--border); }

input.search { width:100%; max-width:none; font:inherit; padding:11px 12px; border:1px solid var(--border);
               border-radius:10px; margin-bottom:10px; }
.chips { display:flex; gap:8px; overflow-x:auto; margin-bottom:10px; padding-bottom:2px; }
.chips .chip { width:auto; flex:none; padding:8px 14px; border-radius:18px; color:#fff; font-size:14px; opacity:.55; }
.chips .chip.on { opacity:1; }
.hint-line { background:#e3f2fd; color:#0d47a1; border-radius:8px; padding:8px 10px; font-size:13px; margin-bottom:10px; }
.prods { display:grid; grid-template-columns:repeat(auto-fill, minmax(150px, 1fr)); gap:8px; }
.p { position:relative; min-height:74px; border-radius:10px; background:#fff; color:var(--text); border:1px solid var(--border);
     border-left:6px solid #6d4c41; padding:8px 10px; display:flex; flex-direction:column; justify-content:space-between;
     align-items:flex-start; text-align:left; width:auto; max-width:none; font-weight:400;
     -webkit-user-select:none; user-select:none; -webkit-touch-callout:none; touch-action:manipulation; }
.p .nm { font-weight:600; } .p .pr { color:var(--muted); font-size:13px; }
.p .badge { position:absolute; top:-7px; right:-7px; min-width:24px; height:24px; border-radius:12px; background:var(--primary);
            color:#fff; font-size:13px; font-weight:700; display:flex; align-items:center; justify-content:center; padding:0 6px; }
.p.out { opacity:.45; } .p.out .pr { color:var(--danger); font-weight:700; }

.shade { position:fixed; inset:0; background:rgba(20,28,36,.55); display:flex; align-items:flex-end; z-index:60; }
.sheet { width:100%; background:#fff; border-radius:18px 18px 0 0; padding:18px 16px calc(16px + env(safe-area-inset-bottom)); }
.sheet h3 { margin:0 0 2px; font-size:18px; } .sheet p { margin:0 0 10px; color:var(--muted); font-size:14px; }
.sheet input[type=text], .sheet input[type=number] { max-width:none; width:100%; }
.sheet .row { display:flex; gap:8px; margin-top:14px; }
.quick { display:grid; grid-template-columns:repeat(6, 1fr); gap:6px; }
.quick button { padding:14px 0; background:#fff; color:var(--text); border:1px solid var(--border); font-size:18px; }
.quick button.on { background:var(--accent); color:#fff; border-color:var(--accent); }
.sheet.mods { max-height:88vh; overflow-y:auto; }
.mod-head { font-size:11px; font-weight:700; letter-spacing:.04em; color:var(--muted); margin:10px 0 4px; }
.mod-opts { display:flex; flex-wrap:wrap; gap:6px; }
.mod-opts button { width:auto; flex:none; padding:10px 12px; background:#fff; color:var(--text); border:1px solid var(--border); font-size:14px; border-radius:10px; }
.mod-opts button.on { background:var(--accent); color:#fff; border-color:var(--accent); }
.mod-sum { display:flex; align-items:center; justify-content:space-between; margin-top:12px; font-size:18px; }
.mod-sum .step { display:inline-flex; align-items:center; gap:10px; } .mod-sum .step button { width:44px; min-height:44px; padding:0; }
.other-amount { display:flex; gap:8px; margin-top:10px; } .other-amount input { flex:1; }
.other-amount button { width:auto; }
.bigstep { display:flex; align-items:center; justify-content:center; gap:24px; margin:6px 0 4px; }
.bigstep button { width:56px; height:56px; padding:0; border-radius:14px; background:#fff; color:var(--text);
                  border:1px solid var(--border); font-size:26px; }
.bigstep span { font-size:34px; font-weight:700; width:50px; text-align:center; }
.kchip { display:inline-block; margin-top:4px; padding:2px 8px; border-radius:10px; font-size:12px; background:#eceff1;
         color:#455a64; font-weight:500; }
.kchip.done { background:#2e7d32; color:#fff; font-weight:600; }

/* the owner's view (mockup 15) */
.dash { padding-bottom:90px; }
.dash .big { background:#fff; border-radius:12px; padding:14px; margin-bottom:10px; }
.dash .big .lbl { color:var(--muted); font-size:13px; }
.dash .big .amt { font-size:34px; font-weight:700; margin:2px 0 4px; } .dash .big .amt.s { font-size:22px; }
.dash .cmp { font-size:13px; color:var(--primary); font-weight:600; } .dash .cmp.dn { color:var(--danger); } .dash .cmp.mute { color:var(--muted); font-weight:400; }
.dash .split { display:flex; gap:10px; margin-bottom:10px; } .dash .split .big { flex:1; margin:0; padding:12px; }
.dash .sec { font-weight:600; margin:14px 2px 6px; display:flex; align-items:center; } .dash .sec span { margin-left:auto; color:var(--accent); font-weight:500; font-size:13px; }
.dash .tbl { background:#fff; border-radius:12px; overflow:hidden; }
.dash .tbl > div { display:flex; align-items:center; gap:8px; padding:10px 12px; border-top:1px solid #eef0f3; }
.dash .tbl > div:first-child { border-top:none; }
.dash .tbl .n { font-weight:600; min-width:64px; } .dash .tbl .m { color:var(--muted); font-size:13px; flex:1; } .dash .tbl .r { margin-left:auto; font-weight:600; }
.dash .tbl .x { width:auto; padding:4px 10px; background:none; color:var(--danger); font-weight:700; }
.dash .tbl .add { gap:8px; } .dash .tbl .add input { flex:1; max-width:none; } .dash .tbl .add button { width:auto; padding:10px 14px; }
.dash .dot { width:10px; height:10px; border-radius:50%; background:#9aa6b2; display:inline-block; } .dash .dot.on { background:var(--primary); }
.dash .pill { font-size:12px; padding:2px 8px; border-radius:10px; background:#eceff1; color:#455a64; font-weight:500; }
.dash .pill.red { background:#ffebee; color:var(--danger); font-weight:600; } .dash .pill.grn { background:#e8f5e9; color:#1b5e20; font-weight:600; } .dash .pill.amb { background:#fff8e1; color:#6b4f00; font-weight:600; }
.dash .bars { display:flex; align-items:flex-end; gap:3px; height:92px; padding:10px 8px 4px; background:#fff; border-radius:12px; }
.dash .bars .col { flex:1; display:flex; flex-direction:column; justify-content:flex-end; align-items:center; height:100%; position:relative; }
.dash .bars .col i { display:block; width:52%; background:var(--accent); border-radius:3px 3px 0 0; }
.dash .bars .col i.now { background:var(--primary); } .dash .bars .col i.last { position:absolute; bottom:16px; width:92%; background:#dde3e8; z-index:0; }
.dash .bars .col i:not(.last) { z-index:1; margin-bottom:16px; }
.dash .bars .col span { position:absolute; bottom:0; font-size:10px; color:#8a97a5; }
.dash .bars .mute { color:var(--muted); font-size:13px; align-self:center; margin:auto; }
.dashfoot { position:fixed; left:0; right:0; bottom:0; background:#fff; border-top:1px solid var(--border); display:flex; gap:8px; padding:10px 12px calc(10px + env(safe-area-inset-bottom)); z-index:20; }
.dashfoot button { flex:1; padding:12px 0; border-radius:10px; background:#f7f9fb; color:var(--text); border:1px solid var(--border); font-weight:600; width:auto; }
.dashfoot button.on { background:var(--topbar); color:#fff; border-color:var(--topbar); }";

    /// <summary>
    /// Dark stylesheet for the kitchen display, applied through the kds class on the body or a
    /// wrapper. .kgrid fills columns of at least 260px, so a 1100px-wide area minus padding fits
    /// four tickets per row. A ticket's header colour comes from its age class: age0 is green, age1
    /// is amber with dark text, and age2 is red. Items marked li.x are greyed and struck through.
    /// .kshade and .kdlg form a centred modal capped at 640px or 94% of the viewport width.
    /// </summary>
    public const string Kitchen = @"body.kds, .kds { background:#1b232c; color:#e8edf2; }
.kds { min-height:100vh; display:flex; flex-direction:column; }
.kbar { height:54px; display:flex; align-items:center; gap:14px; padding:0 16px; background:#0f151b; position:sticky; top:0; z-index:5; }
.kbar .st { display:inline-flex; align-items:center; gap:8px; font-weight:700; font-size:20px; }
.kbar .st i { width:14px; height:14px; border-radius:50%; display:inline-block; }
.kbar .cnt { background:#2d3b4a; padding:4px 12px; border-radius:14px; font-size:14px; }
.kbar .sp { flex:1; }
.kbar .clock { font-size:20px; font-weight:600; }
.kbar button { width:auto; background:#2d3b4a; color:#e8edf2; border-radius:8px; padding:8px 14px; font-weight:600; font-size:15px; }
.kgrid { flex:1; display:grid; grid-template-columns:repeat(auto-fill, minmax(260px, 1fr)); gap:10px; padding:10px; align-content:start; }
.tk { background:#fff; color:#1d2733; border-radius:8px; overflow:hidden; display:flex; flex-direction:column; }
.tk .h { padding:8px 12px; color:#fff; display:flex; align-items:baseline; gap:8px; }
.tk .h .tbl { font-size:22px; font-weight:800; } .tk .h .age { margin-left:auto; font-size:20px; font-weight:700; }
.tk .h .tag { font-size:13px; background:rgba(255,255,255,.25); padding:1px 7px; border-radius:10px; }
.tk .meta { padding:4px 12px; font-size:13px; color:#5b6b7b; background:#f3f5f8; display:flex; gap:8px; }
.tk .meta .r { margin-left:auto; }
.tk.age0 .h { background:#2e7d32; } .tk.age1 .h { background:#f9a825; color:#1d2733; } .tk.age2 .h { background:#c62828; }
.tk ul { list-style:none; padding:6px 12px 8px; margin:0; flex:1; }
.tk li { padding:6px 0; border-top:1px dashed #dfe4ea; font-size:18px; font-weight:600; display:flex; gap:10px; cursor:pointer;
         -webkit-user-select:none; user-select:none; }
.tk li:first-child { border-top:none; }
.tk li .q { min-width:40px; text-align:right; font-weight:800; }
.tk li .c { display:block; font-size:15px; color:#c62828; margin-top:2px; }
.tk li.x { color:#9aa6b2; text-decoration:line-through; } .tk li.x .c { color:#9aa6b2; }
.tk .note { margin:0 12px 8px; background:#fff8e1; border:1px solid #f3d27a; border-radius:6px; padding:6px 8px; font-size:14px; }
.tk .go { margin:0 10px 10px; height:52px; border-radius:8px; background:#1565c0; color:#fff; font-size:20px; font-weight:700; width:auto; }
.kfoot { height:46px; background:#0f151b; display:flex; align-items:center; gap:10px; padding:0 14px; font-size:14px; color:#aab6c3; }
.kfoot button { width:auto; background:#2d3b4a; color:#e8edf2; padding:6px 12px; border-radius:6px; font-weight:500; }
.kfoot button:disabled { opacity:.4; }
.kempty { grid-column:1 / -1; text-align:center; color:#8a97a5; padding:60px 0; font-size:20px; }
.kshade { position:fixed; inset:0; background:rgba(0,0,0,.55); display:flex; align-items:center; justify-content:center; z-index:20; }
.kdlg { width:min(640px, 94vw); max-height:86vh; overflow:auto; background:#fff; color:#1d2733; border-radius:10px; }
.kdlg h2 { font-size:20px; padding:14px 16px; margin:0; border-bottom:1px solid #e1e4ea; }
.kdlg .row { display:flex; align-items:center; gap:12px; padding:12px 16px; border-top:1px solid #eef0f3; font-size:17px; }
.kdlg .row .m { color:#5b6b7b; font-size:14px; }
.kdlg .row button { margin-left:auto; width:auto; background:#f7f9fb; color:#1d2733; border:1px solid #c3ccd6; border-radius:8px;
                    padding:8px 14px; font-weight:600; }
.kdlg .row label { display:flex; align-items:center; gap:10px; font-size:18px; width:100%; }
.kdlg .row input[type=checkbox] { width:24px; height:24px; }
.kdlg .x { padding:12px 16px; text-align:right; border-top:1px solid #e1e4ea; }
.kdlg .x button { width:auto; background:#f7f9fb; color:#1d2733; border:1px solid #c3ccd6; border-radius:8px; padding:10px 22px; font-weight:600; }
.kdlg .x button.pri { background:#1565c0; color:#fff; border-color:#1565c0; }";

    /// <summary>A back press on the root path would leave the app, so a guard entry is kept on the history there and put
    /// back after every back press.</summary>
    public const string FloorGuardScript = """
(() => {
    const guard = () => {
        if (location.pathname === '/' && !(history.state && history.state.nsoxGuard)) {
            history.pushState(Object.assign({}, history.state, { nsoxGuard: true }), '', location.href);
        }
    };
    addEventListener('popstate', () => setTimeout(guard, 0));
    guard();
})();
""";

    /// <summary>Blazor has no hold event, so this registers one: a press held half a second on a [data-hold] element
    /// raises it, and the click that follows such a hold is swallowed.</summary>
    public const string HoldScript = """
Blazor.registerCustomEventType('hold', { browserEventName: 'nsoxhold' });
(() => {
    let timer = null, held = false, startX = 0, startY = 0;
    const cancel = () => { clearTimeout(timer); timer = null; };
    document.addEventListener('pointerdown', e => {
        const target = e.target.closest('[data-hold]');
        held = false;
        if (!target) return;
        startX = e.clientX; startY = e.clientY;
        timer = setTimeout(() => {
            held = true;
            target.dispatchEvent(new Event('nsoxhold', { bubbles: true }));
        }, 500);
    });
    document.addEventListener('pointermove', e => {
        if (timer && (Math.abs(e.clientX - startX) > 10 || Math.abs(e.clientY - startY) > 10)) cancel();
    });
    ['pointerup', 'pointercancel'].forEach(name => document.addEventListener(name, cancel));
    window.addEventListener('click', e => {
        if (held && e.target.closest('[data-hold]')) { e.stopPropagation(); e.preventDefault(); }
        held = false;
    }, true);
    document.addEventListener('contextmenu', e => { if (e.target.closest('[data-hold]')) e.preventDefault(); });
})();
""";
}
