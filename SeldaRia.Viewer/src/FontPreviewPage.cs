/*
 * Builds one dark-themed HTML page, returned as a string, that previews a single font face. The
 * face's code points and variation axes are serialized to JSON and embedded in the page script,
 * where they drive a glyph grid and axis sliders. The editable sample text drives a waterfall of
 * sizes. The font itself loads through an @font-face rule built from the given url and format.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace SeldaRia.Viewer;

/// <summary>
/// Holds no state, so each call builds a fresh page.
/// </summary>
public static class FontPreviewPage
{
    public static string Html(string url, string format, FontFace face)
    {
        // Drops code points below 0x20 and those from 0x7f through 0x9f, so control characters get
        // no tile, then caps the list at 8000. The script adds tiles 1500 at a time, so a full
        // list shows 1500 at load and needs five "Show more" presses, the last adding 500.
        var cps = JsonSerializer.Serialize(face.CodePoints.Where(c => c >= 0x20 && (c < 0x7f || c >= 0xa0)).Take(8000));
        // Projects each axis onto the short keys tag, min, def and max, which are the exact
        // property names the slider script reads.
        var axes = JsonSerializer.Serialize(face.Axes.Select(a => new { tag = a.Tag, min = a.Min, def = a.Default, max = a.Max }));
        // Uses entry 19 of the face's names as the sample when present, otherwise a fixed English
        // pangram.
        var pangram = face.Names.GetValueOrDefault(19) ?? "The quick brown fox jumps over the lazy dog";
        // The $$ raw string keeps single braces as literal CSS and JavaScript and interpolates
        // only doubled ones. The pangram is escaped, but url and format are inserted as given.
        // Each edit of the sample rebuilds the nine waterfall rows. Tile clicks post a copy:
        // message to the host web view, and the error is swallowed when no host exists. Each
        // slider rewrites --fvs, which every .f element reads. A slider step is one two-hundredth
        // of the axis range, so 100 to 900 gives 4, and it falls back to 1 when min equals max.
        return $$"""
<!doctype html><html><head><meta charset="utf-8"><style>:root{color-scheme:dark;--bg:#121316;--surface:#1b1b1f;--surface2:#1f1f23;--border:#2c2d31;--text:#e3e2e6;--muted:#aca4a1;--accent:#ff5708}
html,body{margin:0;padding:0;background:var(--bg);color:var(--text);font:15px/1.6 "Segoe UI Variable Text","Segoe UI",system-ui,sans-serif}
a{color:#ff8a50}
::selection{background:rgba(255,87,8,.35)}
::-webkit-scrollbar{width:12px;height:12px}::-webkit-scrollbar-thumb{background:#3a3b40;border-radius:6px;border:3px solid var(--bg)}::-webkit-scrollbar-track{background:transparent}
@font-face{font-family:"Preview";src:url("{{url}}") format("{{format}}")}
.f{font-family:"Preview",serif;font-variation-settings:var(--fvs,normal)}
body{padding:24px 30px 80px}
h2{font:600 11px "Segoe UI";letter-spacing:.08em;text-transform:uppercase;color:var(--muted);margin:28px 0 10px}
.hero{font-size:64px;line-height:1.15;outline:none;border-bottom:1px dashed var(--border);padding-bottom:12px;word-break:break-word}
.sets div{font-size:28px;margin:6px 0}
.wf div{display:flex;align-items:baseline;gap:14px;white-space:nowrap;overflow:hidden;margin:4px 0}
.wf span.n{font:600 10px "Segoe UI";color:var(--accent);width:28px;text-align:right;flex:none}
.grid{display:grid;grid-template-columns:repeat(auto-fill,minmax(64px,1fr));gap:6px}
.g{background:var(--surface);border:1px solid var(--border);border-radius:8px;height:72px;display:flex;flex-direction:column;align-items:center;justify-content:center;cursor:pointer}
.g:hover{border-color:var(--accent)}
.g b{font-size:30px;font-weight:normal;line-height:1}
.g i{font:9px "Cascadia Mono",monospace;color:var(--muted);margin-top:6px;font-style:normal}
.axes label{display:flex;align-items:center;gap:10px;font:12px "Segoe UI";color:var(--muted);margin:6px 0}
.axes input{flex:1;accent-color:var(--accent)} .axes span{width:60px;color:var(--text)}
#more{margin-top:12px;background:var(--surface2);color:var(--text);border:1px solid var(--border);border-radius:999px;padding:6px 14px;cursor:pointer}
</style></head><body>
<div class="hero f" contenteditable="true" spellcheck="false" id="sample">{{SyntaxHighlighter.Escape(pangram)}}</div>
<div id="axesBox"></div>
<h2>Character sets</h2>
<div class="sets f"><div>ABCDEFGHIJKLMNOPQRSTUVWXYZ</div><div>abcdefghijklmnopqrstuvwxyz</div><div>0123456789 !@#$%&amp;*()[]{}?/+−=</div><div>“Quotes” — ‘dash’ … €£¥ ÀÉÎÕÜ àéîõü ß</div></div>
<h2>Sizes</h2><div class="wf f" id="wf"></div>
<h2 id="gh"></h2><div class="grid" id="grid"></div><button id="more" hidden>Show more</button>
<script>
const cps={{cps}},axes={{axes}};
const sample=document.getElementById('sample');
const wf=document.getElementById('wf');
function waterfall(){wf.innerHTML='';for(const s of [12,16,20,24,32,40,48,64,80]){const d=document.createElement('div');const n=document.createElement('span');n.className='n';n.textContent=s;const t=document.createElement('span');t.style.fontSize=s+'px';t.textContent=sample.innerText||' ';d.append(n,t);wf.append(d)} }
sample.addEventListener('input',waterfall);waterfall();
const grid=document.getElementById('grid');let shown=0;
document.getElementById('gh').textContent='Characters ('+cps.length.toLocaleString()+')';
function more(){const end=Math.min(cps.length,shown+1500);const frag=document.createDocumentFragment();for(;shown<end;shown++){const c=cps[shown];const ch=String.fromCodePoint(c);const g=document.createElement('div');g.className='g';g.title='U+'+c.toString(16).toUpperCase().padStart(4,'0');g.innerHTML='<b class="f"></b><i></i>';g.firstChild.textContent=ch;g.lastChild.textContent=g.title;g.onclick=()=>{try{chrome.webview.postMessage('copy:'+ch)}catch(e){} };frag.append(g)}grid.append(frag);document.getElementById('more').hidden=shown>=cps.length}
document.getElementById('more').onclick=more;more();
if(axes.length){const box=document.getElementById('axesBox');box.className='axes';box.innerHTML='<h2>Variation axes</h2>';const vals={};
 for(const a of axes){vals[a.tag]=a.def;const l=document.createElement('label');l.innerHTML='<code>'+a.tag+'</code>';const r=document.createElement('input');r.type='range';r.min=a.min;r.max=a.max;r.step=(a.max-a.min)/200||1;r.value=a.def;const v=document.createElement('span');v.textContent=a.def;
  r.oninput=()=>{vals[a.tag]=r.value;v.textContent=(+r.value).toFixed(1);document.documentElement.style.setProperty('--fvs',Object.entries(vals).map(([k,x])=>'"'+k+'" '+x).join(','))};l.append(r,v);box.append(l)} }
</script></body></html>
""";
    }
}
